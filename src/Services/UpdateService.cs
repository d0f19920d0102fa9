/*
 * Fetches latest.txt from the download server and compares the trimmed text with the local game
 * version from VersionService, returning whether an update is available along with a status line.
 * Any exception, including a network failure, yields a result with UpdateAvailable set to false
 * and the error message in the status.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using PixiWarsLauncher.Models;

namespace PixiWarsLauncher.Services;

public static class UpdateService
{
    public static async Task<UpdateResult> CheckForUpdatesAsync()
    {
        UpdateResult result = new();

        try
        {
            using HttpClient client = new();

            string serverVersion =
                (await client.GetStringAsync(
                    $"{ServerSettings.DownloadUrl}/latest.txt"))
                .Trim();

            result.ServerVersion = serverVersion;

            if (serverVersion == VersionService.GetLocalGameVersionRaw())
            {
                result.UpdateAvailable = false;
                result.Status = "Status: Spiel aktuell";
            }
            else
            {
                result.UpdateAvailable = true;
                result.Status = $"Update verfügbar ({serverVersion})";
            }

            return result;
        }
        catch (Exception ex)
        {
            result.UpdateAvailable = false;
            result.Status = "Status: Fehler (" + ex.Message + ")";

            return result;
        }
    }
}
