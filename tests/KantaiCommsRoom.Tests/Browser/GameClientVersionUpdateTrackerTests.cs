/*
 * Checks GameClientVersionUpdateTracker. It takes the version from a main.js URL and decides,
 * against the expected ?version= query, whether to raise an update notice. A newer four-part
 * version is announced once: observing the same URL again returns false, and a second notice for
 * that version is refused. Equal, three-part, repeated-parameter and differently cased script URLs
 * give no notice.
 */
using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Tests.Browser;

public sealed class GameClientVersionUpdateTrackerTests
{
    private const string ExpectedQuery = "?version=6.2.1.0";

    [Fact]
    public void NewerMainScriptVersionIsAnnouncedOnce()
    {
        var tracker = new GameClientVersionUpdateTracker();

        Assert.True(tracker.TryObserveMainScriptUrl("https://w01a.kancolle-server.com/kcs2/js/main.js?version=6.2.3.1", out var version));
        Assert.True(tracker.TryCreateUpdateNotice(version, ExpectedQuery, out var notice));
        Assert.Contains("6.2.3.1", notice);

        Assert.False(tracker.TryObserveMainScriptUrl("https://w01a.kancolle-server.com/kcs2/js/main.js?version=6.2.3.1", out _));
        Assert.False(tracker.TryCreateUpdateNotice(version, ExpectedQuery, out _));
    }

    [Theory]
    [InlineData("https://w01a.kancolle-server.com/kcs2/js/main.js?version=6.2.1.0")]
    [InlineData("https://w01a.kancolle-server.com/kcs2/js/main.js?version=6.2.3")]
    [InlineData("https://w01a.kancolle-server.com/kcs2/js/main.js?version=6.2.3.1&version=6.2.3.2")]
    [InlineData("https://w01a.kancolle-server.com/kcs2/js/Main.js?version=6.2.3.1")]
    public void SameOlderMalformedOrOtherScriptVersionsGiveNoNotice(string url)
    {
        var tracker = new GameClientVersionUpdateTracker();

        // The result of the observe call is ignored; whatever version it yields must still fail
        // TryCreateUpdateNotice.
        tracker.TryObserveMainScriptUrl(url, out var version);

        Assert.False(tracker.TryCreateUpdateNotice(version, ExpectedQuery, out _));
    }
}
