/*
 * Checks that PendingImageCacheNotifications collapses duplicate queued URLs and hands each one
 * out once, and only after the supplied predicate reports it cached.
 */
using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Tests.Browser;

public sealed class PendingImageCacheNotificationsTests
{
    [Fact]
    public void QueuedImagesAreAnnouncedOnceEachWhenTheCacheResolvesThem()
    {
        var pending = new PendingImageCacheNotifications();
        var cached = new HashSet<string>();
        pending.Queue("https://w01a.kancolle-server.com/kcs2/a.png");
        pending.Queue("https://w01a.kancolle-server.com/kcs2/b.png");
        // a.png is queued twice, yet the drains below announce it a single time.
        pending.Queue("https://w01a.kancolle-server.com/kcs2/a.png");

        // Nothing is cached yet, so the drain returns nothing and both URLs must stay queued for
        // later drains.
        Assert.Empty(pending.DrainResolved(cached.Contains));

        cached.Add("https://w01a.kancolle-server.com/kcs2/a.png");
        Assert.Equal(["https://w01a.kancolle-server.com/kcs2/a.png"], pending.DrainResolved(cached.Contains));
        // The previous drain removed a.png, so it is not announced again even though the predicate
        // still accepts it.
        Assert.Empty(pending.DrainResolved(cached.Contains));

        cached.Add("https://w01a.kancolle-server.com/kcs2/b.png");
        Assert.Equal(["https://w01a.kancolle-server.com/kcs2/b.png"], pending.DrainResolved(cached.Contains));
    }
}
