namespace CalnoDex.BrowserCore;

// SKELETON: to be implemented.
public sealed class WindowsIntegrationPlan
{
    public string Scope => throw new NotImplementedException();

    public const string UrlArgument = "--windows-url";

    /// <summary>Reads exactly <c>--windows-url &lt;url&gt;</c>, the form the registration writes; only http and https.</summary>
    public static string ReadWindowsUrlArgument(IReadOnlyList<string> args)
    {
        if (args is not [UrlArgument, { Length: > 0 and <= 2048 } url] || url.Any(char.IsControl)
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.Host.Length == 0)
            throw new InvalidDataException("Enlace de Windows no admitido: solo direcciones http o https.");
        return uri.AbsoluteUri;
    }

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
