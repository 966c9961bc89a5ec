namespace CalnoDex.BrowserCore;

/// <summary>
/// Declaration order is not severity; Aggregate ranks states explicitly.
/// </summary>
public enum SigningReadinessState { NotChecked, Unsupported, Configured, Missing, Invalid, Unavailable, Cancelled }

/// <summary>Read-only local observations behind <see cref="SigningReadiness"/>; tests replace the Windows one.</summary>
internal interface ISigningReadinessEnvironment
{
    bool IsWindows { get; }
    bool Is64BitOperatingSystem { get; }
    string LocalApplicationData { get; }
    AutoFirmaProtocolStatus ProbeAutoFirmaMarker();
    ProtocolRegistration ReadEffectiveAutoFirmaProtocol(CancellationToken ct);
    /// <summary>
    /// SigningReadiness passes false for the AutoFirma handler and true for the bundled helper,
    /// whose Sha256 and Version it then compares.
    /// </summary>
    ExecutableObservation InspectExecutable(string path, bool readVersionAndHash, CancellationToken ct);
    SmallFileObservation ReadSmallFile(string path, CancellationToken ct);
    RegistryPathObservation ReadUserNativeHostRegistration(CancellationToken ct);
}
