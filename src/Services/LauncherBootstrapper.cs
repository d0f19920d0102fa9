/*
 * Makes sure the launcher runs from a folder named PixiWars. When it does not, it copies its own
 * executable into a PixiWars subfolder of its current directory and starts that copy. It then
 * hands deletion of the original file to a hidden batch script, which waits for this process to
 * end. The returned bool tells App whether to keep running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace PixiWarsLauncher.Services;

public static class LauncherBootstrapper
{
    private const string LauncherFolderName = "PixiWars";
    private const string LauncherExeName = "PixiWarsLauncher.exe";

    public static bool EnsureCorrectLocation()
    {
        // If the path cannot be read, the launcher reports this and keeps running where it is
        // instead of exiting.
        var currentPath = Environment.ProcessPath;

        if (string.IsNullOrWhiteSpace(currentPath))
        {
            MessageBox.Show(
                "Der Pfad des Launchers konnte nicht ermittelt werden.",
                "Launcher-Fehler",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            return true;
        }

        var currentDirectory = Path.GetDirectoryName(currentPath)!;
        var currentFolder = new DirectoryInfo(currentDirectory);

        // The comparison ignores case, so a folder named pixiwars also counts.
        if (string.Equals(currentFolder.Name,
                LauncherFolderName,
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Example: a launcher at Downloads\PixiWarsLauncher.exe is copied to
        // Downloads\PixiWars\PixiWarsLauncher.exe.
        var appFolder = Path.Combine(currentDirectory, LauncherFolderName);
        var newExePath = Path.Combine(appFolder, LauncherExeName);

        try
        {
            Directory.CreateDirectory(appFolder);
            // Overwriting is allowed, so an older copy already in that folder is replaced.
            File.Copy(currentPath, newExePath, true);

            Process.Start(new ProcessStartInfo
            {
                FileName = newExePath,
                UseShellExecute = true
            });

            // Started only after the copy has been launched; the script polls for this process ID
            // and deletes the original once the process is gone, because Windows cannot delete an
            // executable file while it is running.
            StartCleanupProcess(currentPath, Environment.ProcessId);

            // False makes App shut down, so only the relocated copy keeps running.
            return false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Der Launcher konnte nicht in den PixiWars-Ordner verschoben werden.\n\n" +
                ex.Message,
                "Launcher-Fehler",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // On failure the launcher keeps running from its current location.
            return true;
        }
    }

    private static void StartCleanupProcess(string fileToDelete, int processId)
    {
        // The process ID in the file name keeps the scripts of different runs apart.
        var cleanupScript = Path.Combine(
            Path.GetTempPath(),
            $"PixiWarsLauncherCleanup_{processId}.cmd");

        // The loop checks tasklist once per second until the ID no longer appears, then deletes
        // the old executable and, through %~f0, the script itself.
        var script = $"""
                      @echo off
                      :wait
                      tasklist /FI "PID eq {processId}" 2>NUL | find "{processId}" >NUL
                      if not errorlevel 1 (
                          timeout /t 1 /nobreak >NUL
                          goto wait
                      )

                      del /f /q "{fileToDelete}" >NUL 2>&1
                      del /f /q "%~f0" >NUL 2>&1
                      """;

        File.WriteAllText(cleanupScript, script);

        Process.Start(new ProcessStartInfo
        {
            FileName = cleanupScript,
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true,
            UseShellExecute = false
        });
    }
}
