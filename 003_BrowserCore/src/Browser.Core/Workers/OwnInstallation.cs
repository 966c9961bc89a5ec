namespace CalnoDex.BrowserCore;

// SKELETON: to be implemented.
public sealed class OwnInstallation
{
    public static string DefaultDirectory => ProductUpdateLifecycle.DefaultInstallDirectory;

    public Task<OwnInstalledPackage> InstallAsync(string sourceBundle, string launcherVersion, bool explicitConsent, IProgress<string>? progress = null, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<OwnInstalledPackage?> CurrentAsync(CancellationToken ct = default) => throw new NotImplementedException();

    public Task LaunchInstalledLauncherAsync(bool explicitConsent, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<OwnWithdrawal> WithdrawAsync(bool explicitConsent, CancellationToken ct = default) => throw new NotImplementedException();
}
