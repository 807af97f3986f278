/*
 * Checks a release feed and brings a game installation in line with a verified manifest, holding
 * an exclusive lock file in the work folder for the whole run. Each run first recovers interrupted
 * transactions. It then builds a plan from the installed receipt, adds any files that are missing
 * or damaged, and downloads each distinct object by hash, two at a time, into the object cache.
 * The transactional updater applies the plan using those objects. The release id is then written
 * to a state file, and the cache and finished transactions are pruned.
 */
namespace VelneZo.Update;

public sealed class UpdateCoordinator(UpdateFeedClient feed, string installRoot, string workRoot)
{
    private readonly UpdateFeedClient _feed = feed;
    private readonly string _installRoot = installRoot;
    private readonly string _workRoot = workRoot;

    /// <summary>
    /// Fetches and verifies the manifest for the channel and platform, then takes the normal apply
    /// path without repair.
    /// </summary>
    public async Task<UpdatePlan> CheckAndApplyGameAsync(
        string channel,
        string platform,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report(new UpdateProgress("Checking for updates", 0, 0, 0, 0, null, 0, 0));
        var manifest = await _feed.FetchVerifiedAsync(channel, platform, cancellationToken);
        return await ApplyGameAsync(manifest, progress, cancellationToken);
    }

    public Task<UpdatePlan> ApplyGameAsync(
        UpdateManifest manifest,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool allowRepair = false)
    {
        // Move the entire multi-gigabyte operation off the caller's thread.
        return Task.Run(() => ApplyGameCoreAsync(manifest, progress, cancellationToken, allowRepair), cancellationToken);
    }

    private async Task<UpdatePlan> ApplyGameCoreAsync(
        UpdateManifest manifest,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool repair = false)
    {
        Directory.CreateDirectory(_workRoot);
        // Opening with FileShare.None makes a second apply against the same work root fail when it
        // opens this file. The handle stays open until the method returns.
        using var operation = new FileStream(Path.Combine(_workRoot, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        InstallationCache.Bind(_installRoot, _workRoot);
        var updater = new TransactionalUpdater(_installRoot, _workRoot);
        // Recovery runs before planning, so the receipt and files read below reflect the state
        // after any interrupted transaction has been recovered.
        updater.RecoverAllIncomplete();
        InstallationCache.PruneFinishedTransactions(_installRoot, _workRoot);

        // With no receipt on disk, the early return further down is skipped even when the plan has
        // nothing to download or remove.
        var receiptNeedsRepair = !File.Exists(Path.Combine(_installRoot, "release-manifest.json"));
        UpdatePlan plan;
        try
        {
            plan = UpdatePlanner.Create(manifest, Path.Combine(_installRoot, "release-manifest.json"));
        }
        catch (Exception exception) when (repair &&
            (exception is System.Text.Json.JsonException ||
             (exception is InvalidDataException &&
              !exception.Message.StartsWith("Refusing update rollback", StringComparison.Ordinal))))
        {
            // In repair mode, an unreadable receipt falls back to downloading every manifest file
            // and removing every listed path. This covers a JSON error, or invalid data that is
            // not a rollback refusal. A rollback refusal still propagates.
            plan = new UpdatePlan(manifest, manifest.Game.Files, manifest.Game.Remove, 0);
            receiptNeedsRepair = true;
        }

        if (repair)
        {
            var damaged = new List<ManagedFile>();
            long checkedBytes = 0;
            // This total only feeds the "Checking installation" progress; it is not the download
            // size.
            var total = manifest.Game.Files.Sum(static file => file.Size);
            foreach (var file in manifest.Game.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var path = InstallationSafety.ResolveManaged(_installRoot, file.Path);
                var valid = File.Exists(path);
                if (valid)
                    valid = await UpdateFeedClient.MatchesAsync(path, file, cancellationToken);
                if (!valid)
                    damaged.Add(file);
                checkedBytes += file.Size;
                progress?.Report(new UpdateProgress("Checking installation", checkedBytes, total, 0, 0, file.Path, 0, 0));
            }
            // Repair replaces the planner's downloads with exactly the damaged files; removals
            // from the plan are kept.
            plan = plan with { Downloads = damaged };
        }
        else
        {
            // A small interrupted release can leave the receipt close enough
            // for normal planning (or identical to current) while one object
            // is missing.
            var wanted = plan.Downloads.Select(file => file.Path)
                                      .ToHashSet(StringComparer.Ordinal);
            // This lazy query runs at the ToArray below. It checks only existence and size, not
            // the hash, and skips paths already planned. For example, a 4096-byte entry whose file
            // on disk is 4000 bytes gets added.
            var missing = manifest.Game.Files.Where(file =>
            {
                var path = InstallationSafety.ResolveManaged(_installRoot, file.Path);
                return !wanted.Contains(file.Path) &&
                       (!File.Exists(path) || new FileInfo(path).Length != file.Size);
            });
            plan = plan with { Downloads = plan.Downloads.Concat(missing).ToArray() };
        }
        // Paths with the same content share one object, so each hash is fetched once,
        // case-insensitively. DownloadBytes counts it once; for two 10 MB entries with one hash it
        // is 10 MB.
        var unique = plan.Downloads
                         .DistinctBy(static file => file.Sha256, StringComparer.OrdinalIgnoreCase)
                         .ToArray();
        plan = plan with { DownloadBytes = unique.Sum(static file => file.Size) };
        var statePath = Path.Combine(_workRoot, "current-release");
        // Returns early only when nothing is to be downloaded or removed, the receipt exists, and
        // the state file already names this release. The cache is still pruned.
        if (!receiptNeedsRepair &&
            plan.Downloads.Count == 0 &&
            plan.Removals.Count == 0 &&
            File.Exists(statePath) &&
            File.ReadAllText(statePath).Equals(manifest.ReleaseId, StringComparison.Ordinal))
        {
            InstallationCache.PruneObjects(_installRoot, _workRoot, Array.Empty<string>());
            InstallationCache.PruneFinishedTransactions(_installRoot, _workRoot);
            return plan;
        }
        var cache = Path.Combine(_workRoot, "objects");
        // Small objects and patches are fetched before the parallel downloads below, using the
        // same cache folder.
        await _feed.PrefetchSmallObjectsAsync(manifest, unique, cache, progress, cancellationToken);
        await _feed.PrefetchPatchesAsync(manifest, unique, _installRoot, cache, progress, cancellationToken);
        InstallationCache.PruneObjects(_installRoot, _workRoot, unique.Select(static file => file.Sha256));
        var objects = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var gate = new object();
        var timer = System.Diagnostics.Stopwatch.StartNew();
        // Each worker writes only its own slot. Sums are taken under the gate to form the totals.
        var completedBytes = new long[unique.Length];
        var transferredBytes = new long[unique.Length];
        int completedFiles = 0;
        // The linked source lets a failing worker cancel its sibling without cancelling the
        // caller's token.
        using var transferCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        await Parallel.ForEachAsync(
            Enumerable.Range(0, unique.Length),
            new ParallelOptions
            {
                MaxDegreeOfParallelism = 2,
                CancellationToken = transferCancellation.Token
            },
            async (index, token) =>
            {
                var file = unique[index];
                try
                {
                    var tracked = new InlineProgress<UpdateProgress>(item =>
                    {
                        lock (gate)
                        {
                            completedBytes[index] = item.CompletedBytes;
                            transferredBytes[index] = item.TransferredBytes;
                            // Speed is cumulative transferred bytes over elapsed seconds, floored
                            // at 1 ms; 50,000,000 bytes after 10 s reports 5,000,000 per second.
                            // The file number shown is completedFiles + 1, capped at the object
                            // count.
                            var cumulative = transferredBytes.Sum();
                            progress?.Report(new UpdateProgress(
                                item.Stage == "Connection interrupted; resuming" ? item.Stage :
                                item.Stage == "Verifying download" ? "Verifying downloads" : "Downloading update",
                                completedBytes.Sum(), plan.DownloadBytes,
                                Math.Min(completedFiles + 1, unique.Length), unique.Length, file.Path,
                                cumulative / Math.Max(timer.Elapsed.TotalSeconds, .001), cumulative));
                        }
                    });
                    var objectPath = await _feed.DownloadVerifiedAsync(file, cache, tracked, token);
                    lock (gate)
                    {
                        objects[file.Sha256] = objectPath;
                        // Setting the slot to the full size makes the completed total exact even
                        // if the last inline report fell short.
                        completedBytes[index] = file.Size;
                        completedFiles++;
                        progress?.Report(new UpdateProgress("Downloading update", completedBytes.Sum(), plan.DownloadBytes,
                            completedFiles, unique.Length, file.Path,
                            transferredBytes.Sum() / Math.Max(timer.Elapsed.TotalSeconds, .001),
                            transferredBytes.Sum()));
                    }
                }
                catch
                {
                    // Stops the other download, then rethrows so Parallel.ForEachAsync surfaces
                    // the failure.
                    transferCancellation.Cancel();
                    throw;
                }
            });
        // The plan is applied only after every download has finished; objects maps each hash to
        // its cached path.
        await updater.ApplyAsync(plan, objects, cancellationToken, progress);
        // The release id is written only after the apply succeeds, so an interrupted apply cannot
        // match the early-return check on the next run.
        await DurableFile.ReplaceTextAsync(statePath, manifest.ReleaseId, cancellationToken);
        InstallationCache.PruneObjects(_installRoot, _workRoot, Array.Empty<string>());
        InstallationCache.PruneFinishedTransactions(_installRoot, _workRoot);
        progress?.Report(new UpdateProgress("Update complete", plan.DownloadBytes, plan.DownloadBytes,
            unique.Length, unique.Length, null, 0, 0));
        return plan;
    }
}
