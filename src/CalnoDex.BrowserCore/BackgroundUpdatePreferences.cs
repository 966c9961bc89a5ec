/*
 * Keeps the background-update switch and the last success, failure and revision in a small JSON
 * file, read and rewritten under one lock. Read checks the file's size, field names and revision.
 * The three mutators all go through Change, which reads the current value, applies a
 * with-expression and replaces the file through a temporary copy.
 */
using System.Text.Json;

namespace CalnoDex.BrowserCore;

public enum BackgroundUpdateStatus { Succeeded, Failed, Disabled, NotDue, Busy }

public sealed record BackgroundUpdateResult(BackgroundUpdateStatus Status, string? Revision, string? Error = null);

public sealed record BackgroundUpdatePreferences(
    bool Enabled = true,
    DateTimeOffset? LastSuccessUtc = null,
    DateTimeOffset? LastFailureUtc = null,
    string? LastRevision = null);

/// <summary>Persists the background update switch and schedule as JSON in one local directory.</summary>
public sealed class BackgroundUpdatePreferencesStore
{
    public const string FileName = "background-updates.json";
    private const int MaxBytes = 4096;
    private readonly string _directory;
    private readonly object _gate = new();

    public BackgroundUpdatePreferencesStore(string directory) => _directory = Path.GetFullPath(directory);

    /// <summary>Updates are enabled until the user pauses them.</summary>
    public BackgroundUpdatePreferences Read()
    {
        lock (_gate)
        {
            var path = LocalPaths.Within(_directory, FileName);
            BrowserUpdater.RejectDanglingLink(path);
            // A missing file yields the defaults: updates enabled, with no recorded success,
            // failure or revision.
            if (!File.Exists(path)) return new();
            if (new FileInfo(path).Length is <= 0 or > MaxBytes) throw new InvalidDataException("Preferencias de actualización no válidas.");
            using var document = LocalPaths.ParseStrict(File.ReadAllBytes(path));
            // These names match the camelCase property names that Change serializes.
            ProductUpdateVerifier.ExactFields(document.RootElement, "enabled", "lastSuccessUtc", "lastFailureUtc", "lastRevision");
            var preferences = document.RootElement.Deserialize<BackgroundUpdatePreferences>(LocalPaths.JsonOptions) ?? throw new InvalidDataException("Preferencias de actualización no válidas.");
            // A stored revision is passed to BrowserUpdater.Revision again, so a value it throws
            // on makes Read throw instead of returning it.
            if (preferences.LastRevision is not null) BrowserUpdater.Revision(preferences.LastRevision);
            return preferences;
        }
    }

    public void SetEnabled(bool enabled) => Change(p => p with { Enabled = enabled }, CancellationToken.None);

    public void RecordSuccess(DateTimeOffset now, string revision, CancellationToken ct = default)
    {
        // The revision goes through BrowserUpdater.Revision first; if that throws, nothing is
        // written.
        BrowserUpdater.Revision(revision);
        Change(p => p with { LastSuccessUtc = now.ToUniversalTime(), LastRevision = revision }, ct);
    }

    public void RecordFailure(DateTimeOffset now, CancellationToken ct = default) =>
        Change(p => p with { LastFailureUtc = now.ToUniversalTime() }, ct);

    private void Change(Func<BackgroundUpdatePreferences, BackgroundUpdatePreferences> change, CancellationToken ct)
    {
        lock (_gate)
        {
            // Read takes the same gate again. Monitor locks are reentrant, so this nesting does
            // not deadlock, and the read-modify-write stays atomic among callers of this instance.
            var next = change(Read());
            ct.ThrowIfCancellationRequested();
            Directory.CreateDirectory(_directory);
            // The JSON is written to a uniquely named temporary file and then moved over the real
            // one, so a reader sees either the old or the new file. The finally removes the
            // temporary file when the write or the move fails.
            var temporary = LocalPaths.Within(_directory, ".background-updates-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(next, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
                File.Move(temporary, LocalPaths.Within(_directory, FileName), true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
