/*
 * Brings the game files up to the server's latest version. It reads that version through
 * VersionService, then uses HashService to hash every local file and fetch the server's hash list.
 * Each file that is missing locally or whose hash differs is downloaded and overwritten in place.
 * Progress is reported per chunk through the callback, and each step goes into an in-memory log
 * that is written to launcher_log.txt at milestones. Any exception becomes a failed PatchResult
 * carrying its message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using PixiWarsLauncher.Models;

namespace PixiWarsLauncher.Services;

public static class PatchService
{
    /// <summary>
    /// One shared client is reused for all downloads across all runs.
    /// </summary>
    private static readonly HttpClient httpClient = new();

    public static async Task<PatchResult> PatchToLatestAsync(
        Action<double, string>? progressCallback)
    {
        PatchResult result = new();

        // Lines accumulate for the whole run, and each WriteLog call rewrites the log file with
        // all of them, so the file holds only the latest run.
        var logLines = new List<string>();

        logLines.Add(
            $"--- Update-Prüfung gestartet am {DateTime.Now} ---");

        try
        {
            string latestVersion =
                await VersionService.GetServerGameVersionAsync();

            logLines.Add(
                $"Server-Version: {latestVersion}");

            // GetServerGameVersionAsync returns an empty string instead of throwing, so a failure
            // is detected here.
            if (string.IsNullOrWhiteSpace(latestVersion))
            {
                logLines.Add(
                    "FEHLER: Server-Version konnte nicht abgerufen werden.");

                WriteLog(logLines);

                result.Success = false;
                result.Message =
                    "Aktuelle Spielversion konnte nicht abgerufen werden.";

                return result;
            }

            Dictionary<string, string> localHashes =
                HashService.GetLocalHashes();

            logLines.Add(
                $"Lokale Dateien gefunden: {localHashes.Count}");

            // Only the first ten entries are logged, as a sample of the key and hash format.
            foreach (var kv in localHashes.Take(10))
            {
                logLines.Add(
                    $"LOCAL HASH TEST: [{kv.Key}] = [{kv.Value}]");
            }

            Dictionary<string, string> serverHashes =
                await HashService.GetServerHashesAsync(
                    latestVersion);

            logLines.Add(
                $"Server Dateien gefunden: {serverHashes.Count}");

            var filesToDownload = new List<string>();

            foreach (var serverFile in serverHashes)
            {
                // Local keys are lowercase with forward slashes, so the server key is brought into
                // the same form for the lookup; the original key is still used for the URL and the
                // local path.
                string relativePath =
                    serverFile.Key
                        .Replace("\\", "/")
                        .ToLowerInvariant();

                if (!localHashes.TryGetValue(
                        relativePath,
                        out var localHash))
                {
                    logLines.Add(
                        $"[NEU/FEHLT] Datei existiert lokal nicht: {serverFile.Key}");

                    filesToDownload.Add(serverFile.Key);
                    continue;
                }

                // Case is ignored because the local hashes are uppercase hex and the server list
                // may use either case.
                if (!string.Equals(
                        localHash,
                        serverFile.Value,
                        StringComparison.OrdinalIgnoreCase))
                {
                    logLines.Add(
                        $"[GEÄNDERT] Hash-Mismatch bei {serverFile.Key} " +
                        $"-> Lokal: {localHash} | Server: {serverFile.Value}");

                    filesToDownload.Add(serverFile.Key);
                }
            }

            logLines.Add(
                $"Dateien zum Download: {filesToDownload.Count}");

            WriteLog(logLines);

            int current = 0;

            // Files are fetched one after another, so the progress of file n covers the range from
            // (n-1)/total to n/total.
            foreach (string relativePath in filesToDownload)
            {
                current++;

                try
                {
                    string url =
                        ServerSettings.DownloadUrl + "/" +
                        latestVersion + "/" +
                        relativePath;

                    logLines.Add(
                        $"[DOWNLOAD {current}/{filesToDownload.Count}] {relativePath}");

                    logLines.Add(
                        $"URL: {url}");
                    // The log is written before the download starts, so a crash in the middle of a
                    // file still shows which file was being fetched.
                    WriteLog(logLines);

                    var sw = System.Diagnostics.Stopwatch.StartNew();

                    await DownloadFileAsync(
                        latestVersion,
                        relativePath,
                        current,
                        filesToDownload.Count,
                        progressCallback);

                    sw.Stop();

                    logLines.Add(
                        $"[DOWNLOAD OK] {relativePath} " +
                        $"({sw.ElapsedMilliseconds} ms)");

                    WriteLog(logLines);
                }
                catch (Exception ex)
                {
                    logLines.Add(
                        $"[DOWNLOAD FEHLER] {relativePath}");

                    logLines.Add(
                        $"Fehler: {ex.Message}");

                    logLines.Add(
                        $"Exception: {ex.GetType().FullName}");

                    WriteLog(logLines);

                    // Rethrowing ends the loop at the first failed file; files already written
                    // stay on disk, and the outer catch turns the error into a failed result.
                    throw;
                }
            }

            logLines.Add(
                $"Update erfolgreich. {filesToDownload.Count} Dateien heruntergeladen.");

            WriteLog(logLines);

            result.Success = true;
            result.DownloadedFiles = filesToDownload.Count;
            result.Message = "Update erfolgreich.";

            return result;
        }
        catch (Exception ex)
        {
            logLines.Add("--- UPDATE FEHLER ---");
            logLines.Add($"Fehler: {ex.Message}");
            logLines.Add($"Exception: {ex.GetType().FullName}");
            WriteLog(logLines);

            result.Success = false;
            // The exception message becomes the status text shown in the window.
            result.Message = ex.Message;

            return result;
        }
    }

    /// <summary>
    /// Streams one file from the server into the launcher directory, replacing any existing file,
    /// and reports overall progress after every chunk.
    /// </summary>
    private static async Task DownloadFileAsync(
        string version,
        string relativePath,
        int currentFile,
        int totalFiles,
        Action<double, string>? progressCallback)
    {
        string url =
            $"{ServerSettings.DownloadUrl}/{version}/{relativePath}";

        string localPath =
            Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                relativePath);

        CreateDirectory(localPath);

        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
        // instead of being buffered whole in memory.
        var response =
            await httpClient.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead);

        // A non-success status throws here, before the local file is created or truncated.
        response.EnsureSuccessStatusCode();

        // The value is -1 when the server sends no Content-Length.
        long totalBytes =
            response.Content.Headers.ContentLength ?? -1;

        using var input =
            await response.Content.ReadAsStreamAsync();

        using var output =
            System.IO.File.Create(localPath);

        var buffer = new byte[81920];

        long downloaded = 0;

        int read;

        while ((read = await input.ReadAsync(buffer)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read));

            downloaded += read;

            // When the length is unknown, every chunk counts the file as complete.
            double fileProgress =
                totalBytes > 0
                    ? (double)downloaded / totalBytes
                    : 1;

            // Example: file 2 of 4, half downloaded, gives ((2 - 1) + 0.5) / 4 * 100 = 37.5.
            double overallProgress =
                totalFiles > 0
                    ? ((currentFile - 1) + fileProgress) /
                      totalFiles * 100
                    : 100;

            progressCallback?.Invoke(
                overallProgress,
                relativePath);
        }
    }

    /// <summary>
    /// Creates the parent folders of a file path; a path with no directory part is left alone.
    /// </summary>
    private static void CreateDirectory(string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);

        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    private static void WriteLog(
        List<string> logLines)
    {
        try
        {
            string logPath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "launcher_log.txt");

            // WriteAllLines replaces the file each time instead of appending to it.
            File.WriteAllLines(logPath, logLines);
        }
        catch
        {
            // Logging soll nie den Launcher crashen
        }
    }
}
