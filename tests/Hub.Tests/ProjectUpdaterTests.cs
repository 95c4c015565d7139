namespace Hub.Tests;

/// <summary>The Flash games' desktop client: content and shell downloads checked against their hashes.</summary>
public class ProjectUpdaterTests
{
    /// <summary>
    /// Counts progress reports, and Interlocked keeps the count right if Report is called from
    /// several threads.
    /// </summary>
    private sealed class Counter<T> : IProgress<T>
    {
        public int Reports;
        public void Report(T value) => Interlocked.Increment(ref Reports);
    }

    [Fact]
    public async Task Flash_client_downloads_once_and_refuses_a_wrong_hash()
    {
        var hub = await StandIn.Get();
        const string key = "Fenix";
        var info = hub.Game(key);
        // A game never downloaded has no update to offer.
        Assert.False(ProjectUpdater.IsUpdateAvailable(key, info));

        var result = await ProjectUpdater.EnsureUpToDateAsync(key, info, "en", new Counter<string>(), new Counter<ProjectDownloadProgress>(), false);
        Assert.True(result.AnythingChanged);
        Assert.Equal(info.ContentSha256, await DownloadIntegrity.Sha256HexAsync(result.SwfPath));
        Assert.True(File.Exists(result.LauncherPath) && File.Exists(result.PlayerPath));
        Assert.False(ProjectUpdater.IsUpdateAvailable(key, info));

        var transfer = new Counter<ProjectDownloadProgress>();
        result = await ProjectUpdater.EnsureUpToDateAsync(key, info, "en", new Counter<string>(), transfer, false);
        // The second run finds everything current and makes no download progress report at all.
        Assert.False(result.AnythingChanged);
        Assert.Equal(0, transfer.Reports);

        // A newer content version whose published hash does not match what the server sends.
        var bad = new LauncherProjectInfo
        {
            ContentVersion = "9.9", ContentUrl = info.ContentUrl, ContentSha256 = new string('0', 64),
            ShellVersion = info.ShellVersion, ShellUrl = info.ShellUrl, ShellSha256 = info.ShellSha256,
        };
        // Version 9.9 differs from the stored one, so an update is offered.
        Assert.True(ProjectUpdater.IsUpdateAvailable(key, bad));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            ProjectUpdater.EnsureUpToDateAsync(key, bad, "en", new Counter<string>(), new Counter<ProjectDownloadProgress>(), false));
        // After the refusal the old content is still in place, the saved version is unchanged, and
        // no .download file is left behind.
        Assert.Equal(info.ContentSha256, await DownloadIntegrity.Sha256HexAsync(result.SwfPath));
        Assert.Equal(info.ContentVersion, HubProjectState.Load(ProjectUpdater.ProjectDir(key)).ContentVersion);
        Assert.Empty(Directory.GetFiles(ProjectUpdater.ProjectDir(key), "*.download"));
    }
}
