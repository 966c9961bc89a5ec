/*
 * Pairs a profile safety report with an optional one-shot launch lease, and disposing the pair
 * disposes the lease. The lease keeps an open gate stream and safety pins. Under a lock, it turns
 * them into browser arguments once, within 15 seconds of its creation, after rechecking the
 * profile and extension. Listed failure types are passed through ProfileSafety.Sanitize.
 * Cancellation is rethrown as a new exception with a fixed message.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace CalnoDex.BrowserCore;

public sealed class ProfileLaunchPreparation : IDisposable
{
    public ProfileSafetyReport Report { get; }
    /// <summary>
    /// JsonIgnore keeps the lease and its open handles out of serialized output, so only the report
    /// is written.
    /// </summary>
    [JsonIgnore] public ProfileLaunchLease? Lease { get; }
    internal ProfileLaunchPreparation(ProfileSafetyReport report, ProfileLaunchLease? lease) { Report = report; Lease = lease; }
    /// <summary>
    /// A null lease leaves nothing to release. A second dispose is harmless because the lease
    /// returns early once disposed.
    /// </summary>
    public void Dispose() => Lease?.Dispose();
    public override string ToString() => Report.Message;
}

public sealed class ProfileLaunchLease : IDisposable
{
    private readonly ProfileSafety _safety; private readonly ProfileSafetyRequest _request; private readonly string _target;
    private readonly LocalProfile[] _catalog; private readonly ProfileSafety.SafetyPins _pins; private readonly FileStream _gate;
    private readonly CancellationToken _originalToken; private readonly TimeProvider _time; private readonly long _created;
    /// <summary>
    /// _sync serializes argument building and Dispose, so the pins and gate cannot be released
    /// mid-check.
    /// </summary>
    private bool _disposed, _consumed; private readonly object _sync = new();
    internal ProfileLaunchLease(ProfileSafety safety, ProfileSafetyRequest request, string target, LocalProfile[] catalog, ProfileSafety.SafetyPins pins, FileStream gate, CancellationToken ct, TimeProvider time)
    { _safety = safety; _request = request; _target = target; _catalog = catalog; _pins = pins; _gate = gate; _originalToken = ct; _time = time; _created = time.GetTimestamp(); }
    public Task<IReadOnlyList<string>> GetArgumentsAsync(string extensionDirectory, bool openWorkspaces = false, CancellationToken ct = default)
        => Task.Run(() =>
        {
            lock (_sync)
            {
                // _consumed is set before any check runs, so even a failed attempt uses up the
                // lease, and a retry fails with LeaseConsumed.
                if (_disposed) ProfileSafety.Fail(ProfileSafetyCode.LeaseDisposed); if (_consumed) ProfileSafety.Fail(ProfileSafetyCode.LeaseConsumed); _consumed = true;
                try
                {
                    // The linked token cancels when either the token given at creation or the
                    // per-call token is cancelled.
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(_originalToken, ct);
                    linked.Token.ThrowIfCancellationRequested(); CheckExpiry();
                    if (_request.Mode == ProfileLaunchMode.Private && openWorkspaces) ProfileSafety.Fail(ProfileSafetyCode.PrivateConflict);
                    _safety.Recheck(_request, _target, _catalog, _pins, linked.Token);
                    _safety.CheckExtension(extensionDirectory, _request.RootDirectory, _pins, linked.Token);
                    // The gate file must still be empty at launch time. Any content fails with
                    // InvalidStartupLock.
                    if (_gate.Length != 0) ProfileSafety.Fail(ProfileSafetyCode.InvalidStartupLock);
                    // Expiry is checked again after the rechecks, so slow checks that cross the
                    // limit still fail.
                    linked.Token.ThrowIfCancellationRequested(); CheckExpiry();
                    return BrowserInstallation.BuildArguments(_target, extensionDirectory, _request.Mode == ProfileLaunchMode.Private, openWorkspaces);
                }
                catch (OperationCanceledException) { throw new OperationCanceledException("Preparación de arranque cancelada."); }
                catch (Exception ex) when (ex is ProfileSafetyException or IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException or NotSupportedException) { throw ProfileSafety.Sanitize(ex); }
            }
        });
    /// <summary>
    /// With creation at t, a call at t+15s gives elapsed 15s &gt;= 15s and fails, while a call at
    /// t+14.9s passes.
    /// </summary>
    private void CheckExpiry() { if (_time.GetElapsedTime(_created) >= TimeSpan.FromSeconds(15)) ProfileSafety.Fail(ProfileSafetyCode.LeaseExpired); }
    public void Dispose() { lock (_sync) { if (_disposed) return; _disposed = true; _gate.Dispose(); _pins.Dispose(); } }
    public override string ToString() => "Preparación local de arranque (rutas omitidas).";
}
