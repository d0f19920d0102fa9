/*
 * Starts PixiWars.exe from the launcher's own directory, passing the server version on the command
 * line, and closes the launcher once the process has started; if the executable is missing, it
 * shows an error and the launcher stays open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace PixiWarsLauncher.Services;

public static class GameStarter
{
    public static void Start(string gameVersion)
    {
        var gamePath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "PixiWars.exe");

        if (File.Exists(gamePath))
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = gamePath,
                Arguments = $"--launcher --version={gameVersion}",
                WorkingDirectory = Path.GetDirectoryName(gamePath),
                UseShellExecute = true
            });

            Application.Current.Shutdown();
        }
        else
        {
            MessageBox.Show(
                "PixiWars.exe wurde nicht gefunden.",
                "Fehler",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
