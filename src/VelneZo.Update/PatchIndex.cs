using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VelneZo.Update
{
    /// <summary>
    /// Top-level schema for a patch index file consumed by the updater.
    /// </summary>
    public sealed record PatchIndex(
        [property: JsonPropertyName("schema_version")] int SchemaVersion,
        [property: JsonPropertyName("content_key")] string ContentKey,
        [property: JsonPropertyName("patches")] IReadOnlyList<ObjectPatch> Patches
    );

    /// <summary>
    /// A single patch transforming a file with the given (size, sha256)
    /// signature into one with the target sha256. The
    /// `file` describes the patch payload as if it were an ordinary download.
    /// </summary>
    public sealed record ObjectPatch(
        [property: JsonPropertyName("from_sha256")] string FromSha256,
        [property: JsonPropertyName("from_size")] long FromSize,
        [property: JsonPropertyName("to_sha256")] string ToSha256,
        [property: JsonPropertyName("file")] Download File
    );
}
