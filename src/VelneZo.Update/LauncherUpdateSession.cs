/*
 * Entry points for launcher startup, installation and installer preparation, all built on a feed
 * client created from environment settings and a public key. RunAsync takes an exclusive lock file
 * while it recovers and prunes earlier transactions. It compares the feed's signature with the
 * recorded one, plans the game update against the install receipt, and either applies the game
 * files or stages a new launcher through LauncherSelfUpdater. The installed signature is recorded
 * only after game files were applied, so an interrupted or handed-off run is retried on the next
 * start.
 */
using System.Reflection;
using System.Security.Cryptography;

namespace VelneZo.Update;

/// <summary>
/// When RestartForLauncherUpdate is true, a replacement helper has been started and Plan was only
/// computed; game files were not applied in that run.
/// </summary>
public sealed record LauncherUpdateResult(UpdatePlan Plan, bool RestartForLauncherUpdate);

/// <summary>Coordinates launcher startup work: verify the feed, update the game, then arm a launcher replacement.</summary>
public static class LauncherUpdateSession
{
    /// <summary>
    /// Fetches from the channel named by the environment, or "beta" when unset.
    /// </summary>
    public static async Task<UpdateManifest> GetManifestAsync(
        HttpClient client,
        string platform,
        CancellationToken cancellationToken = default)
    {
        var (feed, channel) = CreateFeed(client);
        return await feed.FetchVerifiedAsync(channel, platform, cancellationToken);
    }

    /// <summary>
    /// The install root is validated before any network work, and repair is always allowed.
    /// </summary>
    public static async Task<UpdatePlan> InstallOrRepairAsync(
        HttpClient client, string platform, string installRoot, string workRoot,
        IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        InstallationSafety.ValidateRoot(installRoot);
        var (feed, channel) = CreateFeed(client);
        var manifest = await feed.FetchVerifiedAsync(channel, platform, cancellationToken);
        return await new UpdateCoordinator(feed, installRoot, workRoot).ApplyGameAsync(
            manifest, progress, cancellationToken, allowRepair: true);
    }

    /// <summary>
    /// Uses the caller's manifest as given, with no fetch here, so the channel from CreateFeed goes
    /// unused.
    /// </summary>
    public static Task<UpdatePlan> InstallVerifiedManifestAsync(
        HttpClient client,
        UpdateManifest manifest,
        string installRoot,
        string workRoot,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        InstallationSafety.ValidateRoot(installRoot);
        var (feed, _) = CreateFeed(client);
        return new UpdateCoordinator(feed, installRoot, workRoot)
            .ApplyGameAsync(manifest, progress, cancellationToken, allowRepair: true);
    }

    /// <summary>
    /// No install root is involved; progress reports "Checking installer" before the manifest
    /// fetch.
    /// </summary>
    public static async Task<PreparedInstaller> PrepareInstallerAsync(
        HttpClient httpClient, string platform, string workRoot,
        IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var (feed, channel) = CreateFeed(httpClient);
        progress?.Report(new("Checking installer"));
        var manifest = await feed.FetchVerifiedAsync(channel, platform, cancellationToken);
        return await new InstallerBootstrapCoordinator(feed, workRoot)
            .PrepareAsync(manifest, progress, cancellationToken);
    }

    public static async Task<LauncherUpdateResult?> RunAsync(
        HttpClient httpClient, string platform, string installRoot, string workRoot,
        IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // With no trust key at all, updates are skipped and null is returned, instead of the
        // exception CreateFeed would throw.
        if (LoadPublicKey() is not { } publicKey)
            return null;
        Directory.CreateDirectory(workRoot);
        // FileShare.None makes a second process fail to open this file while it is held. The lock
        // covers only binding, recovery and pruning and is released before any network work.
        using (new FileStream(
            Path.Combine(workRoot, "operation.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None))
        {
            InstallationCache.Bind(installRoot, workRoot);
            new TransactionalUpdater(installRoot, workRoot).RecoverAllIncomplete();
            InstallationCache.PruneFinishedTransactions(installRoot, workRoot);
        }
        var (feed, channel) = CreateFeed(httpClient, publicKey);
        progress?.Report(new("Checking for updates"));
        // Only the small signature is fetched first; the full manifest is downloaded only when it
        // differs from the recorded one.
        var signature = await feed.FetchSignatureAsync(channel, platform, cancellationToken);
        if (InstalledSignature.Matches(installRoot, workRoot, signature))
        {
            progress?.Report(new("Up to date"));
            return null;
        }
        var (manifest, verifiedSignature) = await feed.FetchVerifiedSignedAsync(channel, platform, cancellationToken, progress);
        var repairDamagedReceipt = false;
        UpdatePlan plan;
        try
        {
            plan = UpdatePlanner.Create(manifest, Path.Combine(installRoot, "release-manifest.json"));
        }
        catch (InvalidDataException ex) when (ex.Message.StartsWith("Refusing update rollback", StringComparison.Ordinal))
        {
            progress?.Report(new("Installed version is newer than the update channel"));
            return null;
        }
        catch (Exception ex) when (
            ex is System.Text.Json.JsonException ||
            ex is InvalidDataException && !ex.Message.StartsWith("Refusing update rollback", StringComparison.Ordinal))
        {
            repairDamagedReceipt = true;
            plan = new(manifest, manifest.Game.Files, manifest.Game.Remove, 0);
            progress?.Report(new("Recovering damaged installation record"));
        }
        if (manifest.Launcher is null)
        {
            plan = await new UpdateCoordinator(feed, installRoot, workRoot).ApplyGameAsync(manifest, progress, cancellationToken, repairDamagedReceipt);
            InstalledSignature.Record(workRoot, manifest.ReleaseId, verifiedSignature);
            return new(plan, false);
        }
        var current = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(current))
            throw new InvalidOperationException("Launcher executable path is unavailable.");
        await using var stream = File.OpenRead(current);
        var currentHash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        // Build metadata after "+" is dropped, so "1.4.0+abc123" compares as "1.4.0".
        var runningVersion = Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+', 2)[0];
        // The launcher is left alone when it already matches the manifest hash or is newer than
        // the offered version. In that case, only game files are applied after clearing staging.
        if (currentHash.Equals(manifest.Launcher.File.Sha256, StringComparison.OrdinalIgnoreCase) ||
            runningVersion is not null && UpdatePlanner.CompareVersions(runningVersion, manifest.Launcher.Version) > 0)
        {
            InstallationCache.PruneStaging(workRoot);
            plan = await new UpdateCoordinator(feed, installRoot, workRoot).ApplyGameAsync(manifest, progress, cancellationToken, repairDamagedReceipt);
            InstalledSignature.Record(workRoot, manifest.ReleaseId, verifiedSignature);
            return new(plan, false);
        }
        // From here the game is not applied and no signature is recorded, so the restarted
        // launcher sees the signature differ again and performs the game update.
        progress?.Report(new("Downloading launcher update", 0, manifest.Launcher.File.Size));
        // The relay presents the launcher download as a single file, renaming stages so only
        // verifying and downloading are shown.
        var relay = new InlineProgress<UpdateProgress>(item => progress?.Report(item with
        {
            Stage = item.Stage == "Verifying download"
                ? "Verifying launcher update"
                : "Downloading launcher update",
            CurrentFileNumber = 1,
            TotalFiles = 1,
            CurrentFile = OperatingSystem.IsWindows() ? "VelneZoLauncher.exe" : "VelneZoLauncher"
        }));
        var verifiedLauncher = await feed.DownloadVerifiedAsync(
            manifest.Launcher.File, Path.Combine(workRoot, "launcher"), relay, cancellationToken);
        LauncherSelfUpdater.Start(verifiedLauncher, manifest.Launcher.File.Sha256,
            Path.Combine(workRoot, "helper"));
        return new(plan, true);
    }

    private static (UpdateFeedClient Feed, string Channel) CreateFeed(
        HttpClient httpClient,
        string? publicKey = null)
    {
        publicKey ??= LoadPublicKey() ?? throw new InvalidOperationException("The launcher has no embedded update trust key.");
        var configuredBase = Environment.GetEnvironmentVariable("BNL_REBORN_UPDATE_URL")
            ?? "https://downloads.launcher-feed.example/";
        var baseUri = new Uri(configuredBase.TrimEnd('/') + "/");
        if (baseUri.Scheme != Uri.UriSchemeHttps &&
            Environment.GetEnvironmentVariable("BNL_REBORN_ALLOW_INSECURE_UPDATE_ORIGIN") != "1")
        {
            throw new InvalidOperationException("The update origin must use HTTPS.");
        }
        var channel = Environment.GetEnvironmentVariable("BNL_REBORN_UPDATE_CHANNEL") ?? "beta";
        return (new UpdateFeedClient(httpClient, baseUri, publicKey), channel);
    }
    /// <summary>
    /// An external key file is read only when the opt-in variable is exactly "1" and a non-empty
    /// path is set. Otherwise the embedded resource is used, and null results when there is no
    /// entry assembly or no such resource.
    /// </summary>
    private static string? LoadPublicKey()
    {
        if (Environment.GetEnvironmentVariable("BNL_REBORN_ALLOW_EXTERNAL_UPDATE_KEY") == "1" &&
            Environment.GetEnvironmentVariable("BNL_REBORN_UPDATE_PUBLIC_KEY_PATH") is { Length: > 0 } path)
        {
            return File.ReadAllText(path);
        }
        using var stream = Assembly.GetEntryAssembly()?.GetManifestResourceStream("VelneZo.UpdatePublicKey.pem");
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
