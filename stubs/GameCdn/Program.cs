// Starts the stand-in download server: dotnet run --project stubs/GameCdn -- <folder> <version> [port]
using GameCdnStub;

if (args.Length < 2)
{
    Console.WriteLine("usage: dotnet run --project stubs/GameCdn -- <folder> <version> [port]");
    return 1;
}

using var cdn = new GameCdn(args[0], args[1], args.Length > 2 ? int.Parse(args[2]) : 0);

Console.WriteLine($"Serving {args[0]} as version {args[1]}.");
Console.WriteLine($"PIXIWARS_DOWNLOAD_URL={cdn.Url}");
await Task.Delay(Timeout.Infinite);
return 0;
