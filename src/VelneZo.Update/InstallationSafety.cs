namespace VelneZo.Update;

/// <summary>Keeps every write inside a real install root; links could redirect it elsewhere.</summary>
public static class InstallationSafety
{
    public static void ValidateRoot(string installRoot)
    {
        if (!Path.IsPathFullyQualified(installRoot))
            throw new InvalidDataException("The install root must be a full path.");
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot));
        // The comparison ignores case, so a drive root written in any case is refused.
        if (string.Equals(full, Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The install root cannot be a file-system root.");
        RejectLinks(full);
    }

    public static string ResolveManaged(string installRoot, string relative)
    {
        UpdateFeedClient.ValidateManagedPath(relative);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot));
        var path = Path.GetFullPath(Path.Combine(root, relative));
        // The separator is appended before the prefix test. Without it, root "/opt/app" would
        // accept "/opt/app2/x".
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException("Managed update path leaves the install root: " + relative);
        var current = root;
        // Every segment from the root down to the target is checked, so a linked directory
        // anywhere below the root is refused, not only a linked final file. Segments that do not
        // exist yet pass.
        foreach (var segment in path[(root.Length + 1)..].Split(Path.DirectorySeparatorChar))
            RejectLinks(current = Path.Combine(current, segment));
        return path;
    }

    /// <summary>
    /// A path that does not exist passes. LinkTarget catches symbolic links, and the ReparsePoint
    /// attribute catches any other reparse point.
    /// </summary>
    public static void RejectLinks(string path)
    {
        var info = new FileInfo(path);
        if (info.LinkTarget is not null ||
            (info.Exists || Directory.Exists(path)) && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("Refusing to follow a link in the installation: " + path);
    }
}

public static class DurableFile
{
    /// <summary>Writes beside the target and flushes to disk before moving over it, so a crash leaves old or new text.</summary>
    public static async Task ReplaceTextAsync(string path, string text, CancellationToken cancellationToken = default)
    {
        var temporary = path + ".reborn-tmp";
        // FileShare.None makes a second concurrent writer of the same temporary file fail instead
        // of interleaving bytes.
        await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
        {
            await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(text), cancellationToken);
            // Flush(true) forces the bytes to disk before the rename. Without it, a crash after
            // the move could leave an empty or partial file under the real name.
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }
}
