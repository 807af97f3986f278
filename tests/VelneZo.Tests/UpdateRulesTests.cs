/*
 * Exercises the update pipeline against a fixture feed: resuming and discarding cached partial
 * downloads, refusing unsafe install paths, linked directories and bad roots, and rolling back a
 * failed transactional apply. xUnit makes a new class instance per test, so each test gets its own
 * FeedFixture, disposed afterwards through IDisposable.
 */
using System.Security.Cryptography;
using VelneZo.Stubs;
using VelneZo.Update;

namespace VelneZo.Tests;

public sealed class UpdateRulesTests : IDisposable
{
    private readonly FeedFixture feed = new();

    public void Dispose() => feed.Dispose();

    [Fact]
    public async Task APartialDownloadResumesAndACorruptOneIsDropped()
    {
        var big = feed.Publish("1.0.0", FeedFixture.Release("one")).Game.Files.Single(file => file.Path == "Game/big.bin");
        var client = new UpdateFeedClient(feed.Client, new Uri("http://feed.test/"),
            File.ReadAllText(Path.Combine(feed.Feed, FeedPublisher.PublicKeyFile)));
        var cache = Path.Combine(feed.WorkRoot, "objects");
        // The partial object is named by its SHA-256 plus ".partial" in the cache, and seeding its
        // first 1000 correct bytes gives the client something to resume.
        var partial = Path.Combine(Directory.CreateDirectory(cache).FullName, big.Sha256 + ".partial");
        File.WriteAllBytes(partial, FeedFixture.Large("one")[..1000]);

        Assert.Equal(FeedFixture.Large("one"), File.ReadAllBytes(await client.DownloadVerifiedAsync(big, cache)));
        // The expected request entry is the URL minus its first character plus "@1000", showing
        // the fetch started at offset 1000 instead of zero.
        Assert.Contains(big.Url[1..] + "@1000", feed.Handler.Requests);

        // Removing the finished object forces the next call to download again instead of reusing
        // it.
        File.Delete(Path.Combine(cache, big.Sha256));
        // A prefix of 1000 zero bytes does not match the real content, so the final hash check
        // fails, and the client must throw and delete the partial file.
        File.WriteAllBytes(partial, new byte[1000]);
        await Assert.ThrowsAsync<CryptographicException>(() => client.DownloadVerifiedAsync(big, cache));
        Assert.False(File.Exists(partial));
    }

    /// <summary>
    /// Each path breaks a rule: no "Game/" prefix, parent traversal, a backslash, or a colon.
    /// </summary>
    [Theory]
    [InlineData("big.bin")]
    [InlineData("Game/../outside.bin")]
    [InlineData("Game/data\\small.txt")]
    [InlineData("Game/a:b")]
    public void UnsafeManagedPathsAreRefused(string path)
        => Assert.Throws<InvalidDataException>(() => InstallationSafety.ResolveManaged(feed.InstallRoot, path));

    [Fact]
    public void LinksAndRootsAreRefused()
    {
        var outside = Directory.CreateDirectory(Path.Combine(feed.WorkRoot, "outside")).FullName;
        Directory.CreateDirectory(feed.Installed(""));
        // "data" inside the install now points outside it, so resolving a path through it must be
        // refused.
        Directory.CreateSymbolicLink(feed.Installed("data"), outside);
        Assert.Throws<InvalidDataException>(() => InstallationSafety.ResolveManaged(feed.InstallRoot, "Game/data/small.txt"));

        // A filesystem root, a relative path and a symlink to a real install are each refused.
        Assert.Throws<InvalidDataException>(() => InstallationSafety.ValidateRoot(Path.GetPathRoot(feed.InstallRoot)!));
        Assert.Throws<InvalidDataException>(() => InstallationSafety.ValidateRoot("install"));
        var linkedRoot = Path.Combine(feed.WorkRoot, "linked-install");
        Directory.CreateSymbolicLink(linkedRoot, feed.InstallRoot);
        Assert.Throws<InvalidDataException>(() => InstallationSafety.ValidateRoot(linkedRoot));
    }

    [Fact]
    public async Task AFailedApplyRollsEveryFileAndTheReceiptBack()
    {
        var manifest = feed.Publish("1.0.0", new Dictionary<string, byte[]> { ["a.txt"] = "new a"u8.ToArray(), ["b.txt"] = "new b"u8.ToArray() });
        Directory.CreateDirectory(feed.Installed(""));
        File.WriteAllText(feed.Installed("a.txt"), "old a");
        var receipt = Path.Combine(feed.InstallRoot, "release-manifest.json");
        File.WriteAllText(receipt, "{\"version\":\"0.9.0\"}");
        var a = manifest.Game.Files.Single(file => file.Path == "Game/a.txt");
        var plan = new UpdatePlan(manifest, manifest.Game.Files, [], 0);

        // b.txt has no verified object, so the apply fails after a.txt was replaced.
        await Assert.ThrowsAsync<InvalidDataException>(() => new TransactionalUpdater(feed.InstallRoot, feed.WorkRoot)
            .ApplyAsync(plan, new Dictionary<string, string> { [a.Sha256] = feed.FeedObject(a) }));

        // The failed apply must restore a.txt, leave no b.txt behind and keep the old receipt.
        Assert.Equal("old a", File.ReadAllText(feed.Installed("a.txt")));
        Assert.False(File.Exists(feed.Installed("b.txt")));
        Assert.Equal("{\"version\":\"0.9.0\"}", File.ReadAllText(receipt));
    }
}
