namespace CalnoDex.BrowserCore;

/// <summary>
/// Audit and ApplyCurrentUser are the only two modes.
/// </summary>
public enum ExtensionGovernanceMode { Audit, ApplyCurrentUser }

/// <summary>The per-user ExtensionSettings policy store; tests replace the registry one.</summary>
internal interface IExtensionPolicyStore
{
    bool CanApply { get; }
    ExtensionPolicySnapshot Read(CancellationToken ct);
    IDisposable Acquire(CancellationToken ct);
    void Write(string settings);
    /// <summary>
    /// Restore receives both the value written here and the prior value, which may be null when no
    /// setting existed before.
    /// </summary>
    void Restore(string expectedSettings, string? previousSettings);
}
