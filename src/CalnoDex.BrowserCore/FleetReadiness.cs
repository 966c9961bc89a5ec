/*
 * Decides whether a locally installed browser build may be promoted to a pilot or stable fleet,
 * and can export that decision as JSON. CollectAsync first rejects malformed requests by throwing.
 * It then reads a local snapshot through a probe and checks it, verifies up to three signed
 * markers, and re-reads the snapshot to confirm nothing changed meanwhile. Every unmet condition
 * becomes a blocker string, and the blockers decide the eligibility. Export later serialises a
 * report, but only with consent and within five minutes of the check.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace CalnoDex.BrowserCore;

/// <summary>
/// Default-deny local verifier for fleet markers, pinned to a single public key.
/// </summary>
public sealed partial class FleetPinnedMarkerVerifier(string keyId, string publicKeyPem, IEnumerable<FleetMarkerKind> allowedKinds) : IFleetMarkerVerifier
{
    /// <summary>
    /// Stored exactly as passed; nothing here checks their format.
    /// </summary>
    private readonly string _keyId = keyId, _publicKeyPem = publicKeyPem;
    /// <summary>
    /// A null kinds sequence fails at construction; ToArray materialises the sequence once, so
    /// later changes to the source do not affect this verifier.
    /// </summary>
    private readonly FleetMarkerKind[] _allowedKinds = allowedKinds?.ToArray() ?? throw new ArgumentNullException(nameof(allowedKinds));
    /// <summary>
    /// Always true, so CollectAsync passes present markers to VerifyAsync instead of marking them
    /// Unconfigured.
    /// </summary>
    public bool IsConfigured => true;
}

public static partial class FleetReadiness
{
    /// <summary>
    /// Per-input byte limits enforced by Bounded, plus the cap on Export's serialised output.
    /// </summary>
    public const int MaxReleaseStatusBytes = 16 * 1024, MaxMarkerBytes = 32 * 1024, MaxExportBytes = 8 * 1024;
    /// <summary>
    /// Equals 2^53 − 1; upper bound for release, selected and high-water sequences.
    /// </summary>
    public const long MaxSequence = 9007199254740991;
    /// <summary>
    /// Used when CollectAsync gets no timeout; any timeout must lie between 20 ms and 10 s.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Null fails, and length is checked before the regex runs; a match taking over 100 ms throws
    /// RegexMatchTimeoutException rather than returning false.
    /// </summary>
    private static bool Match(string value, string pattern, int max) => value is not null && value.Length <= max && System.Text.RegularExpressions.Regex.IsMatch(value, pattern, System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// \A and \z anchor the whole string, so uppercase hex or a trailing newline fails.
    /// </summary>
    internal static bool IsDigest(string value) => Match(value, "\\A[a-f0-9]{64}\\z", 64);
    private static bool IsProductVersion(string value) => Match(value, "\\A(0|[1-9][0-9]{0,5})\\.(0|[1-9][0-9]{0,5})\\.(0|[1-9][0-9]{0,5})(\\.(0|[1-9][0-9]{0,5})|-(preview|alpha|beta|rc)\\.[1-9][0-9]{0,5})?\\z", 64);
    public static void ValidateIdentity(FleetProductIdentity identity)
    {
        // Upstream builds must be channel "snapshot" with sequence 0. Fork builds need channel
        // "pilot" or "stable", a 40-hex source revision and a sequence from 1 to MaxSequence. Any
        // other flavor fails.
        var valid = identity is not null && IsProductVersion(identity.ProductVersion) &&
                    identity.ChromiumVersion is { Length: <= 27 } &&
                    ProductUpdateVerifier.IsVersion(identity.ChromiumVersion) &&
                    Match(identity.Revision, "\\A[0-9]{5,10}\\z", 10) &&
                    IsDigest(identity.PackageSha256) &&
                    (identity.SourceRevision is null || Match(identity.SourceRevision, "\\A[a-f0-9]{40}\\z", 40)) &&
                    (identity.BuildFlavor == "chromium-upstream"
                        ? identity.Channel == "snapshot" && identity.ReleaseSequence == 0
                        : identity.BuildFlavor == "calnodex-chromium-fork" &&
                          ((identity.Channel is "pilot" or "stable") &&
                           (identity.SourceRevision is not null && identity.ReleaseSequence is >= 1 and <= MaxSequence)));
        // A single code is thrown, so the message does not say which field failed.
        if (!valid)
            throw new InvalidDataException("fleet_identity_invalid");
    }
    private static void ValidatePolicy(FleetPolicyExpectation policy)
    {
        // Required implies Declared; a declared policy needs a digest, and an undeclared one must
        // carry a null digest.
        if (policy is null || (policy.Required && !policy.Declared) || (policy.Declared ? !IsDigest(policy.PolicySha256) : policy.PolicySha256 is not null))
            throw new InvalidDataException("fleet_policy_invalid");
    }
    private static void Bounded(byte[] value, int maximum)
    {
        // Null means the input was not supplied and is allowed, but an empty array or one over the
        // limit throws.
        if (value is not null && (value.Length == 0 || value.Length > maximum))
            throw new InvalidDataException("fleet_input_size_invalid");
    }
    private static bool ValidSnapshot(FleetLocalSnapshot snapshot, FleetProductIdentity expected)
    {
        // Enum.IsDefined rejects integer casts outside the enums, and an Applied policy must
        // report a valid effective digest.
        if (snapshot is null || snapshot.Identity != expected || snapshot.StateRevision < 0 ||
            !Enum.IsDefined(snapshot.Host) || !Enum.IsDefined(snapshot.PackageIntegrity) ||
            !Enum.IsDefined(snapshot.DistributionSignature) || !Enum.IsDefined(snapshot.Authenticode) ||
            !Enum.IsDefined(snapshot.Policy) || (snapshot.EffectivePolicySha256 is not null && !IsDigest(snapshot.EffectivePolicySha256)) ||
            (snapshot.Policy == FleetPolicyObservation.Applied && !IsDigest(snapshot.EffectivePolicySha256)))
            return false;
        var rollback = snapshot.Rollback;
        // A snapshot with no rollback section is valid for either build flavor.
        if (rollback is null) return true;
        // Example: release sequence 7 with selected 7, high-water 9 and target 6 passes; target 7,
        // or a target digest equal to the current package's, fails.
        return expected.BuildFlavor == "calnodex-chromium-fork" &&
               rollback.SelectedSequence == expected.ReleaseSequence &&
               rollback.SelectedSequence is >= 1 and <= MaxSequence &&
               rollback.HighWaterSequence >= rollback.SelectedSequence && rollback.HighWaterSequence <= MaxSequence &&
               rollback.TargetSequence >= 1 && rollback.TargetSequence < rollback.SelectedSequence &&
               IsDigest(rollback.TargetPackageSha256) && rollback.TargetPackageSha256 != expected.PackageSha256;
    }
    public static async Task<FleetReadinessReport> CollectAsync(FleetReadinessRequest request, IFleetLocalProbe localProbe = null, IFleetMarkerVerifier markerVerifier = null, CancellationToken cancellationToken = default, TimeSpan? timeout = null)
    {
        // Caller cancellation is honoured before any validation work.
        cancellationToken.ThrowIfCancellationRequested();
        if (request is null) throw new InvalidDataException("fleet_request_invalid");
        // A malformed request throws instead of producing a report; absent markers are allowed and
        // only become blockers later.
        ValidateIdentity(request.Identity); ValidatePolicy(request.Policy); Bounded(request.ReleaseStatus, MaxReleaseStatusBytes); Bounded(request.WindowsAcceptanceMarker, MaxMarkerBytes); Bounded(request.PilotApprovalMarker, MaxMarkerBytes); Bounded(request.RollbackMarker, MaxMarkerBytes);
        var limit = timeout ?? DefaultTimeout; if (limit < TimeSpan.FromMilliseconds(20) || limit > TimeSpan.FromSeconds(10)) throw new ArgumentOutOfRangeException(nameof(timeout));
        // Private copies stop the caller changing the bytes after the size checks.
        var statusBytes = request.ReleaseStatus?.ToArray(); var windowsBytes = request.WindowsAcceptanceMarker?.ToArray(); var pilotBytes = request.PilotApprovalMarker?.ToArray(); var rollbackBytes = request.RollbackMarker?.ToArray();
        // One timestamp serves the marker requests and the report's CheckedUtc, which Export later
        // ages.
        var now = DateTimeOffset.UtcNow; var blockers = new List<string>(); FleetReleaseDeclaration declared = null;
        if (statusBytes is not null)
        {
            // Only InvalidDataException becomes a blocker, with declared left null; other
            // exceptions propagate.
            try { declared = ParseReleaseStatus(statusBytes, request.Identity); } catch (InvalidDataException) { blockers.Add("release_status_invalid"); }
        }
        // Without a probe the snapshot stays NotChecked; without a verifier any supplied marker
        // reads Unconfigured.
        localProbe ??= new UnconfiguredProbe(); markerVerifier ??= new UnconfiguredVerifier();
        // The linked token trips on either the caller's cancellation or the deadline, and covers
        // both probe reads and all marker checks.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); deadline.CancelAfter(limit); var token = deadline.Token;
        // Fallback snapshot used whenever the probe's result cannot be used; its NotChecked values
        // guarantee the related blockers.
        var empty = new FleetLocalSnapshot(request.Identity, 0, System.OperatingSystem.IsWindows() && System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.X64 ? FleetHost.WindowsX64 : FleetHost.NonWindowsOrX64, FleetCheck.NotChecked, FleetCheck.NotChecked, FleetCheck.NotChecked, FleetPolicyObservation.NotChecked);
        var snapshot = empty; var revalidated = false;
        var windows = FleetMarkerState.Missing; var pilot = FleetMarkerState.Missing; var rollback = FleetMarkerState.Missing;
        // Captures snapshot, so the rollback marker is checked against the rollback section from
        // the first read; each call passes the verifier its own copy of the bytes.
        async Task<FleetMarkerState> VerifyAsync(FleetMarkerKind kind, byte[] bytes)
        {
            if (bytes is null) return FleetMarkerState.Missing;
            if (!markerVerifier.IsConfigured) return FleetMarkerState.Unconfigured;
            // WaitAsync bounds a verifier that ignores the token. Cancellation is rethrown to the
            // outer handler, and any other exception yields Failed instead of aborting.
            try { var ok = await markerVerifier.VerifyAsync(new FleetMarkerRequest(kind, request.Identity, now, bytes.ToArray(), kind == FleetMarkerKind.RollbackReadiness ? snapshot.Rollback : null), token).WaitAsync(token).ConfigureAwait(false); token.ThrowIfCancellationRequested(); return ok ? FleetMarkerState.Verified : FleetMarkerState.Rejected; }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return FleetMarkerState.Failed; }
        }
        // If the caller's token is not cancelled, a cancellation came from the deadline: it
        // records readiness_timeout and marks the markers Stale. Caller cancellation is rethrown.
        // Any other exception records local_probe_failed and marks them Unavailable. In every
        // failure case the snapshot is reset to empty.
        try
        {
            snapshot = await localProbe.ReadAsync(request.Identity, token).WaitAsync(token).ConfigureAwait(false); token.ThrowIfCancellationRequested();
            // Markers stay Missing here because they are never checked against an invalid
            // snapshot.
            if (!ValidSnapshot(snapshot, request.Identity)) { snapshot = empty; blockers.Add("local_state_invalid"); }
            else
            {
                // Markers are verified one after another, each under the shared deadline.
                windows = await VerifyAsync(FleetMarkerKind.WindowsAcceptance, windowsBytes).ConfigureAwait(false);
                pilot = await VerifyAsync(FleetMarkerKind.PilotApproval, pilotBytes).ConfigureAwait(false);
                rollback = await VerifyAsync(FleetMarkerKind.RollbackReadiness, rollbackBytes).ConfigureAwait(false);
                // A second read, compared with the first using ==, catches local state changing
                // while the markers were being verified.
                var confirmed = await localProbe.ReadAsync(request.Identity, token).WaitAsync(token).ConfigureAwait(false); token.ThrowIfCancellationRequested();
                revalidated = ValidSnapshot(confirmed, request.Identity) && confirmed == snapshot;
                // Marker results are discarded as Failed because they were checked against state
                // that no longer holds.
                if (!revalidated) { blockers.Add("snapshot_invalidated"); windows = pilot = rollback = FleetMarkerState.Failed; snapshot = empty; }
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { blockers.Add("readiness_timeout"); windows = pilot = rollback = FleetMarkerState.Stale; snapshot = empty; }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { blockers.Add("local_probe_failed"); windows = pilot = rollback = FleetMarkerState.Unavailable; snapshot = empty; }
        // Cancellation arriving after the try block still aborts instead of returning a report.
        cancellationToken.ThrowIfCancellationRequested();
        // Always false for an undeclared policy, even if the snapshot shows one applied.
        var policyMatches = request.Policy.Declared && snapshot.Policy == FleetPolicyObservation.Applied && snapshot.EffectivePolicySha256 == request.Policy.PolicySha256;
        // Example: selected 7 below high-water 9 means a rollback is in effect.
        var rollbackState = snapshot.Rollback; var rollbackActive = rollbackState is not null && rollbackState.SelectedSequence < rollbackState.HighWaterSequence;
        var rollbackVerified = revalidated && snapshot.PackageIntegrity == FleetCheck.Verified && snapshot.Rollback is { TargetPackageVerified: true } && rollback == FleetMarkerState.Verified;
        // Each check adds its blocker independently, so a report lists every unmet condition in
        // this fixed order rather than only the first.
        if (!revalidated) blockers.Add("local_revalidation_missing"); if (snapshot.Host != FleetHost.WindowsX64) blockers.Add("windows_host_not_verified"); if (snapshot.PackageIntegrity != FleetCheck.Verified) blockers.Add("package_integrity_not_verified");
        if (snapshot.DistributionSignature != FleetCheck.Verified) blockers.Add("distribution_signature_not_verified"); if (snapshot.Authenticode != FleetCheck.Verified) blockers.Add("authenticode_not_verified");
        if (windows != FleetMarkerState.Verified) blockers.Add("windows_acceptance_not_verified"); if (pilot != FleetMarkerState.Verified) blockers.Add("pilot_approval_not_verified");
        if (snapshot.Policy is FleetPolicyObservation.Conflict or FleetPolicyObservation.Failed) blockers.Add("effective_policy_conflict");
        // With no rollback section, rollbackVerified is false, so rollback_not_verified blocks
        // every build.
        if (request.Policy.Required && !policyMatches) blockers.Add("required_policy_not_applied"); if (!rollbackVerified) blockers.Add("rollback_not_verified");
        // A stable channel with a prerelease version such as "1.2.3-rc.1" is blocked.
        if (rollbackActive) blockers.Add("rollback_active_no_promotion"); if (request.Identity.Channel == "stable" && request.Identity.ProductVersion.Contains('-')) blockers.Add("prerelease_not_stable");
        // Upstream builds are ExperimentalOnly whatever else passed. Fork builds with no blockers
        // get Stable or PilotOnly by channel, and any blocker gives Blocked.
        FleetEligibility eligibility; if (request.Identity.BuildFlavor == "chromium-upstream") { blockers.Add("upstream_snapshot_not_promotable"); eligibility = FleetEligibility.ExperimentalOnly; }
        else eligibility = blockers.Count == 0 ? request.Identity.Channel == "stable" ? FleetEligibility.Stable : FleetEligibility.PilotOnly : FleetEligibility.Blocked;
        return new FleetReadinessReport(request.Identity, now, snapshot.Host, declared, request.Policy, snapshot.Policy, policyMatches, snapshot.PackageIntegrity, snapshot.DistributionSignature, snapshot.Authenticode, windows, pilot, rollback, rollbackVerified, rollbackActive, revalidated, eligibility, blockers);
    }
    public static byte[] Export(FleetReadinessReport report, bool explicitOptIn, bool userGesture, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Consent is checked before the report itself, so missing consent fails even for a null
        // report.
        if (!explicitOptIn || !userGesture) throw new InvalidOperationException("fleet_export_consent_required");
        if (report is null) throw new InvalidDataException("fleet_report_invalid");
        // A report older than five minutes fails, and so does one dated in the future.
        var age = DateTimeOffset.UtcNow - report.CheckedUtc; if (age < TimeSpan.Zero || age > TimeSpan.FromMinutes(5)) throw new InvalidOperationException("fleet_report_expired");
        // Enums are written as their names; the declared block is null when the release status was
        // absent or invalid.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { schema = report.SchemaVersion, version = report.ProductVersion, chromium = report.ChromiumVersion, revision = report.Revision, source_revision = report.SourceRevision, flavor = report.BuildFlavor, channel = report.Channel, checked_utc = report.CheckedUtc, host = report.Host.ToString(), declared = report.DeclaredRelease is null ? null : new { built = report.DeclaredRelease.WindowsBuilt, validated = report.DeclaredRelease.WindowsValidated, production_key = report.DeclaredRelease.ProductionPublicKeyConfigured, signed = report.DeclaredRelease.DistributionManifestSigned, authenticode = report.DeclaredRelease.AuthenticodeDeclaredVerified, approved = report.DeclaredRelease.PilotApproved, published = report.DeclaredRelease.Published }, policy = new { declared = report.PolicyDeclared, required = report.PolicyRequired, observed = report.ObservedPolicy.ToString(), matches = report.PolicyMatches }, package = report.PackageIntegrity.ToString(), signature = report.DistributionSignature.ToString(), authenticode = report.Authenticode.ToString(), windows = report.WindowsAcceptance.ToString(), pilot = report.PilotApproval.ToString(), rollback = new { state = report.Rollback.ToString(), available = report.RollbackAvailable, active = report.RollbackActive }, revalidated = report.Revalidated, eligibility = report.Eligibility.ToString(), blockers = report.Blockers }, new JsonSerializerOptions { WriteIndented = true });
        // The size limit applies to the serialised output, and a final cancellation check comes
        // before returning.
        if (bytes.Length > MaxExportBytes) throw new InvalidDataException("fleet_export_too_large"); cancellationToken.ThrowIfCancellationRequested(); return bytes;
    }
    /// <summary>
    /// On every call this returns the same NotChecked snapshot shape as CollectAsync's fallback,
    /// checking cancellation first.
    /// </summary>
    private sealed class UnconfiguredProbe : IFleetLocalProbe { public Task<FleetLocalSnapshot> ReadAsync(FleetProductIdentity expectedIdentity, CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); return Task.FromResult(new FleetLocalSnapshot(expectedIdentity, 0, OperatingSystem.IsWindows() && System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.X64 ? FleetHost.WindowsX64 : FleetHost.NonWindowsOrX64, FleetCheck.NotChecked, FleetCheck.NotChecked, FleetCheck.NotChecked, FleetPolicyObservation.NotChecked)); } }
    /// <summary>
    /// IsConfigured is false, so CollectAsync never calls this VerifyAsync; it returns false
    /// regardless.
    /// </summary>
    private sealed class UnconfiguredVerifier : IFleetMarkerVerifier { public bool IsConfigured => false; public Task<bool> VerifyAsync(FleetMarkerRequest request, CancellationToken cancellationToken) => Task.FromResult(false); }
}
