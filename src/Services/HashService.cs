/*
 * Builds two maps from relative path to file hash. One comes from hashing every file below the
 * launcher's directory, the other from parsing the hashes.txt published for a server version.
 * PatchService compares the two maps to decide which files to download. Local keys use forward
 * slashes and lower case; server keys get forward slashes only, so the caller lowercases them
 * before lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using PixiWarsLauncher.Utilities;

namespace PixiWarsLauncher.Services;

public static class HashService
{
    public static Dictionary<string, string> GetLocalHashes()
    {
        var hashes = new Dictionary<string, string>();

        string root = AppDomain.CurrentDomain.BaseDirectory;

        foreach (var file in Directory.GetFiles(
                     root,
                     "*",
                     SearchOption.AllDirectories))
        {
            // Example: Data\Maps\A.bin becomes data/maps/a.bin.
            string relativePath = Path.GetRelativePath(root, file)
                .Replace("\\", "/")
                .ToLowerInvariant();

            hashes[relativePath] =
                HashUtility.GetFileHash(file);
        }

        return hashes;
    }

    public static async Task<Dictionary<string, string>>
        GetServerHashesAsync(string version)
    {
        var hashes = new Dictionary<string, string>();

        using var client = new HttpClient();

        string url =
            $"{ServerSettings.DownloadUrl}/{version}/hashes.txt";

        string content =
            await client.GetStringAsync(url);

        string[] lines = content.Split(
            new[] { "\r\n", "\r", "\n" },
            StringSplitOptions.RemoveEmptyEntries);

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;

            // Each line has the form path|hash; splitting into at most two parts keeps any later |
            // inside the hash part, and lines without a | are skipped.
            var parts = line.Split('|', 2);

            if (parts.Length != 2)
                continue;

            string relativePath =
                parts[0].Replace("\\", "/").Trim();

            string hash =
                parts[1].Trim();

            // If a path appears more than once, the hash from its last line is kept.
            hashes[relativePath] = hash;
        }

        return hashes;
    }
}
