/*
 * Downloads manifest.txt for a given version and returns its lines: the text is split on newline,
 * zero-length entries are removed, and each remaining line is trimmed. Network errors propagate to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace PixiWarsLauncher.Services;

public static class ManifestService
{
    private static readonly HttpClient httpClient = new();

    public static async Task<List<string>> GetManifestAsync(
        string version)
    {
        string url =
            $"{ServerSettings.DownloadUrl}/{version}/manifest.txt";

        string manifestText =
            await httpClient.GetStringAsync(url);

        return manifestText
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .ToList();
    }
}
