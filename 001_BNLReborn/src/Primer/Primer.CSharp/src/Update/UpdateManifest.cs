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
