/*
 * Installs an update plan into the install root as a recoverable transaction. Each run gets its
 * own folder under workRoot/transactions holding a backup tree, a journal with one JSON entry per
 * line, and marker files. ApplyAsync journals entries before touching files, moves existing files
 * into the backup tree, copies verified objects in through a temporary sibling, then backs up
 * removed files and rewrites the installed manifest. On failure it calls RollBack and
 * RestoreInstalledManifest. RecoverIncomplete and RecoverAllIncomplete replay those same steps
 * from the journal after a crash, skipping folders already marked complete or rolled-back.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace VelneZo.Update;

public sealed class TransactionalUpdater(string installRoot, string workRoot)
{
    /// <summary>
    /// One journal entry holds the managed path and where its prior contents go in the backup tree,
    /// which is null if the file did not exist. Created records that the update creates the file,
    /// so rollback deletes it.
    /// </summary>
    private sealed record AppliedFile(string RelativePath, string? BackupPath, bool Created);

    public async Task ApplyAsync(UpdatePlan plan, IReadOnlyDictionary<string, string> verifiedObjects,
        CancellationToken cancellationToken = default, IProgress<UpdateProgress>? progress = null)
    {
        // The GUID suffix gives every run a fresh folder, so repeated attempts at the same release
        // never share a journal or backups.
        var transaction = Path.Combine(workRoot, "transactions", plan.Manifest.ReleaseId + "-" + Guid.NewGuid().ToString("N"));
        var backupRoot = Path.Combine(transaction, "backup");
        var journalPath = Path.Combine(transaction, "journal.jsonl");
        Directory.CreateDirectory(backupRoot);
        var applied = new List<AppliedFile>();

        try
        {
            var installedManifest = Path.Combine(installRoot, "release-manifest.json");
            InstallationSafety.RejectLinks(installedManifest);
            var installedManifestBackup = Path.Combine(transaction, "installed-manifest.previous");
            // This either keeps a copy of the current manifest or drops a marker saying none
            // existed. RestoreInstalledManifest uses whichever is present to restore the manifest
            // or delete it.
            if (File.Exists(installedManifest)) File.Copy(installedManifest, installedManifestBackup, true);
            else File.WriteAllText(Path.Combine(transaction, "installed-manifest.created"), string.Empty);
            var installedBytes = 0L;
            var totalBytes = plan.Downloads.Sum(file => file.Size);
            var installedFiles = 0;
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var buffer = new byte[1024 * 1024];
            var lastReport = 0L;
            progress?.Report(new UpdateProgress("Installing game files", 0, totalBytes, 0, plan.Downloads.Count, null, 0, 0));
            // Each batch of up to 128 files is journaled and flushed before any of them is
            // touched, so a crash leaves a journal covering every changed file. Entries for files
            // not yet reached do no harm, because RollBack skips a missing backup or an absent
            // created file.
            foreach (var batch in plan.Downloads.Chunk(128))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var entries = batch.Select(file =>
                {
                    var destinationForBackup = ResolveManaged(file.Path);
                    // Existence is judged here, at journal time. BackupExisting later moves the
                    // file to this same backup path.
                    var backup = File.Exists(destinationForBackup)
                        ? Path.Combine(backupRoot, file.Path.Replace('/', Path.DirectorySeparatorChar)) : null;
                    return new AppliedFile(file.Path, backup, backup == null);
                }).ToArray();
                await AppendJournalBatchAsync(journalPath, entries, cancellationToken);
                applied.AddRange(entries);
                foreach (var file in batch)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Objects are looked up by content hash, so files with identical hashes share
                    // one verified source.
                    if (!verifiedObjects.TryGetValue(file.Sha256, out var source) || !File.Exists(source))
                        throw new InvalidDataException($"Verified update object is unavailable for {file.Path}.");
                    var destination = ResolveManaged(file.Path);
                    BackupExisting(destination, file.Path, backupRoot);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // Data is copied to a sibling temp file and then moved over the destination,
                    // so the final path only ever receives a fully written file. The finally block
                    // removes the temp file if copying fails.
                    var incoming = destination + ".reborn-new";
                    InstallationSafety.RejectLinks(incoming);
                    try
                    {
                        await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read,
                            1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
                        await using (var output = new FileStream(incoming, FileMode.Create, FileAccess.Write, FileShare.None,
                            1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
                        {
                            int read;
                            while ((read = await input.ReadAsync(buffer, cancellationToken)) != 0)
                            {
                                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                                installedBytes += read;
                                // Reports are throttled to about one per 100 ms. The rate divides
                                // by at least 0.001 s to avoid dividing by zero right at the
                                // start.
                                if (timer.ElapsedMilliseconds - lastReport >= 100)
                                {
                                    progress?.Report(new UpdateProgress("Installing game files", installedBytes, totalBytes,
                                        installedFiles + 1, plan.Downloads.Count, file.Path,
                                        installedBytes / Math.Max(timer.Elapsed.TotalSeconds, .001), 0));
                                    lastReport = timer.ElapsedMilliseconds;
                                }
                            }
                        }
                        File.Move(incoming, destination, true);
                    }
                    finally { if (File.Exists(incoming)) File.Delete(incoming); }
                    // Besides the throttle, the first and last files always report, so a caller
                    // sees both the start and the final file count.
                    if (++installedFiles == 1 || installedFiles == plan.Downloads.Count || timer.ElapsedMilliseconds - lastReport >= 100)
                    {
                        progress?.Report(new UpdateProgress("Installing game files", installedBytes, totalBytes,
                            installedFiles, plan.Downloads.Count, file.Path,
                            installedBytes / Math.Max(timer.Elapsed.TotalSeconds, .001), 0));
                        lastReport = timer.ElapsedMilliseconds;
                    }
                }
            }
            progress?.Report(new UpdateProgress("Finalizing installation", 0, 0, 0, 0, null, 0, 0));
            // Removed files are journaled one at a time and then moved into the backup tree rather
            // than deleted, so RollBack can put them back. Paths that are already absent are
            // skipped.
            foreach (var relative in plan.Removals)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var destination = ResolveManaged(relative);
                if (File.Exists(destination))
                {
                    var backup = Path.Combine(backupRoot, relative.Replace('/', Path.DirectorySeparatorChar));
                    var entry = new AppliedFile(relative, backup, false);
                    await AppendJournalAsync(journalPath, entry, cancellationToken);
                    applied.Add(entry);
                    BackupExisting(destination, relative, backupRoot);
                }
            }
            // The manifest is replaced only after all file changes, and the complete marker
            // follows it. A crash before that marker is written is therefore rolled back by
            // recovery.
            await DurableFile.ReplaceTextAsync(installedManifest,
                JsonSerializer.Serialize(plan.Manifest, new JsonSerializerOptions { WriteIndented = true })
                + Environment.NewLine, cancellationToken);
            File.WriteAllText(Path.Combine(transaction, "complete"), plan.Manifest.ReleaseId);
        }
        catch
        {
            // Any exception, including cancellation, undoes the journaled changes newest first. It
            // then restores the manifest, marks the folder rolled-back and rethrows.
            RollBack(applied);
            RestoreInstalledManifest(transaction);
            File.WriteAllText(Path.Combine(transaction, "rolled-back"), plan.Manifest.ReleaseId);
            throw;
        }
    }

    /// <summary>
    /// releaseId is the transaction folder name. For folders created by ApplyAsync, that name
    /// includes the GUID suffix.
    /// </summary>
    public void RecoverIncomplete(string releaseId)
    {
        var transaction = Path.Combine(workRoot, "transactions", releaseId);
        if (File.Exists(Path.Combine(transaction, "complete")) || File.Exists(Path.Combine(transaction, "rolled-back"))) return;
        var journal = Path.Combine(transaction, "journal.jsonl");
        List<AppliedFile> applied;
        if (File.Exists(journal))
        {
            var content = File.ReadAllText(journal);
            // Text after the last newline is dropped as a torn append from an interrupted write. A
            // journal without any newline yields no entries.
            var lastBreak = content.LastIndexOf('\n');
            applied = lastBreak < 0 ? new() : content[..lastBreak].Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => JsonSerializer.Deserialize<AppliedFile>(line) ?? throw new InvalidDataException("Invalid journal entry.")).ToList();
        }
        else
        {
            // Falls back to a journal stored as a single JSON array. If neither file exists, there
            // is nothing to undo.
            journal = Path.Combine(transaction, "journal.json");
            if (!File.Exists(journal)) return;
            applied = JsonSerializer.Deserialize<List<AppliedFile>>(File.ReadAllText(journal))
                ?? throw new InvalidDataException("An interrupted update has an invalid rollback journal.");
        }
        RollBack(applied);
        RestoreInstalledManifest(transaction);
        File.WriteAllText(Path.Combine(transaction, "rolled-back"), releaseId);
    }

    public void RecoverAllIncomplete()
    {
        var root = Path.Combine(workRoot, "transactions");
        if (!Directory.Exists(root)) return;
        foreach (var transaction in Directory.EnumerateDirectories(root))
            RecoverIncomplete(Path.GetFileName(transaction));
    }

    private void RestoreInstalledManifest(string transaction)
    {
        var installedManifest = Path.Combine(installRoot, "release-manifest.json");
        var backup = Path.Combine(transaction, "installed-manifest.previous");
        // The previous manifest is moved back into place. If none existed and one has since been
        // written, that file is deleted instead.
        if (File.Exists(backup)) File.Move(backup, installedManifest, true);
        else if (File.Exists(Path.Combine(transaction, "installed-manifest.created")) && File.Exists(installedManifest))
            File.Delete(installedManifest);
    }

    private string ResolveManaged(string relative)
        => InstallationSafety.ResolveManaged(installRoot, relative);

    /// <summary>
    /// Moves the current file into the backup tree rather than copying it, mirroring its relative
    /// path. Returns null when there is nothing to back up.
    /// </summary>
    private string? BackupExisting(string destination, string relative, string backupRoot)
    {
        if (!File.Exists(destination)) return null;
        var backup = Path.Combine(backupRoot, relative.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
        File.Move(destination, backup, true);
        return backup;
    }

    private void RollBack(IEnumerable<AppliedFile> applied)
    {
        // Entries are undone newest first. A file with a surviving backup is restored over
        // whatever is now at its path, and a created file is deleted. Other entries, such as ones
        // journaled but never reached, leave the path alone.
        foreach (var entry in applied.Reverse())
        {
            var destination = ResolveManaged(entry.RelativePath);
            if (entry.BackupPath != null && File.Exists(entry.BackupPath))
            {
                if (File.Exists(destination)) File.Delete(destination);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Move(entry.BackupPath, destination, true);
            }
            else if (entry.Created && File.Exists(destination))
                File.Delete(destination);
        }
    }

    private static async Task AppendJournalAsync(string path, AppliedFile entry, CancellationToken cancellationToken)
        => await AppendJournalBatchAsync(path, [entry], cancellationToken);

    private static async Task AppendJournalBatchAsync(string path, IEnumerable<AppliedFile> entries,
        CancellationToken cancellationToken)
    {
        // Append mode with write-through and Flush(true) pushes each batch to disk before the
        // caller goes on to change files. Each entry is one JSON line ending in a newline, which
        // RecoverIncomplete relies on when it drops a torn last line.
        await using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read,
            4096, FileOptions.WriteThrough | FileOptions.Asynchronous);
        var text = string.Concat(entries.Select(entry => JsonSerializer.Serialize(entry) + "\n"));
        await stream.WriteAsync(Encoding.UTF8.GetBytes(text), cancellationToken);
        stream.Flush(true);
    }
}
