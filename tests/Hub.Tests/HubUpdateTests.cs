namespace Hub.Tests;

/// <summary>
/// The hub's own update. A good download ends in starting a helper copy of the running exe, and the
/// installed copy's folder update needs the window classes, so neither runs here; the portable
/// download's refusal of a bad file does.
/// </summary>
public class HubUpdateTests
{
    [Fact]
    public async Task Portable_hub_refuses_an_update_whose_hash_does_not_match_and_remembers_it()
    {
        var hub = await StandIn.Get();
        var update = hub.Info.HubUpdate;
        var tampered = new HubUpdateInfo { Version = update.Version, Url = update.Url, Sha256 = new string('0', 64) };
        try
        {
            Assert.True(SelfUpdater.IsUpdateAvailable(tampered));
            Assert.False(await SelfUpdater.CheckAndApplyAsync(tampered, null, 1, 1));
            Assert.Equal((HubUpdateFailure.HashMismatch, update.Version), (SelfUpdater.LastFailure, HubLocalSettings.RejectedUpdateVersion));
            // A refused version is not fetched again unless asked for.
            Assert.False(await SelfUpdater.CheckAndApplyAsync(tampered, null, 1, 1));
            Assert.Equal(HubUpdateFailure.Rejected, SelfUpdater.LastFailure);
        }
        finally
        {
            HubLocalSettings.ClearRejectedUpdate();
        }
    }
}
