using System.Diagnostics;
using System.Runtime.InteropServices;
using VelneZo.Launcher;
using VelneZo.Update;

// When the self-updater handles these arguments and returns an exit code, the process ends with
// that code, and no update check or game launch runs.
if (await LauncherSelfUpdater.TryHandleAsync(args) is { } handled)
    return handled;

// The game lives in Game/ beside the launcher; the update work root is a folder inside the same install root.
var installRoot = AppContext.BaseDirectory;
var workRoot = Path.Combine(installRoot, "LauncherData");
var platform = RuntimeInformation.RuntimeIdentifier;
using var http = new HttpClient();
string? stage = null;
var progress = new InlineProgress<UpdateProgress>(item =>
{
    // Only a change of stage is printed. Per-byte reports that keep the same stage are dropped, so
    // the console shows one line per stage.
    if (item.Stage == stage) return;
    stage = item.Stage;
    Console.WriteLine(item.TotalFiles > 0 ? $"{item.Stage} ({item.CurrentFileNumber}/{item.TotalFiles})" : item.Stage);
});
try
{
    // With no arguments, the launcher behaves as "play".
    switch (args.FirstOrDefault() ?? "play")
    {
        case "play":
            // A null result (no trust key, already up to date, or a newer install) still launches
            // the game. True means a replacement launcher was started, so this process exits with
            // 0 and does not launch.
            if ((await LauncherUpdateSession.RunAsync(http, platform, installRoot, workRoot, progress))?.RestartForLauncherUpdate == true)
                return 0;
            return await PlayAsync();
        case "install":
            var manifest = await LauncherUpdateSession.GetManifestAsync(http, platform);
            Console.WriteLine($"BNL Reborn {manifest.Version} (release {manifest.ReleaseId}), notes: {manifest.NotesUrl}");
            await LauncherUpdateSession.InstallVerifiedManifestAsync(http, manifest, installRoot, workRoot, progress);
            return 0;
        case "repair":
            await LauncherUpdateSession.InstallOrRepairAsync(http, platform, installRoot, workRoot, progress);
            return 0;
        case "installer":
            var installer = await LauncherUpdateSession.PrepareInstallerAsync(http, platform, workRoot, progress);
            Console.WriteLine($"Installer files are in {installer.Directory}");
            return 0;
        default:
            Console.Error.WriteLine("usage: VelneZoLauncher [play | install | repair | installer]");
            return 2;
    }
}
catch (Exception error)
{
    // Every failure prints only its message and exits with 1. A usage error exits with 2.
    Console.Error.WriteLine(error.Message);
    return 1;
}

async Task<int> PlayAsync()
{
    // Signing in is the sign-in service's job; the launcher is handed its access token.
    if (Environment.GetEnvironmentVariable("BNL_REBORN_ACCESS_TOKEN") is not { Length: > 0 } accessToken)
    {
        Console.Error.WriteLine("Not signed in: BNL_REBORN_ACCESS_TOKEN is not set.");
        return 1;
    }
    var game = Path.Combine(installRoot, "Game", OperatingSystem.IsWindows() ? "BNLReborn.exe" : "BNLReborn");
    // The manifest carries no file modes.
    if (!OperatingSystem.IsWindows())
        File.SetUnixFileMode(game, File.GetUnixFileMode(game) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    // The broker is disposed only when this method returns, which is after the game process has
    // exited. It therefore stays available for the whole session.
    using var broker = new CredentialBroker(new RebornApiClient(http), accessToken);
    using var process = Process.Start(new ProcessStartInfo(game, ["--auth-pipe", broker.PipeName])
    {
        UseShellExecute = false,
        WorkingDirectory = Path.GetDirectoryName(game)!
    })!;
    await process.WaitForExitAsync();
    return process.ExitCode;
}
