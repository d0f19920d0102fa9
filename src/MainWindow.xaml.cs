/*
 * Drives the launcher window. On load it shows the local version, asks VersionService for the
 * server version, and then labels one button PLAY or UPDATE. Only CheckGameVersionAsync writes the
 * gameIsUpToDate and serverGameVersion fields, and these two fields decide what a click does:
 * start the game through GameStarter, or run PatchService and then check again. Patch progress
 * reaches the window through UpdateProgress.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using PixiWarsLauncher.Services;

namespace PixiWarsLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Server version from the last check, as normalized by VersionService; it is empty when the
    /// server could not be reached, and then the game cannot be started.
    /// </summary>
    private string serverGameVersion = "";
    /// <summary>
    /// True only after a check found the local and server versions equal; it is reset to false at
    /// the start of each check.
    /// </summary>
    private bool gameIsUpToDate = false;

    public MainWindow()
    {
        InitializeComponent();

        // The async check starts once the window has loaded, so the constructor returns without
        // waiting on the network.
        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await InitializeLauncher();
    }

    private async Task InitializeLauncher()
    {
        LoadLocalVersion();

        await CheckGameVersionAsync();
    }

    /// <summary>
    /// GetLocalGameVersion already returns a labelled text such as Version: 1.2.3, which is shown
    /// as is.
    /// </summary>
    private void LoadLocalVersion()
    {
        var version = VersionService.GetLocalGameVersion();

        if (!string.IsNullOrEmpty(version))
        {
            LocalVersionText.Text = version;
        }
        else
        {
            LocalVersionText.Text = "Local Version: not available";
        }
    }

    private async void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        // The button has two roles: when the last check found the game current, a click starts it;
        // otherwise the click falls through to patching.
        if (gameIsUpToDate)
        {
            var gameProcesses = Process.GetProcessesByName("PixiWars");

            if (gameProcesses.Length > 0)
            {
                MessageBox.Show("Close the game first.");
                return;
            }

            // Starting needs the server version, because GameStarter passes it to the game as a
            // command-line argument.
            if (string.IsNullOrEmpty(serverGameVersion))
            {
                MessageBox.Show(
                    "Die aktuelle Spielversion konnte nicht ermittelt werden.",
                    "Fehler",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return;
            }

            GameStarter.Start(serverGameVersion);

            return;
        }

        // Patching rewrites game files, so it does not start while a PixiWars process is running.
        var processes = Process.GetProcessesByName("PixiWars");

        if (processes.Length > 0)
        {
            MessageBox.Show("Close the game first.");
            return;
        }

        try
        {
            // The button is disabled during the download so a second click cannot start a parallel
            // patch; the finally block enables it again even on failure.
            PlayButton.IsEnabled = false;
            StatusText.Text = "Status: Update downloading...";

            // UpdateProgress is handed down so that each downloaded chunk moves the progress bar.
            var patchResult = await PatchService.PatchToLatestAsync(UpdateProgress);

            StatusText.Text = patchResult.Message;

            // After a successful patch the versions are checked again, which switches the button
            // to PLAY only if the local and server versions now match.
            if (patchResult.Success)
            {
                await CheckGameVersionAsync();
            }
            else
            {
                MessageBox.Show(patchResult.Message);
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Status: Error (" + ex.Message + ")";
        }
        finally
        {
            PlayButton.IsEnabled = true;
        }
    }

    private async Task CheckGameVersionAsync()
    {
        StatusText.Text = "Status: Checking game version...";
        // Cleared first so that any early return below leaves the button in its update role.
        gameIsUpToDate = false;

        // Without PixiWars.exe there is nothing to compare, but the server version is still
        // fetched so it can be shown and used by a later patch.
        if (!VersionService.GameExists())
        {
            LoadLocalVersion();

            ServerVersionText.Text = "Server-Version: checking...";

            var serverVersionOnly = await VersionService.GetServerGameVersionAsync();

            if (string.IsNullOrWhiteSpace(serverVersionOnly))
            {
                serverGameVersion = "";
                ServerVersionText.Text = "Server-Version: not available";
                PlayButton.Content = "UPDATE";
                return;
            }

            serverGameVersion = serverVersionOnly;
            ServerVersionText.Text = "Server-Version: " + serverGameVersion;
            PlayButton.Content = "UPDATE";
            StatusText.Text = "Status: Game not installed.";

            return;
        }

        LoadLocalVersion();

        // Returns the normalized version or the marker text unknown, which is tested below.
        var localVersion = VersionService.GetLocalGameVersionRaw();

        var serverVersion = await VersionService.GetServerGameVersionAsync();

        if (string.IsNullOrWhiteSpace(serverVersion))
        {
            serverGameVersion = "";

            ServerVersionText.Text = "Server-Version: not available";

            PlayButton.Content = "UPDATE";

            StatusText.Text = "Status: Could not check for updates.";

            return;
        }

        serverGameVersion = serverVersion;

        ServerVersionText.Text = "Server-Version: " + serverGameVersion;

        // The executable exists but carries no readable version, so the only action offered is an
        // update.
        if (localVersion == "unknown")
        {
            PlayButton.Content = "UPDATE";
            StatusText.Text = "Status: Game version unknown.";

            return;
        }

        if (string.Equals(
                localVersion,
                serverVersion,
                StringComparison.OrdinalIgnoreCase))
        {
            gameIsUpToDate = true;

            PlayButton.Content = "PLAY";
            StatusText.Text = "Status: Game is up to date.";

            // Fills the bar to show completion, since no download ran.
            PatchProgressBar.Value = 100;
        }
        else
        {
            PlayButton.Content = "UPDATE";

            StatusText.Text =
                $"Status: Update available " +
                $"({localVersion} → {serverVersion})";
        }
    }

    /// <summary>
    /// PatchService calls this after each chunk with the overall percentage and the file's relative
    /// path; Dispatcher.Invoke runs the control updates on the window's thread, whichever thread
    /// reports the progress.
    /// </summary>
    private void UpdateProgress(double percent, string file)
    {
        Dispatcher.Invoke(() =>
        {
            PatchProgressBar.Value = percent;

            // F1 shows one decimal place, e.g. 37.5%.
            StatusText.Text =
                $"Downloading {Path.GetFileName(file)} ({percent:F1}%)";
        });
    }
}
