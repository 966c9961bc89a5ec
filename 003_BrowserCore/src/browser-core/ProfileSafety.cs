using System.Diagnostics.CodeAnalysis;

namespace CalnoDex.BrowserCore;

// SKELETON: to be implemented.
public sealed class ProfileSafety
{
    public ProfileSafety() { }

    public Task<ProfileSafetyReport> CheckAsync(ProfileSafetyRequest request, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<ProfileLaunchPreparation> PrepareAsync(ProfileSafetyRequest request, bool explicitLocalAction, CancellationToken ct = default) => throw new NotImplementedException();

    internal void Recheck(ProfileSafetyRequest request, string target, LocalProfile[] catalog, SafetyPins pins, CancellationToken ct) => throw new NotImplementedException();

    internal void CheckExtension(string extensionDirectory, string rootDirectory, SafetyPins pins, CancellationToken ct) => throw new NotImplementedException();

    internal static string CanonicalLocalPath(string path, bool allowMissingFinal = false) => throw new NotImplementedException();

    internal static FileAttributes? Attributes(string path) => throw new NotImplementedException();

    [DoesNotReturn]
    internal static void Fail(ProfileSafetyCode code) => throw new ProfileSafetyException(code);

    internal static Exception Sanitize(Exception error) => throw new NotImplementedException();

    internal sealed class SafetyPins(bool inert) : IDisposable
    {
        internal void Pin(string path) => throw new NotImplementedException();
        public void Dispose() { }
    }
}
