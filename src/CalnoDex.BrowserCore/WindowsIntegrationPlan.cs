using System.Diagnostics;
using Microsoft.Win32;

namespace CalnoDex.BrowserCore;

public sealed class WindowsIntegrationPlan
{
    internal const string ClientKey = @"Software\Clients\StartMenuInternet\CalnoDex.Browser", UrlClass = "CalnoDex.BrowserURL";
    private const string Capabilities = ClientKey + @"\Capabilities";
    /// <summary>
    /// Snapshots are positional lists indexed like these entries, so their order must stay fixed.
    /// </summary>
    private readonly IReadOnlyList<WindowsRegistryEntry> _entries;
    private readonly Func<CancellationToken, Task> _revalidate;
    private readonly IIntegrationRegistry? _registry;
    private readonly TimeProvider _clock;
    private readonly bool _persist;

    public string Scope { get; }

    public const string UrlArgument = "--windows-url";

    /// <summary>Reads exactly <c>--windows-url &lt;url&gt;</c>, the form the registration writes; only http and https.</summary>
    public static string ReadWindowsUrlArgument(IReadOnlyList<string> args)
    {
        // Exactly two arguments are accepted. The URL must be 1..2048 characters with no control
        // characters, absolute, http or https, with a host.
        if (args is not [UrlArgument, { Length: > 0 and <= 2048 } url] || url.Any(char.IsControl)
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.Host.Length == 0)
            throw new InvalidDataException("Enlace de Windows no admitido: solo direcciones http o https.");
        // The normalized form is returned, not the raw argument.
        return uri.AbsoluteUri;
    }

    private WindowsIntegrationPlan(string launcher, Func<CancellationToken, Task> revalidate, IIntegrationRegistry? registry, TimeProvider clock, bool persist)
    {
        _entries =
        [
            new(Capabilities, "ApplicationName", "CalnoDex Browser"),
            new(Capabilities, "ApplicationDescription", "Navegador CalnoDex con perfiles propios"),
            new(Capabilities + @"\URLAssociations", "http", UrlClass),
            new(Capabilities + @"\URLAssociations", "https", UrlClass),
            new(@"Software\RegisteredApplications", "CalnoDex.Browser", Capabilities),
            new(@"Software\Classes\" + UrlClass + @"\shell\open\command", "", $"\"{launcher}\" {UrlArgument} \"%1\""),
        ];
        _revalidate = revalidate;
        _registry = registry;
        _clock = clock;
        _persist = persist;
        Scope = $"HKCU, solo este usuario: capacidades StartMenuInternet y RegisteredApplications de CalnoDex.Browser y la clase {UrlClass} que abre \"{launcher}\" con enlaces http/https; sin UserChoice"
            + (persist ? "" : " (solo descripción, sin escritura)");
    }

    public static Task<WindowsIntegrationPlan> PrepareAsync(string installDirectory, string launcherExecutable, Func<CancellationToken, Task> revalidate, bool persist, CancellationToken ct = default)
    {
        // A description-only plan may be prepared on any OS; it gets no registry and can never
        // write.
        if (persist && !OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("windows-required");
        return PrepareAsync(installDirectory, launcherExecutable, revalidate, persist ? new CurrentUserRegistry() : null, TimeProvider.System, persist, ct);
    }

    internal static async Task<WindowsIntegrationPlan> PrepareAsync(string installDirectory, string launcherExecutable, Func<CancellationToken, Task> revalidate, IIntegrationRegistry? registry, TimeProvider clock, bool persist, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(revalidate);
        var directory = Path.GetFullPath(installDirectory);
        LocalPaths.RejectLink(directory);
        var launcher = LocalPaths.Within(directory, "CalnoDex.Browser.exe");
        // The launcher must be CalnoDex.Browser.exe inside the install directory and must equal
        // the given executable, compared case-insensitively.
        if (!Directory.Exists(directory) || !File.Exists(launcher) || !string.Equals(Path.GetFullPath(launcherExecutable), launcher, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("owned-launcher-required");
        // Revalidation runs once before the plan is built and again before every change.
        await revalidate(ct);
        return new(launcher, revalidate, registry, clock, persist);
    }

    public Task<WindowsIntegrationResult> RegisterAsync(bool explicitConsent, CancellationToken ct = default) => ChangeAsync(true, explicitConsent, ct);

    public Task<WindowsIntegrationResult> RemoveAsync(bool explicitConsent, CancellationToken ct = default) => ChangeAsync(false, explicitConsent, ct);

    private async Task<WindowsIntegrationResult> ChangeAsync(bool register, bool explicitConsent, CancellationToken ct)
    {
        // Consent and persistence are checked before the revalidation callback runs.
        var registry = Writable(explicitConsent);
        await _revalidate(ct);
        ct.ThrowIfCancellationRequested();
        var before = Snapshot(registry);
        // Any entry that already holds a different value, including a non-string kind, blocks both
        // register and remove, so foreign values are never overwritten or deleted.
        if (before.Values.Where((value, i) => value is not null && value != _entries[i].Value).Any()) return new("foreign-registry-value");
        // Removal targets null for every entry, meaning each value is deleted.
        var target = new IntegrationSnapshot(_entries.Select(e => register ? e.Value : null).ToList());
        // A no-op returns no receipt, so there is nothing to roll back.
        if (before.Same(target)) return new(register ? "already-registered" : "already-removed");
        // Only differing entries are written. A failure part-way leaves a mixed state, which the
        // re-read below reports as uncertain.
        Apply(registry, target);
        var after = Snapshot(registry);
        return new(!after.Same(target) ? "registry-state-uncertain-review-required" : register ? "registered" : "removed", true,
            Receipt: new WindowsIntegrationReceipt(this, before, after, _clock.GetUtcNow()));
    }

    public Task<WindowsIntegrationResult> RollbackAsync(WindowsIntegrationReceipt receipt, bool explicitConsent, CancellationToken ct = default)
    {
        var registry = Writable(explicitConsent);
        ct.ThrowIfCancellationRequested();
        // A receipt is honored only by the same plan instance that issued it.
        if (receipt is null || !ReferenceEquals(receipt.Plan, this)) return Task.FromResult(new WindowsIntegrationResult("rollback-foreign-receipt", RollbackBlocked: true));
        if (!receipt.Use(_clock.GetUtcNow())) return Task.FromResult(new WindowsIntegrationResult("rollback-expired-or-used", RollbackBlocked: true));
        // Rollback needs the registry to still equal the state after the change, so later edits by
        // others are not undone.
        if (!Snapshot(registry).Same(receipt.After)) return Task.FromResult(new WindowsIntegrationResult("rollback-registry-changed", RollbackBlocked: true));
        Apply(registry, receipt.Before);
        return Task.FromResult(Snapshot(registry).Same(receipt.Before)
            ? new WindowsIntegrationResult("rolled-back", true, true)
            : new WindowsIntegrationResult("registry-state-uncertain-review-required", true));
    }

    public static void OpenDefaultApps(bool explicitConsent)
    {
        if (!explicitConsent) throw new InvalidOperationException("consent-required");
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("windows-required");
        // The plan never writes UserChoice; the user picks the default browser on this Settings
        // page.
        using var process = Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true });
    }

    private IIntegrationRegistry Writable(bool explicitConsent)
    {
        if (!explicitConsent) throw new InvalidOperationException("consent-required");
        if (!_persist) throw new InvalidOperationException("description-only-plan");
        return _registry ?? throw new PlatformNotSupportedException("windows-required");
    }

    private IntegrationSnapshot Snapshot(IIntegrationRegistry registry) => new(_entries.Select(e => registry.Read(e.Key, e.Name)).ToList());

    private void Apply(IIntegrationRegistry registry, IntegrationSnapshot state)
    {
        for (var i = 0; i < _entries.Count; i++)
            if (registry.Read(_entries[i].Key, _entries[i].Name) != state.Values[i]) registry.Write(_entries[i].Key, _entries[i].Name, state.Values[i]);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private sealed class CurrentUserRegistry : IIntegrationRegistry
    {
        public string? Read(string key, string name)
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
            using var opened = root.OpenSubKey(key, false);
            if (opened?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not { } value) return null;
            // Non-string kinds, including ExpandString, read back as "(Kind)", which never equals
            // an entry value and so counts as foreign.
            return opened.GetValueKind(name) == RegistryValueKind.String && value is string text ? text : "(" + opened.GetValueKind(name) + ")";
        }

        public void Write(string key, string name, string? value)
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
            // Deleting leaves the key in place; a missing key makes this a no-op.
            if (value is null) { using var opened = root.OpenSubKey(key, true); opened?.DeleteValue(name, false); return; }
            using var created = root.CreateSubKey(key, true) ?? throw new IOException("registry-key-unavailable");
            created.SetValue(name, value, RegistryValueKind.String);
        }
    }
}

/// <summary>HKCU values of the plan's entries; null means absent.</summary>
internal interface IIntegrationRegistry
{
    string? Read(string key, string name);
    void Write(string key, string name, string? value);
}

internal sealed class IntegrationSnapshot(IReadOnlyList<string?> values)
{
    /// <summary>
    /// The values are copied, so later changes to the caller's list do not alter the snapshot.
    /// </summary>
    internal IReadOnlyList<string?> Values { get; } = [.. values];
    internal IntegrationSnapshot Copy() => new(Values);
    /// <summary>
    /// Positional ordinal comparison; null only equals null.
    /// </summary>
    internal bool Same(IntegrationSnapshot other) => Values.SequenceEqual(other.Values, StringComparer.Ordinal);
}
