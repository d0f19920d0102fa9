// Stand-in for the PixiWars download server (https://game-cdn.example/downloads), which can't be reached here.
// Serves one folder of game files as one version, on 127.0.0.1 only:
// /downloads/latest.txt, /downloads/{version}/hashes.txt, /downloads/{version}/manifest.txt
// and /downloads/{version}/{relative path}; anything else is a 404.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace GameCdnStub;

public sealed class GameCdn : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Dictionary<string, byte[]> responses = new();

    public string Url { get; }

    public GameCdn(string folder, string version, int port = 0)
    {
        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
            .ToDictionary(file => Path.GetRelativePath(folder, file).Replace('\\', '/'), File.ReadAllBytes);

        responses["latest.txt"] = Encoding.UTF8.GetBytes(version);
        responses[$"{version}/hashes.txt"] = Encoding.UTF8.GetBytes(string.Join("\n", files.Select(
            f => $"{f.Key}|{Convert.ToHexStringLower(SHA256.HashData(f.Value))}")));
        responses[$"{version}/manifest.txt"] = Encoding.UTF8.GetBytes(string.Join("\n", files.Keys));
        foreach (var file in files)
            responses[$"{version}/{file.Key}"] = file.Value;

        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        Url = $"http://127.0.0.1:{port}/downloads";
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);

            if (path.StartsWith("/downloads/")
                && responses.TryGetValue(path["/downloads/".Length..], out var body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
