namespace CalnoDex.BrowserCore;

// SKELETON: to be implemented.
public sealed class WindowsIntegrationPlan
{
    public string Scope => throw new NotImplementedException();

    public static string ReadWindowsUrlArgument(IReadOnlyList<string> args) => throw new NotImplementedException();

    public static Task<WindowsIntegrationPlan> PrepareAsync(string installDirectory, string launcherExecutable, Func<CancellationToken, Task> revalidate, bool persist, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<WindowsIntegrationResult> RegisterAsync(bool explicitConsent, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<WindowsIntegrationResult> RemoveAsync(bool explicitConsent, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<WindowsIntegrationResult> RollbackAsync(WindowsIntegrationReceipt receipt, bool explicitConsent, CancellationToken ct = default) => throw new NotImplementedException();

    public static void OpenDefaultApps(bool explicitConsent) => throw new NotImplementedException();
}

internal sealed class IntegrationSnapshot
{
    internal IntegrationSnapshot Copy() => throw new NotImplementedException();
}
