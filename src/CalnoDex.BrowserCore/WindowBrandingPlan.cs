/*
 * Checks that a running browser process and one of its visible top-level windows meet strict
 * rules, then builds a single-use plan of six branding writes: two icons, relaunch command,
 * display name, icon resource and application id. ApplyAsync runs under a semaphore and needs an
 * explicit local action, an unexpired plan and first use. It then awaits the verify callback and,
 * for each write in order, journals the slot's prior value, writes, and reads back, re-checking
 * process and window identity around every backend call. Any failure hands off to RestoreCore,
 * which walks the journal backwards and restores only slots still holding this plan's value.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace CalnoDex.BrowserCore;


public sealed record BrowserBrandingWindow(nint Handle, int ProcessId, uint ThreadId, string ClassName, bool TopLevel, bool Visible);
public enum BrandingSlot { SmallIcon, LargeIcon, RelaunchCommand, RelaunchDisplayName, RelaunchIconResource, ApplicationId }
public sealed record WindowBrandingResult(string Code, int Writes = 0, bool RollbackBlocked = false);

public sealed class WindowBrandingPlan {
  public const string ApplicationId = "CalnoDex.Browser";
  readonly SemaphoreSlim _gate = new(1, 1);
  readonly BrowserBrandingProcess _process;
  readonly BrowserBrandingWindow _window;
  readonly IWindowBrandingBackend _backend;
  readonly Func<CancellationToken, Task> _verify;
  readonly Func<DateTimeOffset> _clock;
  readonly DateTimeOffset _expires;
  readonly IReadOnlyList<BrandingWrite> _writes;
  /// <summary>
  /// Each entry pairs a write with the value read just before it, in write order, so rollback can
  /// undo partial progress.
  /// </summary>
  readonly List<(BrandingWrite Write, BrandingValue Previous)> _journal = [];
  /// <summary>
  /// _used is set to 1 by Interlocked in the first ApplyAsync that passes its checks; _restored
  /// marks that a restore after an apply attempt already ran.
  /// </summary>
  int _used; bool _restored;

  internal WindowBrandingPlan(BrowserBrandingProcess process, BrowserBrandingWindow window, string launcher, IWindowBrandingBackend backend, Func<CancellationToken, Task> verify, Func<DateTimeOffset>? clock = null) {
    ArgumentNullException.ThrowIfNull(verify);
    ValidateProcess(process);
    ValidateLocalPath(launcher);
    if (!Path.GetFileName(launcher).Equals("CalnoDex.Browser.exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("owned-launcher-required");
    if (!EligibleWindow(process, window)) throw new InvalidDataException("owned-browser-window-required");
    // Copies the arguments into a fresh read-only array, so later changes to the caller's list
    // cannot alter the identity SameProcess compares against.
    _process = process with { Arguments = Array.AsReadOnly(process.Arguments.ToArray()) };
    // The plan lives one minute from construction: built at t, any apply or per-write check after
    // t+60s fails as expired.
    _window = window; _backend = backend; _verify = verify; _clock = clock ?? (() => DateTimeOffset.UtcNow); _expires = _clock().AddMinutes(1);
    // Order matters: icons are written first and the application id last, and rollback undoes them
    // in reverse.
    _writes = Array.AsReadOnly<BrandingWrite>([
      new(BrandingSlot.SmallIcon, BrandingValue.Icon(backend.SmallIcon)),
      new(BrandingSlot.LargeIcon, BrandingValue.Icon(backend.LargeIcon)),
      new(BrandingSlot.RelaunchCommand, BrandingValue.Text("\"" + launcher + "\"")),
      new(BrandingSlot.RelaunchDisplayName, BrandingValue.Text("CalnoDex Browser")),
      new(BrandingSlot.RelaunchIconResource, BrandingValue.Text(launcher + ",0")),
      new(BrandingSlot.ApplicationId, BrandingValue.Text(ApplicationId)),
    ]);
  }

  public async Task<WindowBrandingResult> ApplyAsync(bool explicitLocalAction, CancellationToken ct = default) {
    // Rejected before taking the gate or touching _used, so the plan stays usable.
    if (!explicitLocalAction) return new("local-action-required");
    await _gate.WaitAsync(ct).ConfigureAwait(false);
    try {
      if (_clock() > _expires) return new("plan-expired");
      // Any attempt that passes expiry consumes the plan, even if verify or a write later fails.
      if (Interlocked.Exchange(ref _used, 1) != 0) return new("plan-already-used");
      try {
        // Verify ends on either the caller's cancellation or a 30-second limit.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(30));
        // WaitAsync makes the await end at the deadline even if verify ignores the token; the
        // resulting OperationCanceledException is reported as cancelled.
        await _verify(timeout.Token).WaitAsync(timeout.Token).ConfigureAwait(false);
        foreach (var write in _writes) {
          // Per write, only the caller's token and the one-minute expiry are checked.
          ct.ThrowIfCancellationRequested(); if (_clock() > _expires) throw new InvalidDataException("plan-expired");
          RequireCurrentIdentity();
          var observed = _backend.Read(_window.Handle, write.Slot);
          RequireCurrentIdentity();
          // The prior value is journaled before writing, so a write that throws is still
          // considered for rollback.
          _journal.Add((write, observed));
          _backend.Write(_window.Handle, write);
          RequireCurrentIdentity();
          // Record equality compares text, icon handle and the icon flag, so a text value never
          // matches an icon value.
          if (_backend.Read(_window.Handle, write.Slot) != write.Value) throw new InvalidDataException("branding-write-not-observed");
        }
        return new("window-branding-applied-shell-refresh-unverified", _journal.Count);
      } catch (Exception ex) {
        var restored = RestoreCore();
        // Writes are reported only when rollback was blocked, since then some applied values may
        // remain; otherwise the count is 0.
        return new(ex is OperationCanceledException ? "cancelled" : "branding-not-applied", restored.RollbackBlocked ? _journal.Count : 0, restored.RollbackBlocked);
      }
    } finally { _gate.Release(); }
  }
  public async Task<WindowBrandingResult> RestoreAsync(CancellationToken ct = default) {
    await _gate.WaitAsync(ct).ConfigureAwait(false);
    try { return RestoreCore(); } finally { _gate.Release(); }
  }

  WindowBrandingResult RestoreCore() {
    // After a restore that followed an apply, later calls change nothing.
    if (_restored) return new("already-restored");
    bool blocked = false; int restored = 0;
    for (int n = _journal.Count - 1; n >= 0; n--) {
      var (write, previous) = _journal[n];
      try {
        RequireCurrentIdentity(); var current = _backend.Read(_window.Handle, write.Slot);
        // A slot already back at its prior value needs no write and is not counted.
        if (current == previous) continue;
        // A slot now holding some third value is left alone and the result is marked blocked.
        if (current != write.Value) { blocked = true; continue; }
        RequireCurrentIdentity(); _backend.Write(_window.Handle, write with { Value = previous }); RequireCurrentIdentity();
        if (_backend.Read(_window.Handle, write.Slot) != previous) blocked = true; else restored++;
      } catch { blocked = true; }
    }
    // A restore before any apply leaves _restored false, so a later apply can still be rolled
    // back.
    _restored = _used != 0; return new(blocked ? "restore-blocked-no-foreign-overwrite" : "restored-owned-window", restored, blocked);
  }
  /// <summary>
  /// Takes fresh snapshots of the process and the window and throws if either differs from what the
  /// plan was built with.
  /// </summary>
  void RequireCurrentIdentity() { var current = _backend.Process(); if (!SameProcess(_process, current) || !SameWindow(_window, _backend.Window(_window.Handle))) throw new InvalidDataException("window-or-process-changed"); }

  internal static bool SameProcess(BrowserBrandingProcess expected, BrowserBrandingProcess current) {
    // A snapshot that fails the same validation as construction never counts as the same process.
    try { ValidateProcess(current); } catch { return false; }
    // Matching creation time as well as id keeps a new process that reuses the id from matching.
    return current.Alive && expected.ProcessId == current.ProcessId && expected.CreationFileTime == current.CreationFileTime
      && string.Equals(expected.EnginePath, current.EnginePath, StringComparison.OrdinalIgnoreCase) && string.Equals(expected.UserDataDirectory, current.UserDataDirectory, StringComparison.OrdinalIgnoreCase)
      && expected.Arguments.SequenceEqual(current.Arguments, StringComparer.Ordinal);
  }
  /// <summary>
  /// Record equality covers handle, process id, thread id, class name and the top-level and visible
  /// flags, so any change in these breaks identity.
  /// </summary>
  internal static bool SameWindow(BrowserBrandingWindow expected, BrowserBrandingWindow current) => expected == current && expected.Handle != 0;
  internal static bool EligibleWindow(BrowserBrandingProcess process, BrowserBrandingWindow window) => window.Handle != 0 && window.ProcessId == process.ProcessId && window.ThreadId != 0 && window.TopLevel && window.Visible && window.ClassName == "Chrome_WidgetWin_1";

  internal static void ValidateProcess(BrowserBrandingProcess process) {
    if (!process.Alive || process.ProcessId <= 0 || process.CreationFileTime <= 0) throw new InvalidDataException("live-process-required");
    ValidateLocalPath(process.EnginePath); ValidateLocalPath(process.UserDataDirectory);
    if (!Path.GetFileName(process.EnginePath).Equals("chrome.exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("verified-engine-required");
    // Requires 1 to 128 arguments, each non-empty, at most 32768 characters and without control
    // characters.
    var args = process.Arguments ?? throw new InvalidDataException("process-arguments-required"); if (args.Count is 0 or > 128 || args.Any(a => string.IsNullOrEmpty(a) || a.Length > 32768 || a.Any(char.IsControl))) throw new InvalidDataException("invalid-process-arguments");
    // Rejects incognito, guest, subprocess (--type) and app-mode launches, plus the bare "--"
    // separator.
    if (args.Any(a => a == "--" || a == "--incognito" || a.StartsWith("--incognito=", StringComparison.Ordinal) || a == "--guest" || a.StartsWith("--guest=", StringComparison.Ordinal) || a == "--type" || a.StartsWith("--type=", StringComparison.Ordinal) || a == "--app" || a.StartsWith("--app=", StringComparison.Ordinal) || a == "--app-id" || a.StartsWith("--app-id=", StringComparison.Ordinal)))
      throw new InvalidDataException("normal-browser-process-required");
    var userDirs = args.Where(a => a == "--user-data-dir" || a.StartsWith("--user-data-dir=", StringComparison.Ordinal)).ToArray();
    // Exactly one --user-data-dir, in "=" form, equal to the profile path: for C:\P only
    // "--user-data-dir=C:\P" passes, and the bare flag fails.
    if (userDirs.Length != 1 || userDirs[0] != "--user-data-dir=" + process.UserDataDirectory) throw new InvalidDataException("exact-owned-profile-required");
    if (args.Any(a => a == "--profile-directory" || a.StartsWith("--profile-directory=", StringComparison.Ordinal))) throw new InvalidDataException("ambiguous-subprofile");
  }
  internal static void ValidateLocalPath(string value) {
    // The path must be fully qualified, at most 240 characters, not UNC, free of control and
    // listed characters, without "." or ".." segments or names ending in space or dot, and already
    // equal to its GetFullPath form.
    if (string.IsNullOrWhiteSpace(value) || value.Length > 240 || !Path.IsPathFullyQualified(value) || value.StartsWith(@"\\", StringComparison.Ordinal) || value.Any(c => char.IsControl(c) || c is '"' or '<' or '>' or '|' or '?' or '*' or '^' or '%' or '&' or ',') || value.Split('/', '\\').Any(p => p is "." or ".." || p.EndsWith(' ') || p.EndsWith('.')) || !string.Equals(Path.GetFullPath(value), value, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("canonical-local-path-required");
    // On Windows it must start with a drive like "C:\" and have no later colon, so "C:\a:b" is
    // rejected.
    if (OperatingSystem.IsWindows() && (value.Length < 3 || value[1] != ':' || value[2] != '\\' || value[3..].Contains(':'))) throw new InvalidDataException("local-drive-path-required");
  }
}
internal sealed record BrandingWrite(BrandingSlot Slot, BrandingValue Value);
internal sealed record BrandingValue(string? String, nint IconHandle, bool IsIcon) { internal static BrandingValue Empty { get; } = new(null,0,false); internal static BrandingValue Text(string value)=>new(value,0,false); internal static BrandingValue Icon(nint value)=>new(null,value,true); }
/// <summary>
/// ProcessId together with CreationFileTime identifies one process instance; Alive must be true for
/// validation.
/// </summary>
public sealed record BrowserBrandingProcess(int ProcessId, long CreationFileTime, bool Alive, string EnginePath, string UserDataDirectory, IReadOnlyList<string> Arguments);
