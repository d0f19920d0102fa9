/*
 * Runs the launcher services against a GameCdn on loopback that serves serverFolder, with a fresh
 * temporary gameFolder set as the launcher's base directory. Each test writes its files first and
 * then calls Serve, because GameCdn reads and hashes the folder once in its constructor. Serve
 * replaces any running server and points PIXIWARS_DOWNLOAD_URL at the new one. ServerSettings
 * reads that variable on each access, so a test can switch the served version midway. Dispose
 * closes the server, clears both settings and deletes the folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GameCdnStub;
using PixiWarsLauncher.Services;
using Xunit;

// The services read AppDomain.CurrentDomain.BaseDirectory and PIXIWARS_DOWNLOAD_URL: the tests share that state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PixiWarsLauncher.Tests;

public class LauncherJobsTests : IDisposable
{
    /// <summary>
    /// Each test gets its own pair of temporary folders, because xUnit builds a new instance of the
    /// class for each test.
    /// </summary>
    private readonly string gameFolder = Directory.CreateTempSubdirectory("pixiwars-game").FullName;
    private readonly string serverFolder = Directory.CreateTempSubdirectory("pixiwars-server").FullName;
    private GameCdn? cdn;

    public LauncherJobsTests()
    {
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", gameFolder);
    }

    public void Dispose()
    {
        cdn?.Dispose();
        Environment.SetEnvironmentVariable("PIXIWARS_DOWNLOAD_URL", null);
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", null);
        Directory.Delete(gameFolder, true);
        Directory.Delete(serverFolder, true);
    }

    private void Serve(string version)
    {
        // Closes the previous server first so its listener stops; the new server binds a new free
        // port and so gets a new Url.
        cdn?.Dispose();
        cdn = new GameCdn(serverFolder, version);
        Environment.SetEnvironmentVariable("PIXIWARS_DOWNLOAD_URL", cdn.Url);
    }

    // The tests' own assembly has the file version 1.0.0.0.
    private void InstallGame() =>
        File.Copy(typeof(LauncherJobsTests).Assembly.Location, Path.Combine(gameFolder, "PixiWars.exe"));

    /// <summary>
    /// Creates the parent folders so that nested paths such as data/units.txt can be written.
    /// </summary>
    private static void Write(string folder, string relativePath, string content)
    {
        var path = Path.Combine(folder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    private string Read(string relativePath) => File.ReadAllText(Path.Combine(gameFolder, relativePath));

    [Fact]
    public async Task VersionCheckComparesLocalAndServerVersionCutToThreeParts()
    {
        Serve("1.0.0.7");
        Assert.Equal("Version: unbekannt", VersionService.GetLocalGameVersion());
        Assert.False(await VersionService.IsGameUpToDateAsync());

        InstallGame();
        Assert.Equal("Version: 1.0.0", VersionService.GetLocalGameVersion());
        Assert.Equal("1.0.0", await VersionService.GetServerGameVersionAsync());
        Assert.True(await VersionService.IsGameUpToDateAsync());

        Serve("1.1.0");
        Assert.False(await VersionService.IsGameUpToDateAsync());
    }

    [Fact]
    public async Task UpdateDownloadsOnlyMissingAndChangedFiles()
    {
        // Level1.dat matches on both sides, units.txt differs in content and readme.txt is missing
        // locally, so exactly two downloads are expected.
        Write(serverFolder, "Maps/Level1.dat", "level one");
        Write(serverFolder, "data/units.txt", "units v2");
        Write(serverFolder, "readme.txt", "readme");
        Write(gameFolder, "Maps/Level1.dat", "level one");
        Write(gameFolder, "data/units.txt", "units v1");
        Serve("1.2.0");
        var progress = new List<(double Percent, string File)>();

        var result = await PatchService.PatchToLatestAsync((percent, file) => progress.Add((percent, file)));

        Assert.True(result.Success, result.Message);
        Assert.Equal(2, result.DownloadedFiles);
        // Distinct and Order keep the check independent of how many progress reports each file
        // gets and of their order.
        Assert.Equal(new[] { "data/units.txt", "readme.txt" }, progress.Select(p => p.File).Distinct().Order());
        Assert.Equal(100, progress[^1].Percent);
        Assert.Equal("units v2", Read("data/units.txt"));
        Assert.Equal("readme", Read("readme.txt"));
        Assert.Contains("Update erfolgreich. 2 Dateien heruntergeladen.", Read("launcher_log.txt"));
    }

    [Fact]
    public async Task UpdateWithoutServerFailsAndDownloadsNothing()
    {
        Write(serverFolder, "readme.txt", "readme");
        Serve("1.2.0");
        // Closing the listener makes the version request fail before any download starts.
        cdn!.Dispose();

        var result = await PatchService.PatchToLatestAsync(null);

        Assert.False(result.Success);
        Assert.Equal("Aktuelle Spielversion konnte nicht abgerufen werden.", result.Message);
        // GetFiles lists only the top level, and the log is the only file expected there.
        Assert.Equal(new[] { "launcher_log.txt" }, Directory.GetFiles(gameFolder).Select(Path.GetFileName));
    }

    [Fact]
    public async Task CheckForUpdatesComparesServerVersionWithLocalGame()
    {
        // With no PixiWars.exe installed, the check reports an update as available.
        Serve("1.0.0");
        Assert.True((await UpdateService.CheckForUpdatesAsync()).UpdateAvailable);

        InstallGame();
        Assert.False((await UpdateService.CheckForUpdatesAsync()).UpdateAvailable);

        Serve("1.1.0");
        var result = await UpdateService.CheckForUpdatesAsync();
        Assert.True(result.UpdateAvailable);
        Assert.Equal("1.1.0", result.ServerVersion);
    }

    [Fact]
    public async Task ManifestListsTheServersFiles()
    {
        Write(serverFolder, "data/units.txt", "units");
        Write(serverFolder, "readme.txt", "readme");
        Serve("1.2.0");

        var manifest = await ManifestService.GetManifestAsync("1.2.0");

        // Order sorts the paths, so the order in which the manifest lists them doesn't matter.
        Assert.Equal(new[] { "data/units.txt", "readme.txt" }, manifest.Order());
    }
}
