/*
 * Enumerations for fleet readiness (host, checks, policy observations, marker kinds and states,
 * and release eligibility), plus the contracts for probing local state and verifying markers.
 */
namespace CalnoDex.BrowserCore;

public enum FleetHost { NonWindowsOrX64, WindowsX64 }

public enum FleetCheck { NotChecked, Verified, Failed }

public enum FleetPolicyObservation { NotChecked, Applied, Conflict, Failed }

/// <summary>
/// RollbackReadiness is the kind whose signed payload must also name a target sequence and package
/// digest.
/// </summary>
public enum FleetMarkerKind { WindowsAcceptance, PilotApproval, RollbackReadiness }

public enum FleetMarkerState { Missing, Unconfigured, Verified, Rejected, Failed, Stale, Unavailable }

public enum FleetEligibility { Blocked, ExperimentalOnly, PilotOnly, Stable }

/// <summary>Reads this machine's state for one product identity.</summary>
public interface IFleetLocalProbe
{
    Task<FleetLocalSnapshot> ReadAsync(FleetProductIdentity expectedIdentity, CancellationToken cancellationToken);
}

/// <summary>Verifies a signed fleet marker; default-deny.</summary>
public interface IFleetMarkerVerifier
{
    bool IsConfigured { get; }
    Task<bool> VerifyAsync(FleetMarkerRequest request, CancellationToken cancellationToken);
}
