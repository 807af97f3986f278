namespace VelneZo.Update;

public sealed record PreparedInstaller(string Directory, IReadOnlyList<string> Files);

/// <summary>Stages the installer files of a verified manifest under the names that its validation accepted.</summary>
public sealed class InstallerBootstrapCoordinator(UpdateFeedClient feed, string workRoot)
{
    public async Task<PreparedInstaller> PrepareAsync(UpdateManifest manifest, IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Staging is per release id. An installer already staged with a matching hash is reused
        // rather than downloaded again.
        var directory = Path.Combine(workRoot, "installer", manifest.ReleaseId);
        var files = new List<string>();
        foreach (var installer in manifest.Installer)
        {
            var staged = Path.Combine(directory, installer.Name);
            InstallationSafety.RejectLinks(staged);
            var relay = new InlineProgress<UpdateProgress>(item => progress?.Report(item with
            {
                Stage = "Downloading installer",
                CurrentFileNumber = files.Count + 1,
                TotalFiles = manifest.Installer.Count,
                CurrentFile = installer.Name
            }));
            if (!File.Exists(staged) || !await UpdateFeedClient.MatchesAsync(staged, installer, cancellationToken))
                File.Move(await feed.DownloadVerifiedAsync(installer, directory, relay, cancellationToken), staged, true);
            files.Add(staged);
        }
        progress?.Report(new("Installer ready", 0, 0, files.Count, files.Count));
        return new(directory, files);
    }
}
