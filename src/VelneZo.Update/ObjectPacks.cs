/*
 * JSON records for grouping small files into downloadable packs, where each member is located by
 * offset and size and identified by its hash. A content key derived from a manifest's files
 * identifies the set of content, and saved indexes are accepted only at schema version 1.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelneZo.Update;

/// <summary>
/// Small regular files may be grouped into immutable verified packs.
/// </summary>
public sealed record ObjectPackIndex(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("content_key")] string ContentKey,
    [property: JsonPropertyName("packs")] IReadOnlyList<ObjectPack> Packs);

/// <summary>
/// One pack is a single download whose members are byte ranges inside it, each identified by
/// SHA-256 and size.
/// </summary>
public sealed record ObjectPack(
    [property: JsonPropertyName("file")] Download File,
    [property: JsonPropertyName("members")] IReadOnlyList<PackedObject> Members);

public sealed record PackedObject(
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("offset")] long Offset);

public static class PackedDownloads
{
    /// <summary>
    /// Hashes are lowercased and deduplicated, keeping the first entry's size, then sorted
    /// ordinally and written as "hash:size\n" lines. That text is hashed as UTF-8 and returned as
    /// lowercase hex. File order and paths do not affect the key, and two files with equal hashes
    /// count once.
    /// </summary>
    public static string ContentKey(UpdateManifest manifest) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Concat(
            manifest.Game.Files.DistinctBy(f => f.Sha256.ToLowerInvariant())
                .OrderBy(f => f.Sha256.ToLowerInvariant(), StringComparer.Ordinal)
                .Select(f => f.Sha256.ToLowerInvariant() + ":" + f.Size.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n"))))).ToLowerInvariant();

    /// <summary>Reads a saved pack index; one of another schema is not understood and offers no packs.</summary>
    public static ObjectPackIndex? Load(string path) =>
        JsonSerializer.Deserialize<ObjectPackIndex>(File.ReadAllBytes(path)) is { SchemaVersion: 1 } index ? index : null;
}
