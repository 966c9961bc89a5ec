/*
 * Immutable positional records that carry a build's identity, its policy expectation, a rollback
 * choice and a local state snapshot; marker requests reuse the identity and the optional rollback
 * choice.
 */
using System;

namespace CalnoDex.BrowserCore;

/// <summary>
/// ReleaseSequence is 0 unless the caller supplies one.
/// </summary>
public sealed record FleetProductIdentity(
    string ProductVersion,
    string ChromiumVersion,
    string Revision,
    string SourceRevision,
    string BuildFlavor,
    string Channel,
    string PackageSha256,
    long ReleaseSequence = 0);

public sealed record FleetPolicyExpectation(
    bool Declared,
    bool Required,
    string PolicySha256);

public sealed record FleetRollbackSelection(
    long SelectedSequence,
    long HighWaterSequence,
    long TargetSequence,
    string TargetPackageSha256,
    bool TargetPackageVerified);

public sealed record FleetLocalSnapshot(
    FleetProductIdentity Identity,
    long StateRevision,
    FleetHost Host,
    FleetCheck PackageIntegrity,
    FleetCheck DistributionSignature,
    FleetCheck Authenticode,
    FleetPolicyObservation Policy,
    string EffectivePolicySha256 = null,
    FleetRollbackSelection? Rollback = null);

/// <summary>
/// Record equality compares Envelope by the memory region it refers to, not by its byte contents.
/// </summary>
public sealed record FleetMarkerRequest(
    FleetMarkerKind Kind,
    FleetProductIdentity Identity,
    DateTimeOffset Now,
    ReadOnlyMemory<byte> Envelope,
    FleetRollbackSelection? Rollback = null);
