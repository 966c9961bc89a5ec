/*
 * Tests the background update controller against a folder-backed preference store, a fake update
 * delegate and a movable clock. Each test moves _now to probe scheduling, counts calls to the
 * delegate in _calls, and checks both the result of RunOnceAsync and what the store recorded.
 */
using CalnoDex.BrowserCore;

namespace CalnoDex.Tests;

public sealed class BackgroundUpdateTests
{
    const string Revision = "1234568";
    DateTimeOffset _now = new(2025, 3, 1, 8, 0, 0, TimeSpan.Zero);
    int _calls;

    /// <summary>
    /// The update delegate counts its calls and either returns Revision or faults with an
    /// IOException whose message appears in the failed result. The clock reads _now, so a test
    /// moves time by assigning to it.
    /// </summary>
    BackgroundUpdateController Controller(BackgroundUpdatePreferencesStore store, bool fail = false)
    {
        Task<string> Update(CancellationToken ct)
        {
            _calls++;
            return fail ? Task.FromException<string>(new IOException("sin red")) : Task.FromResult(Revision);
        }
        return new(store, Update, () => _now);
    }

    [Fact]
    public async Task RunsWhenDueAndRecordsTheRevision()
    {
        using var folder = new TestFolder();
        var store = new BackgroundUpdatePreferencesStore(folder.Path);
        var controller = Controller(store);
        // A fresh store reads as enabled, so the first run is due at once.
        Assert.True(store.Read().Enabled);

        Assert.Equal(new BackgroundUpdateResult(BackgroundUpdateStatus.Succeeded, Revision), await controller.RunOnceAsync());
        Assert.Equal((Revision, _now), (store.Read().LastRevision, store.Read().LastSuccessUtc));

        // One minute short of SuccessInterval after a success the run is NotDue and the delegate
        // is not called. Exactly at the interval it runs again, so _calls ends at 2.
        _now += BackgroundUpdateController.SuccessInterval - TimeSpan.FromMinutes(1);
        Assert.Equal(BackgroundUpdateStatus.NotDue, (await controller.RunOnceAsync()).Status);
        _now += TimeSpan.FromMinutes(1);
        Assert.Equal(BackgroundUpdateStatus.Succeeded, (await controller.RunOnceAsync()).Status);
        Assert.Equal(2, _calls);
    }

    [Fact]
    public async Task FailureIsRetriedAfterRetryInterval()
    {
        using var folder = new TestFolder();
        var store = new BackgroundUpdatePreferencesStore(folder.Path);
        var controller = Controller(store, fail: true);

        Assert.Equal(new BackgroundUpdateResult(BackgroundUpdateStatus.Failed, null, "sin red"), await controller.RunOnceAsync());
        Assert.Equal(_now, store.Read().LastFailureUtc);
        // After a failure, the next attempt waits for RetryInterval instead; one minute earlier
        // the result is NotDue without a call.
        _now += BackgroundUpdateController.RetryInterval - TimeSpan.FromMinutes(1);
        Assert.Equal(BackgroundUpdateStatus.NotDue, (await controller.RunOnceAsync()).Status);
        _now += TimeSpan.FromMinutes(1);
        Assert.Equal(BackgroundUpdateStatus.Failed, (await controller.RunOnceAsync()).Status);
        Assert.Equal(2, _calls);
    }

    [Theory]
    [InlineData(false, BackgroundUpdateStatus.Disabled)]
    [InlineData(true, BackgroundUpdateStatus.Failed)]
    public async Task DoesNotUpdateWhenPausedOrPreferencesCorrupted(bool corrupted, BackgroundUpdateStatus status)
    {
        using var folder = new TestFolder();
        var store = new BackgroundUpdatePreferencesStore(folder.Path);
        // Truncated JSON makes the preferences unreadable, which reports Failed rather than
        // Disabled. In both cases the update delegate is never called.
        if (corrupted) File.WriteAllText(folder.Combine(BackgroundUpdatePreferencesStore.FileName), "{\"enabled\":");
        else store.SetEnabled(false);

        Assert.Equal(status, (await Controller(store).RunOnceAsync()).Status);
        Assert.Equal(0, _calls);
    }

    [Fact]
    public async Task ConcurrentRunIsBusy()
    {
        using var folder = new TestFolder();
        var release = new TaskCompletionSource<string>();
        // The first call returns a task that stays pending until release completes, so the first
        // run is still in progress when the second RunOnceAsync reports Busy.
        var controller = new BackgroundUpdateController(new BackgroundUpdatePreferencesStore(folder.Path),
            _ => _calls++ == 0 ? release.Task : Task.FromResult(Revision), () => _now);

        var first = controller.RunOnceAsync();
        Assert.Equal(BackgroundUpdateStatus.Busy, (await controller.RunOnceAsync()).Status);
        release.SetResult(Revision);
        Assert.Equal(BackgroundUpdateStatus.Succeeded, (await first).Status);
    }
}
