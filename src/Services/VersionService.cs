/*
 * Reads the installed game's version from the file version of PixiWars.exe and the latest version
 * from latest.txt on the download server, cutting both to at most three dot-separated parts.
 * LocalVersion is shared state that each local read refreshes as a side effect. It holds unknown
 * when the version cannot be read, and callers test for that exact text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace PixiWarsLauncher.Services;

public static class VersionService
{
    /// <summary>
    /// Stays unknown until a local read succeeds.
    /// </summary>
    public static string LocalVersion { get; private set; } = "unknown";

    private static readonly HttpClient httpClient = new();

    private static string GameExePath =>
        Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "PixiWars.exe");

    public static bool GameExists()
    {
        return File.Exists(GameExePath);
    }

    public static string GetLocalGameVersion()
    {
        if (!File.Exists(GameExePath))
        {
            LocalVersion = "unknown";

            // Returns a display text; the bare value is kept in LocalVersion.
            return "Version: unbekannt";
        }

        try
        {
            var info = FileVersionInfo.GetVersionInfo(GameExePath);

            string rawVersion =
                info.FileVersion?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(rawVersion))
            {
                LocalVersion = "unknown";
                return "Version: unbekannt";
            }

            LocalVersion =
                NormalizeVersion(rawVersion);

            return "Version: " + LocalVersion;
        }
        catch
        {
            LocalVersion = "unknown";

            return "Version: unbekannt";
        }
    }

    /// <summary>
    /// Refreshes LocalVersion through GetLocalGameVersion and returns the bare value, e.g. 1.2.3 or
    /// unknown.
    /// </summary>
    public static string GetLocalGameVersionRaw()
    {
        GetLocalGameVersion();

        return LocalVersion;
    }

    public static async Task<string> GetServerGameVersionAsync()
    {
        try
        {
            string version =
                (await httpClient.GetStringAsync($"{ServerSettings.DownloadUrl}/latest.txt"))
                .Trim();

            // Any failure, network or otherwise, yields an empty string instead of an exception.
            return NormalizeVersion(version);
        }
        catch 
        {
            return "";
        }
    }

    public static async Task<bool> IsGameUpToDateAsync()
    {
        string localVersion =
            GetLocalGameVersionRaw();

        // An unreadable local version counts as outdated, without contacting the server.
        if (localVersion == "unknown")
        {
            return false;
        }

        string serverVersion =
            await GetServerGameVersionAsync();

        if (string.IsNullOrWhiteSpace(serverVersion))
        {
            return false;
        }

        return string.Equals(
            localVersion,
            serverVersion,
            StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeVersion(string version)
    {
        version = version.Trim();

        var parts = version.Split('.');

        if (parts.Length >= 3)
        {
            return $"{parts[0]}.{parts[1]}.{parts[2]}";
        }

        return version;
    }
}
