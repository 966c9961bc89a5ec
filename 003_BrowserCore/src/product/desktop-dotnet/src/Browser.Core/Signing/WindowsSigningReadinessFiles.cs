namespace CalnoDex.BrowserCore;

// SKELETON: to be implemented.
internal sealed partial class WindowsSigningReadinessEnvironment
{
    public SmallFileObservation ReadSmallFile(string path, CancellationToken ct) => throw new NotImplementedException();

    internal static bool TryReadExecutableHeader(Stream stream, out ushort machine) => throw new NotImplementedException();
}
