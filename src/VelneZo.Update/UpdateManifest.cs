/*
 * Describes the release manifest's JSON shape, mapping snake_case names through System.Text.Json
 * attributes. It covers release identity and metadata, game files with target paths plus paths to
 * remove, the launcher build, and installer downloads. Download carries the url, hash and size,
 * and the file and installer records extend it with a path or a name.
 */
using System.Text.Json.Serialization;

namespace VelneZo.Update;

public sealed record UpdateManifest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("release_id")] string ReleaseId,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("published_utc")] DateTimeOffset PublishedUtc,
    [property: JsonPropertyName("minimum_launcher_version")] string MinimumLauncherVersion,
    [property: JsonPropertyName("notes_url")] string NotesUrl,
    [property: JsonPropertyName("game")] GamePayload Game,
    [property: JsonPropertyName("launcher")] LauncherPayload Launcher,
    [property: JsonPropertyName("installer")] IReadOnlyList<NamedDownload> Installer);

public sealed record GamePayload(
    [property: JsonPropertyName("files")] IReadOnlyList<ManagedFile> Files,
    [property: JsonPropertyName("remove")] IReadOnlyList<string> Remove);

public sealed record LauncherPayload(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("file")] Download File);

/// <summary>
/// Left unsealed because ManagedFile and NamedDownload derive from it.
/// </summary>
public record Download(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size);

/// <summary>
/// Url, Sha256 and Size are passed to Download and keep its JSON names; only path is added here.
/// </summary>
public sealed record ManagedFile(
    [property: JsonPropertyName("path")] string Path,
    string Url,
    string Sha256,
    long Size) : Download(Url, Sha256, Size);

/// <summary>
/// Like ManagedFile, this adds only a name to the inherited url, sha256 and size.
/// </summary>
public sealed record NamedDownload(
    [property: JsonPropertyName("name")] string Name,
    string Url,
    string Sha256,
    long Size) : Download(Url, Sha256, Size);
