namespace CalnoDex.BrowserCore;

// SKELETON: to be implemented.
public sealed partial class FleetPinnedMarkerVerifier
{
    public Task<bool> VerifyAsync(FleetMarkerRequest request, CancellationToken cancellationToken) => throw new NotImplementedException();
}

public static partial class FleetReadiness
{
    internal static FleetReleaseDeclaration ParseReleaseStatus(byte[] bytes, FleetProductIdentity identity) => throw new NotImplementedException();

    public static string ComputeInventoryFingerprint(IEnumerable<PackageFile> files, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
