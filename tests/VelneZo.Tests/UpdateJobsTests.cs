using System.Security.Cryptography;
using System.Text.Json;
using VelneZo.Update;

namespace VelneZo.Tests;

public sealed class UpdateJobsTests : IDisposable
{
    private readonly FeedFixture feed = new();

    public void Dispose() => feed.Dispose();

    private Task<LauncherUpdateResult?> RunAsync(IProgress<UpdateProgress>? progress = null)
        => LauncherUpdateSession.RunAsync(feed.Client, FeedFixture.Platform, feed.InstallRoot, feed.WorkRoot, progress);

    private string InstalledReleaseId()
    {
        using var receipt = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(feed.InstallRoot, "release-manifest.json")));
        return receipt.RootElement.GetProperty("release_id").GetString()!;
    }

    [Fact]
    public async Task RunAsyncInstallsAReleaseAndThenFindsItUpToDate()
    {
        var files = FeedFixture.Release("one");
        var manifest = feed.Publish("1.0.0", files);

        var result = await RunAsync();

        Assert.False(result!.RestartForLauncherUpdate);
        foreach (var (path, bytes) in files) Assert.Equal(bytes, File.ReadAllBytes(feed.Installed(path)));
        Assert.Equal(manifest.ReleaseId, InstalledReleaseId());
        var big = manifest.Game.Files.Single(file => file.Path == "Game/big.bin");
        Assert.Contains(big.Url[1..], feed.Handler.Requests);
        Assert.Contains(feed.Handler.Requests, request => request.StartsWith("packs/v1/"));
        Assert.DoesNotContain(manifest.Game.Files.Where(file => file != big), file => feed.Handler.Requests.Contains(file.Url[1..]));

        feed.Handler.Requests.Clear();
        var stages = new List<string>();
        Assert.Null(await RunAsync(new InlineProgress<UpdateProgress>(item => stages.Add(item.Stage))));
        Assert.Contains("Up to date", stages);
        Assert.DoesNotContain(feed.Handler.Requests, request => request.StartsWith("objects/"));
    }

    [Fact]
    public async Task RunAsyncPatchesAChangedFileRemovesOldOnesAndSkipsUnchangedOnes()
    {
        var first = FeedFixture.Release("one");
        feed.Publish("1.0.0", first);
        await RunAsync();
        var second = new Dictionary<string, byte[]>(first) { ["big.bin"] = FeedFixture.Large("two") };
        second.Remove("data/small8.txt");
        feed.Handler.Requests.Clear();

        var manifest = feed.Publish("2.0.0", second);
        await RunAsync();

        Assert.Equal(second["big.bin"], File.ReadAllBytes(feed.Installed("big.bin")));
        Assert.False(File.Exists(feed.Installed("data/small8.txt")));
        Assert.Equal(manifest.ReleaseId, InstalledReleaseId());
        Assert.Contains(feed.Handler.Requests, request => request.EndsWith(".patches.json"));
        // Only the patch object is fetched: neither the whole file nor the unchanged ones.
        Assert.Single(feed.Handler.Requests, request => request.StartsWith("objects/"));
        Assert.DoesNotContain(manifest.Game.Files, file => feed.Handler.Requests.Contains(file.Url[1..]));
    }

    [Fact]
    public async Task InstallOrRepairRestoresChangedAndDeletedFilesAndADamagedReceipt()
    {
        var files = FeedFixture.Release("one");
        var manifest = feed.Publish("1.0.0", files);
        await RunAsync();
        File.WriteAllText(feed.Installed("data/small1.txt"), "changed");
        File.Delete(feed.Installed("data/small2.txt"));
        File.WriteAllText(Path.Combine(feed.InstallRoot, "release-manifest.json"), "{ damaged");

        await LauncherUpdateSession.InstallOrRepairAsync(feed.Client, FeedFixture.Platform, feed.InstallRoot, feed.WorkRoot);

        Assert.Equal(files["data/small1.txt"], File.ReadAllBytes(feed.Installed("data/small1.txt")));
        Assert.Equal(files["data/small2.txt"], File.ReadAllBytes(feed.Installed("data/small2.txt")));
        Assert.Equal(manifest.ReleaseId, InstalledReleaseId());
    }

    [Fact]
    public async Task InstallVerifiedManifestInstallsTheReleaseThatWasShown()
    {
        var published = feed.Publish("1.0.0", FeedFixture.Release("one"));

        var shown = await LauncherUpdateSession.GetManifestAsync(feed.Client, FeedFixture.Platform);
        await LauncherUpdateSession.InstallVerifiedManifestAsync(feed.Client, shown, feed.InstallRoot, feed.WorkRoot);

        Assert.Equal(published.ReleaseId, shown.ReleaseId);
        Assert.Equal(published.ReleaseId, InstalledReleaseId());
        Assert.Equal(FeedFixture.Large("one"), File.ReadAllBytes(feed.Installed("big.bin")));
    }

    [Fact]
    public async Task PrepareInstallerStagesTheInstallerFilesUnderTheirNames()
    {
        var setup = Path.Combine(feed.InstallRoot, "BNLRebornSetup.exe");
        File.WriteAllText(setup, "installer bytes");
        var manifest = feed.Publish("1.0.0", FeedFixture.Release("one"), installers: [setup]);

        var prepared = await LauncherUpdateSession.PrepareInstallerAsync(feed.Client, FeedFixture.Platform, feed.WorkRoot);

        Assert.Equal(Path.Combine(feed.WorkRoot, "installer", manifest.ReleaseId), prepared.Directory);
        Assert.Equal("installer bytes", File.ReadAllText(Assert.Single(prepared.Files)));
        Assert.Equal("BNLRebornSetup.exe", Path.GetFileName(prepared.Files[0]));
    }

    [Fact]
    public async Task AChannelOlderThanTheInstalledReleaseLeavesTheInstallAsItWas()
    {
        var installed = feed.Publish("2.0.0", FeedFixture.Release("two"));
        await RunAsync();
        feed.Publish("1.0.0", FeedFixture.Release("one"), channel: "older");
        var stages = new List<string>();

        Assert.Null(await RunAsync(new InlineProgress<UpdateProgress>(item => stages.Add(item.Stage))));

        Assert.Contains("Installed version is newer than the update channel", stages);
        Assert.Equal(installed.ReleaseId, InstalledReleaseId());
        Assert.Equal(FeedFixture.Large("two"), File.ReadAllBytes(feed.Installed("big.bin")));
    }

    [Fact]
    public async Task AManifestWhoseSignatureDoesNotVerifyIsRefused()
    {
        var manifest = feed.Publish("1.0.0", FeedFixture.Release("one"));
        var signature = Path.Combine(feed.Feed, "channels", "beta", FeedFixture.Platform, "manifest.json.sig");
        var bytes = File.ReadAllBytes(signature);
        bytes[10] ^= 0xFF;
        File.WriteAllBytes(signature, bytes);

        await Assert.ThrowsAsync<CryptographicException>(() => RunAsync());

        Assert.False(Directory.Exists(Path.Combine(feed.InstallRoot, "Game")));
    }

    [Fact]
    public async Task AnObjectWhoseBytesDifferFromTheManifestIsRefusedAndNothingChanges()
    {
        var first = FeedFixture.Release("one");
        var installed = feed.Publish("1.0.0", first);
        await RunAsync();
        var second = FeedFixture.Release("two");
        second["extra.bin"] = FeedFixture.Large("extra");
        var manifest = feed.Publish("2.0.0", second);
        var extra = feed.FeedObject(manifest.Game.Files.Single(file => file.Path == "Game/extra.bin"));
        var bytes = File.ReadAllBytes(extra);
        bytes[0] ^= 0xFF;
        File.WriteAllBytes(extra, bytes);

        // The coordinator cancels the other transfers on a failure, which surfaces as a cancellation.
        await Assert.ThrowsAnyAsync<Exception>(() => RunAsync());

        foreach (var (path, content) in first) Assert.Equal(content, File.ReadAllBytes(feed.Installed(path)));
        Assert.False(File.Exists(feed.Installed("extra.bin")));
        Assert.Equal(installed.ReleaseId, InstalledReleaseId());
    }
}
