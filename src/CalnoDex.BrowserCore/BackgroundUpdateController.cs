/*
 * Runs at most one background update check at a time per controller and keeps its schedule in the
 * preferences store. RunOnceAsync reads the preferences and skips the check when it is disabled or
 * not yet due. Otherwise it calls the updater delegate and records success or failure, which moves
 * the next due time. NextCheckUtc uses the same DueAt rule, so both agree on when a check is due.
 */
using System.Text.Json;

namespace CalnoDex.BrowserCore;

/// <summary>Serializes update checks and records its persisted schedule.</summary>
/// <remarks>The delegate must perform a full validated check and return its installed revision.</remarks>
public sealed class BackgroundUpdateController
{
    public static readonly TimeSpan SuccessInterval = TimeSpan.FromHours(6);
    public static readonly TimeSpan RetryInterval = TimeSpan.FromHours(1);
    private readonly BackgroundUpdatePreferencesStore _preferences;
    private readonly Func<CancellationToken, Task<string>> _updater;
    private readonly Func<DateTimeOffset> _utcNow;
    private int _running;

    /// <summary>
    /// Adapts an updater that returns a whole installation so that only its Revision string is
    /// kept, which is what the rest of the class stores and returns.
    /// </summary>
    public BackgroundUpdateController(BackgroundUpdatePreferencesStore preferences,
        Func<CancellationToken, Task<BrowserInstallation>> updater, Func<DateTimeOffset>? utcNow = null)
        : this(preferences, AsRevisionUpdater(updater), utcNow)
    {
    }

    public BackgroundUpdateController(BackgroundUpdatePreferencesStore preferences,
        Func<CancellationToken, Task<string>> updater, Func<DateTimeOffset>? utcNow = null)
    {
        _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
        _updater = updater ?? throw new ArgumentNullException(nameof(updater));
        // Without an injected clock the system UTC time is used.
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    private static Func<CancellationToken, Task<string>> AsRevisionUpdater(
        Func<CancellationToken, Task<BrowserInstallation>> updater)
    {
        ArgumentNullException.ThrowIfNull(updater);
        return async ct => (await updater(ct).ConfigureAwait(false)).Revision;
    }

    public DateTimeOffset? NextCheckUtc
    {
        get
        {
            var preferences = _preferences.Read();
            var now = _utcNow().ToUniversalTime();
            if (!preferences.Enabled) return null;
            var dueAt = DueAt(preferences, now);
            // Null means the check is either disabled or already due. For example, a last success
            // at 00:00 read at 07:00 gives a due time of 06:00, which is not later than now, so
            // the result is null.
            return dueAt > now ? dueAt : null;
        }
    }

    public async Task<BackgroundUpdateResult> RunOnceAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // A second call on the same instance while one is still running gets Busy instead of
        // waiting.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return new BackgroundUpdateResult(BackgroundUpdateStatus.Busy, null);
        try
        {
            BackgroundUpdatePreferences preferences;
            DateTimeOffset now;
            // A preferences read that fails with one of these exception types ends as Failed
            // without recording a failure, so the stored schedule is left unchanged.
            try { preferences = _preferences.Read(); }
            catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException
                or JsonException or InvalidOperationException or FormatException)
            {
                return new BackgroundUpdateResult(BackgroundUpdateStatus.Failed, null, error.Message);
            }
            if (!preferences.Enabled)
                return new BackgroundUpdateResult(BackgroundUpdateStatus.Disabled, null);
            now = _utcNow().ToUniversalTime();
            if (DueAt(preferences, now) > now)
                return new BackgroundUpdateResult(BackgroundUpdateStatus.NotDue, null);
            try
            {
                ct.ThrowIfCancellationRequested();
                var revision = await _updater(ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                BrowserUpdater.CompareRevisions(revision, revision);
                // The clock is read again after the update, so the schedule counts from
                // completion. If RecordSuccess throws, the catch below records the run as a
                // failure instead.
                _preferences.RecordSuccess(_utcNow(), revision, ct);
                return new BackgroundUpdateResult(BackgroundUpdateStatus.Succeeded, revision);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception error)
            {
                // No revision is released after cancellation, even if its check had completed.
                ct.ThrowIfCancellationRequested();
                // Errors while storing the failure are reported together with the update error.
                // Schedule errors of other exception types propagate out of the method.
                try { _preferences.RecordFailure(_utcNow(), ct); }
                catch (Exception scheduleError) when (scheduleError is InvalidDataException or IOException
                    or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException)
                {
                    return new BackgroundUpdateResult(BackgroundUpdateStatus.Failed, null,
                        error.Message + " " + scheduleError.Message);
                }
                return new BackgroundUpdateResult(BackgroundUpdateStatus.Failed, null, error.Message);
            }
        }
        finally
        {
            // Always releases this single-process mutex, including on cancellation and schedule faults.
            Volatile.Write(ref _running, 0);
        }
    }

    private static DateTimeOffset DueAt(BackgroundUpdatePreferences preferences, DateTimeOffset now)
    {
        // Timestamps later than now are ignored, and the later of success and failure decides,
        // with a tie going to failure. For example, success 00:00 and failure 03:00 give 04:00,
        // success 05:00 and failure 03:00 give 11:00, and neither gives MinValue, which means due
        // at once.
        var success = preferences.LastSuccessUtc is { } lastSuccess && lastSuccess <= now ? lastSuccess : (DateTimeOffset?)null;
        var failure = preferences.LastFailureUtc is { } lastFailure && lastFailure <= now ? lastFailure : (DateTimeOffset?)null;
        if (failure is { } failed && (success is null || failed >= success)) return AddInterval(failed, RetryInterval);
        return success is { } succeeded ? AddInterval(succeeded, SuccessInterval) : DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Saturates at MaxValue instead of overflowing when a stored timestamp lies near the end of
    /// the range.
    /// </summary>
    private static DateTimeOffset AddInterval(DateTimeOffset timestamp, TimeSpan interval)
        => timestamp <= DateTimeOffset.MaxValue - interval ? timestamp + interval : DateTimeOffset.MaxValue;
}
