/*
 * Replaces the running launcher executable with a verified download by handing off to a helper
 * process. Start copies the verified file into a uniquely named helper under the work root and
 * rehashes the copy. It then launches the helper with a private switch, this process's id, the
 * source and target paths and the lowercase hash. In the helper, TryHandleAsync sees the switch
 * and waits for the old launcher to exit. It rehashes the source, moves the old executable to a
 * ".previous" backup, moves the source into place, marks it executable and starts it. Without the
 * switch as first argument it returns null, so a normal launch falls through.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace VelneZo.Update;

/// <summary>Small cross-platform handoff for updates to the launcher executable.</summary>
public static class LauncherSelfUpdater
{
    private const string ApplySwitch = "--reborn-apply-launcher-update";

    /// <summary>Performs a staged launcher replacement if its private handoff switch is present.</summary>
    public static async Task<int?> TryHandleAsync(string[] args, CancellationToken cancellationToken = default)
    {
        // The switch only counts as the very first argument, compared ordinally; any other
        // position is ignored.
        if (args.Length == 0 || !string.Equals(args[0], ApplySwitch, StringComparison.Ordinal))
            return null;
        var values = Parse(args.Skip(1).ToArray());
        // The target is the spawning launcher's own executable, so the swap waits until that
        // process is gone and the file is no longer in use.
        await WaitForExitAsync(int.Parse(values["pid"]), cancellationToken);
        var source = Path.GetFullPath(values["source"]);
        var target = Path.GetFullPath(values["target"]);
        var expected = values["sha256"];
        // The staged file is hashed again immediately before the move; a mismatch throws before
        // any file has been touched.
        await VerifyAsync(source, expected, cancellationToken);
        // For a target of /opt/app/VelneZoLauncher the backup is
        // /opt/app/VelneZoLauncher.previous.
        var backup = target + ".previous";
        try
        {
            // File.Move without overwrite throws when the destination exists, so a leftover backup
            // from an earlier run is removed first.
            if (File.Exists(backup)) File.Delete(backup);
            if (File.Exists(target)) File.Move(target, backup);
            File.Move(source, target, true);
            EnsureExecutable(target);
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target)! });
            return 0;
        }
        catch
        {
            // A backup exists only once the old target was moved aside. If even Process.Start
            // fails, the new file is deleted, the previous executable is restored and the error is
            // rethrown. A failure before the backup move leaves the target untouched.
            if (File.Exists(backup))
            {
                if (File.Exists(target)) File.Delete(target);
                File.Move(backup, target, true);
            }
            throw;
        }
    }

    /// <summary>Starts a copied verified helper and returns after the process is launched.</summary>
    public static void Start(string verifiedSource, string expectedSha256, string workRoot)
    {
        var current = Environment.ProcessPath ?? throw new InvalidOperationException("Launcher executable path is unavailable.");
        // The helper is a copy of the new launcher itself, so the new build performs its own
        // installation while the original file stays in place as the source.
        var helper = CreateHelper(verifiedSource, expectedSha256, workRoot);
        var info = new ProcessStartInfo(helper)
        {
            UseShellExecute = false,
            WorkingDirectory = workRoot
        };
        // The switch goes first because TryHandleAsync checks only args[0]. The rest are "--key
        // value" pairs read by Parse. ArgumentList passes each entry as one argument, so paths
        // with spaces survive.
        Add(info, ApplySwitch);
        Add(info, "--pid");
        Add(info, Environment.ProcessId.ToString());
        Add(info, "--source");
        Add(info, Path.GetFullPath(verifiedSource));
        Add(info, "--target");
        Add(info, Path.GetFullPath(current));
        Add(info, "--sha256");
        Add(info, expectedSha256.ToLowerInvariant());
        // This returns as soon as the helper starts. The helper then blocks until this process
        // exits, so the swap happens only after this launcher ends.
        if (Process.Start(info) is null)
            throw new InvalidOperationException("Could not start the launcher update helper.");
    }

    /// <summary>
    /// The GUID in the name keeps repeated attempts from colliding. The copy is hashed after
    /// staging; a mismatch deletes it and throws, so only a copy matching the expected hash is made
    /// executable and returned.
    /// </summary>
    internal static string CreateHelper(string verifiedSource, string expectedSha256, string workRoot)
    {
        Directory.CreateDirectory(workRoot);
        var name = $"VelneZoUpdateHelper-{Guid.NewGuid():N}{(OperatingSystem.IsWindows() ? ".exe" : string.Empty)}";
        var path = Path.Combine(workRoot, name);
        File.Copy(verifiedSource, path, true);
        using var stream = File.OpenRead(path);
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new CryptographicException("Launcher update helper changed while it was staged.");
        }
        EnsureExecutable(path);
        return path;
    }

    /// <summary>
    /// Arguments must be "--key value" pairs. An odd count or a key without "--" throws, a repeated
    /// key keeps its last value, and unknown keys are kept. For example, "--pid 42 --source a"
    /// still throws because target and sha256 are missing.
    /// </summary>
    private static Dictionary<string, string> Parse(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < args.Length; i += 2)
        {
            if (i + 1 >= args.Length || !args[i].StartsWith("--", StringComparison.Ordinal))
                throw new InvalidDataException("Launcher update arguments are invalid.");
            values[args[i][2..]] = args[i + 1];
        }
        foreach (var key in new[] { "pid", "source", "target", "sha256" })
            if (!values.ContainsKey(key)) throw new InvalidDataException("Launcher update arguments are incomplete.");
        return values;
    }
    /// <summary>
    /// GetProcessById throws ArgumentException when no such process is running, meaning the
    /// launcher has already exited, so there is nothing to wait for. Cancellation still propagates.
    /// </summary>
    private static async Task WaitForExitAsync(int pid, CancellationToken cancellationToken)
    {
        try { using var process = Process.GetProcessById(pid); await process.WaitForExitAsync(cancellationToken); }
        catch (ArgumentException) { }
    }
    private static async Task VerifyAsync(string path, string expected, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        if (!Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Launcher update changed after verification.");
    }
    /// <summary>
    /// Outside Windows, this adds execute permission for user, group and others while keeping the
    /// existing mode bits. A file moved or copied into place may lack them.
    /// </summary>
    private static void EnsureExecutable(string path)
    {
        if (OperatingSystem.IsWindows()) return;
        File.SetUnixFileMode(path,
            File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    }
    private static void Add(ProcessStartInfo info, string value) => info.ArgumentList.Add(value);
}
