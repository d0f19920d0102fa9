/*
 * Starts the WPF app only after LauncherBootstrapper has checked the launcher's location; when it
 * returns false, the app shuts down before any window is created.
 */
using System.Windows;
using PixiWarsLauncher.Services;

namespace PixiWarsLauncher;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (!LauncherBootstrapper.EnsureCorrectLocation())
        {
            Shutdown();
            return;
        }

        var mainWindow = new MainWindow();

        MainWindow = mainWindow;
        mainWindow.Show();
    }
}
