/*
 * Gives the download base URL: PIXIWARS_DOWNLOAD_URL, read on each access, or else a fixed
 * default.
 */
using System;

namespace PixiWarsLauncher.Services;

public static class ServerSettings
{
    public static string DownloadUrl =>
        Environment.GetEnvironmentVariable("PIXIWARS_DOWNLOAD_URL")
        ?? "https://game-cdn.example/downloads";
}
