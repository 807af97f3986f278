// Stand-in for the BNL Reborn release pipeline: turns a release folder into a signed update feed folder.
using System.Security.Cryptography;
using System.Text.Json;
using VelneZo.Update;
using ZstdSharp;

namespace VelneZo.Stubs;

public static class FeedPublisher
{
    public const string PublicKeyFile = "update-public-key.pem";
    // Dot-prefixed files are never served by the static file provider.
    private const string PrivateKeyFile = ".signing-key.pem";
    private const long SmallFileLimit = 256L * 1024;

    public static UpdateManifest Publish(string release, string feed, string version, string channel, string platform,
        (string Path, string Version)? launcher = null, IReadOnlyList<string>? installers = null)
    {
        var manifestPath = Path.Combine(feed, "channels", channel, platform, "manifest.json");
        var previous = File.Exists(manifestPath) ? JsonSerializer.Deserialize<UpdateManifest>(File.ReadAllBytes(manifestPath)) : null;
        var files = Directory.EnumerateFiles(release, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).Select(file =>
        {
            var stored = Store(feed, File.ReadAllBytes(file));
            return new ManagedFile("Game/" + Path.GetRelativePath(release, file).Replace('\\', '/'), stored.Url, stored.Sha256, stored.Size);
        }).ToArray();
        var paths = files.Select(file => file.Path).ToHashSet();
        var removals = previous?.Game.Files.Select(file => file.Path).Where(path => !paths.Contains(path)).ToArray() ?? [];
        var manifest = new UpdateManifest(1, "BNL Reborn", channel, platform, $"{version}-{Guid.NewGuid():N}", version,
            DateTimeOffset.UtcNow, "1.0.0", $"https://notes.bnl-reborn.example/{version}", new GamePayload(files, removals),
            launcher is { } payload ? new LauncherPayload(payload.Version, Store(feed, File.ReadAllBytes(payload.Path))) : null!,
            (installers ?? []).Select(path =>
            {
                var stored = Store(feed, File.ReadAllBytes(path));
                return new NamedDownload(Path.GetFileName(path), stored.Url, stored.Sha256, stored.Size);
            }).ToArray());
        var key = PackedDownloads.ContentKey(manifest);
        WriteJson(Path.Combine(feed, "packs", "v1", key + ".json"), new ObjectPackIndex(1, key, Packs(feed, files)));
        var patches = previous is null ? [] : Patches(feed, previous, files);
        if (patches.Length > 0)
            WriteJson(Path.Combine(feed, "packs", "v1", key + ".patches.json"), new PatchIndex(1, key, patches));
        var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions { WriteIndented = true });
        Directory.CreateDirectory(Path.GetDirectoryName(manifestPath)!);
        File.WriteAllBytes(manifestPath, bytes);
        File.WriteAllBytes(manifestPath + ".sig", SigningKey(feed).SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        return manifest;
    }

    /// <summary>Stores bytes at their content-addressed URL, the only kind of URL a managed file may have.</summary>
    private static Download Store(string feed, byte[] bytes)
    {
        var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        var url = $"/objects/sha256/{hash[..2]}/{hash}";
        var path = Path.Combine(feed, url[1..]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!File.Exists(path)) File.WriteAllBytes(path, bytes);
        return new Download(url, hash, bytes.Length);
    }

    private static byte[] Read(string feed, Download download) => File.ReadAllBytes(Path.Combine(feed, download.Url[1..]));

    private static ObjectPack[] Packs(string feed, IEnumerable<ManagedFile> files) =>
        files.Where(file => file.Size > 0 && file.Size <= SmallFileLimit).DistinctBy(file => file.Sha256).Chunk(64).Select(chunk =>
        {
            var offset = 0L;
            var members = chunk.Select(file => new PackedObject(file.Sha256, file.Size, (offset += file.Size) - file.Size)).ToArray();
            return new ObjectPack(Store(feed, chunk.SelectMany(file => Read(feed, file)).ToArray()), members);
        }).ToArray();

    /// <summary>A zstd frame of the new bytes with the old bytes as its dictionary, kept only where the updater would accept it.</summary>
    private static ObjectPatch[] Patches(string feed, UpdateManifest previous, IReadOnlyList<ManagedFile> files)
    {
        var managed = files.Select(file => file.Sha256).ToHashSet();
        var patches = new List<ObjectPatch>();
        foreach (var file in files)
        {
            if (previous.Game.Files.FirstOrDefault(old => old.Path == file.Path) is not { } old || old.Sha256 == file.Sha256
                || old.Size <= 0 || file.Size > UpdateFeedClient.MaximumPatchedFileSize) continue;
            using var compressor = new Compressor(19);
            compressor.LoadDictionary(Read(feed, old));
            var patch = compressor.Wrap(Read(feed, file)).ToArray();
            if (patch.Length >= file.Size || managed.Contains(Convert.ToHexStringLower(SHA256.HashData(patch)))) continue;
            patches.Add(new ObjectPatch(old.Sha256, old.Size, file.Sha256, Store(feed, patch)));
        }
        return patches.ToArray();
    }

    private static RSA SigningKey(string feed)
    {
        var rsa = RSA.Create();
        var path = Path.Combine(feed, PrivateKeyFile);
        if (File.Exists(path))
        {
            rsa.ImportFromPem(File.ReadAllText(path));
            return rsa;
        }
        rsa.KeySize = 3072;
        File.WriteAllText(path, rsa.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(Path.Combine(feed, PublicKeyFile), rsa.ExportSubjectPublicKeyInfoPem());
        return rsa;
    }

    private static void WriteJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(value));
    }
}
