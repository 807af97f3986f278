/*
 * Builds an update plan by comparing a release manifest against the installed manifest file.
 * Create first rejects downgrades unless the BNL_REBORN_ALLOW_UPDATE_ROLLBACK environment variable
 * is "1". It then selects every release file whose path is missing from the installed hashes or
 * whose SHA-256 differs, ignoring hex case. Removals pass through from the manifest unchanged, and
 * the download size is summed with overflow checking. A missing installed manifest means no
 * version check and a full download.
 */
using System.IO;
using System.Text.Json;

namespace VelneZo.Update;

public static class UpdatePlanner
{
    public static UpdatePlan Create(UpdateManifest manifest, string installedManifestPath)
    {
        var installedVersion = ReadInstalledVersion(installedManifestPath);
        if (installedVersion != null && CompareVersions(manifest.Version, installedVersion) < 0
            && Environment.GetEnvironmentVariable("BNL_REBORN_ALLOW_UPDATE_ROLLBACK") != "1")
            throw new InvalidDataException($"Refusing update rollback from {installedVersion} to {manifest.Version}.");
        var installed = ReadInstalledHashes(installedManifestPath);
        // For example, installed {a: AB, b: CD} against release {a: ab, b: EF, c: 12} yields
        // downloads b and c. File a matches because the hash comparison ignores case.
        var downloads = manifest.Game.Files.Where(file => !installed.TryGetValue(file.Path, out var hash)
            || !hash.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)).ToArray();
        // checked makes a size total above long.MaxValue throw OverflowException instead of
        // wrapping around.
        return new UpdatePlan(manifest, downloads, manifest.Game.Remove, downloads.Aggregate(0L, (sum, file) => checked(sum + file.Size)));
    }

    private static string? ReadInstalledVersion(string path)
    {
        if (!File.Exists(path))
            return null;
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        // A manifest without a version property skips the downgrade check.
        return document.RootElement.TryGetProperty("version", out var version) ? version.GetString() : null;
    }

    /// <summary>
    /// Compares the three numeric parts, then the pre-release tags. A release with no tag ranks
    /// above any tagged one, so 1.2.0 &gt; 1.2.0-rc.1. Tag identifiers compare as numbers when both
    /// are numeric (beta.2 &lt; beta.10), and a numeric identifier ranks below text. Other
    /// identifiers compare ordinally, and a shorter tag that matches so far ranks lower (alpha &lt;
    /// alpha.1).
    /// </summary>
    internal static int CompareVersions(string left, string right)
    {
        var (leftNumbers, leftPrerelease) = ParseSemanticVersion(left);
        var (rightNumbers, rightPrerelease) = ParseSemanticVersion(right);
        for (var index = 0; index < 3; index++)
        {
            var result = leftNumbers[index].CompareTo(rightNumbers[index]);
            if (result != 0) return result;
        }
        if (leftPrerelease == null) return rightPrerelease == null ? 0 : 1;
        if (rightPrerelease == null) return -1;

        var leftParts = leftPrerelease.Split('.');
        var rightParts = rightPrerelease.Split('.');
        for (var index = 0; index < Math.Max(leftParts.Length, rightParts.Length); index++)
        {
            if (index == leftParts.Length) return -1;
            if (index == rightParts.Length) return 1;
            var leftNumeric = int.TryParse(leftParts[index], out var leftNumber);
            var rightNumeric = int.TryParse(rightParts[index], out var rightNumber);
            var result = leftNumeric && rightNumeric ? leftNumber.CompareTo(rightNumber)
                : leftNumeric != rightNumeric ? leftNumeric ? -1 : 1
                : StringComparer.Ordinal.Compare(leftParts[index], rightParts[index]);
            if (result != 0) return result;
        }
        return 0;
    }

    internal static (int[] Numbers, string? Prerelease) ParseSemanticVersion(string value)
    {
        // Splits at the first hyphen only, so 1.2.3-rc-1 gives the tag rc-1. The core must be
        // exactly three non-negative integers, so 1.2 or 1.x.3 throws.
        var parts = value.Split('-', 2);
        var numbers = parts[0].Split('.').Select(part => int.TryParse(part, out var number) ? number : -1).ToArray();
        if (numbers.Length != 3 || numbers.Any(number => number < 0))
            throw new InvalidDataException($"Invalid release version: {value}");
        return (numbers, parts.Length == 2 ? parts[1] : null);
    }

    private static Dictionary<string, string> ReadInstalledHashes(string path)
    {
        // Path keys ignore case on Windows only, so there a path differing only in case counts as
        // the same file.
        var result = new Dictionary<string, string>(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        if (!File.Exists(path)) return result;
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        JsonElement files;
        // File lists are accepted either at the root or under game. Any other shape yields an
        // empty map, which makes every release file a download.
        if (!document.RootElement.TryGetProperty("files", out files)
            && !(document.RootElement.TryGetProperty("game", out var game) && game.TryGetProperty("files", out files)))
            return result;
        if (files.ValueKind != JsonValueKind.Array) return result;
        // Entries lacking a string path or hash are skipped. For a repeated path, the later hash
        // wins.
        foreach (var file in files.EnumerateArray())
            if (file.TryGetProperty("path", out var pathElement) && file.TryGetProperty("sha256", out var hashElement)
                && pathElement.GetString() is { } relative && hashElement.GetString() is { } hash)
                result[relative] = hash;
        return result;
    }
}

/// <summary>
/// DownloadBytes is the checked total that Create computes over Downloads.
/// </summary>
public sealed record UpdatePlan(
    UpdateManifest Manifest,
    IReadOnlyList<ManagedFile> Downloads,
    IReadOnlyList<string> Removals,
    long DownloadBytes);
