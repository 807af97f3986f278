using System.Text.Json;

namespace VelneZo.Update;

/// <summary>Housekeeping of the work root: what it knows belongs to one install root.</summary>
public static class InstallationCache
{
    /// <summary>
    /// Both call sites bind before RecoverAllIncomplete, so transactions journaled for another root
    /// are removed before recovery could replay them here.
    /// </summary>
    public static void Bind(string installRoot, string workRoot)
    {
        var bindingPath = Path.Combine(workRoot, "install-root");
        var root = Path.GetFullPath(installRoot);
        // The stored root is compared as exact text. The same folder written in a different case
        // counts as another root and clears the release state.
        if (File.Exists(bindingPath) && File.ReadAllText(bindingPath) != root)
        {
            // Another installation's transactions would roll its backups into this one; objects are content-addressed.
            File.Delete(Path.Combine(workRoot, "current-release"));
            File.Delete(Path.Combine(workRoot, InstalledSignature.FileName));
            if (Directory.Exists(Path.Combine(workRoot, "transactions")))
                Directory.Delete(Path.Combine(workRoot, "transactions"), true);
        }
        File.WriteAllText(bindingPath, root);
    }

    /// <summary>
    /// Only transactions marked "complete" or "rolled-back" are deleted. Unmarked ones are left for
    /// RecoverAllIncomplete.
    /// </summary>
    public static void PruneFinishedTransactions(string installRoot, string workRoot)
    {
        var root = Path.Combine(workRoot, "transactions");
        if (!Directory.Exists(root)) return;
        foreach (var transaction in Directory.EnumerateDirectories(root))
            if (File.Exists(Path.Combine(transaction, "complete")) || File.Exists(Path.Combine(transaction, "rolled-back")))
                Directory.Delete(transaction, true);
    }

    public static void PruneStaging(string workRoot)
    {
        // A staged file that is in use or locked is skipped rather than failing the update, and a
        // later run removes it.
        foreach (var folder in new[] { "launcher", "helper" }.Select(name => Path.Combine(workRoot, name)).Where(Directory.Exists))
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                try { File.Delete(file); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
    }

    /// <summary>
    /// Every cache file whose name before its first '.' is not in keep is deleted. This includes
    /// ".partial" files and "packs.json", and an empty keep empties the cache. Names are compared
    /// without regard to case, because hashes may arrive in either case.
    /// </summary>
    public static void PruneObjects(string installRoot, string workRoot, IEnumerable<string> keep)
    {
        var objects = Path.Combine(workRoot, "objects");
        if (!Directory.Exists(objects)) return;
        var kept = keep.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(objects))
            if (!kept.Contains(Path.GetFileName(file).Split('.')[0]))
                File.Delete(file);
    }
}

/// <summary>Remembers the verified signature of the installed release, so an unchanged feed needs no manifest download.</summary>
public static class InstalledSignature
{
    internal const string FileName = "installed-signature.json";

    private sealed record SignatureRecord(string ReleaseId, byte[] Signature);

    /// <summary>
    /// System.Text.Json stores the signature bytes as base64.
    /// </summary>
    public static void Record(string workRoot, string releaseId, byte[] signature)
        => File.WriteAllText(Path.Combine(workRoot, FileName), JsonSerializer.Serialize(new SignatureRecord(releaseId, signature)));

    /// <summary>
    /// This is a match only when the stored signature equals the fetched one and the installed
    /// receipt still names the recorded release. A missing or malformed file, or a missing or
    /// non-string "release_id", is treated as no match, so the full manifest is fetched.
    /// </summary>
    public static bool Matches(string installRoot, string workRoot, byte[] signature)
    {
        try
        {
            var record = JsonSerializer.Deserialize<SignatureRecord>(File.ReadAllText(Path.Combine(workRoot, FileName)));
            if (record is null || !record.Signature.AsSpan().SequenceEqual(signature)) return false;
            using var installed = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(installRoot, "release-manifest.json")));
            return installed.RootElement.GetProperty("release_id").GetString() == record.ReleaseId;
        }
        catch (Exception exception) when (exception is IOException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return false;
        }
    }
}
