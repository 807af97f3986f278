// Stand-in for the BNL Reborn update server and its sign-in API, which can't be had here.
//   publish <release folder> <feed folder> --version V [--channel beta] [--platform RID]
//           [--launcher FILE --launcher-version V] [--installer FILE]...
//   serve <feed folder> [--port 5080] [--access-token T --steam-id ID --display-name NAME]
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Extensions.FileProviders;
using VelneZo.Stubs;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: UpdateServer publish <release> <feed> --version V [options] | serve <feed> [options]");
    return 2;
}
var options = new Dictionary<string, List<string>>();
for (var index = args[0] == "publish" ? 3 : 2; index + 1 < args.Length; index += 2)
{
    if (!options.TryGetValue(args[index], out var values)) options[args[index]] = values = [];
    values.Add(args[index + 1]);
}
string? Option(string name, string? fallback = null) => options.TryGetValue(name, out var values) ? values[^1] : fallback;

if (args[0] == "publish")
{
    var manifest = FeedPublisher.Publish(args[1], args[2], Option("--version") ?? throw new ArgumentException("--version is required."),
        Option("--channel", "beta")!, Option("--platform", RuntimeInformation.RuntimeIdentifier)!,
        Option("--launcher") is { } launcher ? (launcher, Option("--launcher-version", "1.0.0")!) : null,
        options.GetValueOrDefault("--installer"));
    Console.WriteLine($"Published {manifest.Version} ({manifest.ReleaseId}) to {manifest.Channel}/{manifest.Platform}: " +
        $"{manifest.Game.Files.Count} files, {manifest.Game.Remove.Count} removed.");
    return 0;
}

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{Option("--port", "5080")}");
var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.GetFullPath(args[1])),
    ServeUnknownFileTypes = true
});
app.MapPost("/v1/game-tickets", (HttpRequest request) =>
    Option("--access-token") is { } token && request.Headers.Authorization == "Bearer " + token
        ? Results.Json(new
        {
            ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
            steam_id = ulong.Parse(Option("--steam-id", "76561197960287930")!),
            display_name = Option("--display-name", "Player")
        })
        : Results.Unauthorized());
app.Run();
return 0;
