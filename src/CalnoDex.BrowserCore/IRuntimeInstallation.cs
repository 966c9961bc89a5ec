namespace CalnoDex.BrowserCore;

/// <summary>A verified browser installation of the configured flavor, ready to open profiles.</summary>
public interface IRuntimeInstallation
{
    string Version { get; }
    string Revision { get; }
    string Directory { get; }
    string ExtensionDirectory { get; }
    string SigningHostExecutable { get; }
    /// <summary>
    /// incognito and openWorkspaces are independent flags, and workspaces stay off unless
    /// requested.
    /// </summary>
    Task LaunchAsync(LocalProfile profile, bool incognito, bool openWorkspaces = false, CancellationToken ct = default);
    Task LaunchSigningAsync(LocalProfile profile, CancellationToken ct = default);
    Task LaunchUrlAsync(LocalProfile profile, string url, CancellationToken ct = default);
}
