/*
 * Loads the package configuration once, then builds, verifies and launches a browser installation
 * from it. Every public entry point, and each launch, reads the configuration again and compares
 * it with the stored copy before and after its awaits, so a package that changed in the meantime
 * stops the operation. Fork builds get their package through a product update policy and injected
 * services, while upstream builds use the stock services on the bundle directory. The chosen
 * package is adapted into a RuntimeInstallation that checks it again on every launch, prepares a
 * profile lease, builds the argument list and starts chrome.exe. Each stage wraps its failures
 * through BrowserFailureDiagnostics with a stage tag.
 */
using System.Diagnostics;

namespace CalnoDex.BrowserCore;

/// <summary>
/// Resolves, verifies and launches the bundled browser runtime described by the package configuration.
/// </summary>
public sealed class BrowserRuntime
{
    /// <summary>
    /// Full path of the package directory. The configuration is always read from here, and upstream
    /// builds also take their tools from here.
    /// </summary>
    private readonly string _bundle;
    private readonly string _launcherVersion;
    /// <summary>
    /// Package lookup, tool verification, appearance preparation, the platform check and process
    /// start all go through this object, which the internal constructor lets a caller supply.
    /// </summary>
    private readonly RuntimeServices _services;
    public BrowserRuntimeConfiguration Configuration { get; }
    public bool IsFork => Configuration.IsFork;
    // The internal-test channel (prueba interna): a fork build that never
    // receives updates, so whoever calls "Buscar actualizaciones" on it must
    // be told that it cannot work.
    public bool IsTestChannel => IsFork && Configuration.Channel == "test";
    /// <summary>
    /// An override always wins. A fork gets one folder per flavor and channel under the default
    /// store, so two channels never share a profile. Upstream uses the default store directly.
    /// </summary>
    public string ProfileDirectory => _services.ProfileDirectoryOverride
        ?? (IsFork
            ? Path.Combine(ProfileStore.DefaultDirectory, "product-profiles", Configuration.BuildFlavor, Configuration.Channel)
            : ProfileStore.DefaultDirectory);
    /// <summary>
    /// Same layout as the fork profile folder, but under a separate root. Upstream reuses the
    /// default store.
    /// </summary>
    public string PreferencesDirectory => IsFork
        ? Path.Combine(ProfileStore.DefaultDirectory, "product-update-preferences", Configuration.BuildFlavor, Configuration.Channel)
        : ProfileStore.DefaultDirectory;
    /// <summary>
    /// For example, a fork on channel "pilot" yields the fork prefix followed by "pilot".
    /// </summary>
    public string FlavorLabel => !IsFork
        ? "Chromium upstream · experimental / snapshot"
        : IsTestChannel ? "CalnoDex Chromium fork · prueba interna (no distribuible)"
        : "CalnoDex Chromium fork · " + Configuration.Channel;
    // WHY fork updates are refused: the installed app tells the user truthfully,
    // instead of silently presenting the upstream snapshot as current.
    public string? UpdateUnavailableReason => IsFork ? ForkUnavailableReason(requireFeed: true) : null;

    public BrowserRuntime(string packageDirectory, string launcherVersion) : this(packageDirectory, launcherVersion, new RuntimeServices()) { }

    /// <summary>
    /// The path is made absolute first, so the first read and every later reread use the same
    /// location. The configuration is read before the version check, so a broken configuration is
    /// reported before an invalid launcher version.
    /// </summary>
    internal BrowserRuntime(string packageDirectory, string launcherVersion, RuntimeServices services)
    {
        _bundle = Path.GetFullPath(packageDirectory);
        Configuration = BrowserFailureDiagnostics.At(BrowserFailureStage.RuntimeConfiguration, () => BrowserRuntimeConfiguration.Read(_bundle));
        if (!ProductUpdateVerifier.IsVersion(launcherVersion)) throw new InvalidDataException("Versión del lanzador no válida.");
        _launcherVersion = launcherVersion;
        _services = services;
    }

    /// <summary>
    /// At takes a function, so the call returns true only to give it a value. The wrapper tags any
    /// failure with the RuntimeConfiguration stage.
    /// </summary>
    private void CheckConfiguration(CancellationToken ct)
    {
        BrowserFailureDiagnostics.At(BrowserFailureStage.RuntimeConfiguration, () => { CheckConfigurationCore(ct); return true; });
    }

    private void CheckConfigurationCore(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Record equality compares all six fields. Any change to flavor, channel, tools, origin or
        // feed after construction therefore throws here, and nothing falls back.
        if (BrowserRuntimeConfiguration.Read(_bundle) != Configuration) throw new InvalidDataException("El flavor/configuración del paquete cambió. Reinicia con un paquete verificado; no hay fallback.");
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// The reasons are checked in order: test channel (only when requireFeed), pin, origin, feed.
    /// With requireFeed false, as CurrentAsync passes, a channel without a feed passes. For
    /// example, "pilot" with an origin and no feed returns null for CurrentAsync but the feed
    /// reason for UpdateAsync.
    /// </summary>
    private string? ForkUnavailableReason(bool requireFeed)
    {
        // A build that has never been joined to the update feed answers every
        // update request with a truthful "this build cannot be updated" — it
        // must never present the upstream snapshot as the product.
        if (IsTestChannel && requireFeed)
            return "Prueba interna: esta compilación del fork no tiene actualizaciones. Para cambiar de versión hay que instalar otro instalador de prueba.";
        if (!_services.ProductPinConfigured()) return "Fork deshabilitado: falta el pin público de distribución aprobado (UNCONFIGURED). No se descarga ni utiliza un snapshot como fallback.";
        if (Configuration.UpdateOrigin is null) return "Fork deshabilitado: falta el origen HTTPS de distribución aprobado. No hay fallback upstream.";
        if (requireFeed && Configuration.UpdateFeed is null) return "Actualización fork deshabilitada: falta el feed del canal. No hay fallback upstream.";
        return null;
    }

    private ProductUpdatePolicy ProductPolicy(bool requireFeed)
    {
        // A null reason means UpdateOrigin is set, which is why the null-forgiving operator on the
        // next line holds.
        if (ForkUnavailableReason(requireFeed) is { } reason) throw new InvalidOperationException(reason);
        return new(Configuration.BuildFlavor, Configuration.Channel, _launcherVersion, new Uri(Configuration.UpdateOrigin!));
    }

    public async Task<IRuntimeInstallation> CurrentAsync(CancellationToken ct = default)
    {
        CheckConfiguration(ct);
        RuntimePackage package;
        if (IsFork)
        {
            // The product's current package is tried first. Only the test channel may then fall
            // back to the product copy inside the bundle. Any other null result throws.
            var policy = ProductPolicy(false);
            package = await _services.ProductCurrent(policy, ct).ConfigureAwait(false) ?? (IsTestChannel ? await _services.ProductBundle(_bundle, policy, ct).ConfigureAwait(false) : null) ?? throw new InvalidOperationException("No existe producto fork verificado seleccionado. No se usa el bundle upstream como alternativa.");
        }
        else
            package = await _services.StockCurrent(_bundle, ct).ConfigureAwait(false);
        // Checking again after the awaits catches a configuration that changed while the package
        // was being looked up.
        CheckConfiguration(ct);
        return await AdaptAsync(package, ct).ConfigureAwait(false);
    }

    public async Task<IRuntimeInstallation> UpdateAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // UpdateAsync passes requireFeed true, so the test channel and feed-less channels are
        // refused before anything is reported or downloaded.
        CheckConfiguration(ct);
        RuntimePackage package;
        if (IsFork)
        {
            var policy = ProductPolicy(true);
            progress?.Report("Verificando actualización firmada del producto · " + Configuration.Channel + "…");
            package = await _services.ProductUpdate(policy, new Uri(Configuration.UpdateFeed!), ct).ConfigureAwait(false);
        }
        else
            package = await _services.StockUpdate(_bundle, progress, ct).ConfigureAwait(false);
        CheckConfiguration(ct);
        return await AdaptAsync(package, ct).ConfigureAwait(false);
    }
    private Task<IRuntimeInstallation> AdaptAsync(RuntimePackage package, CancellationToken ct)
    {
        return BrowserFailureDiagnostics.AtAsync(BrowserFailureStage.RuntimeAdaptation, () => AdaptCoreAsync(package, ct));
    }

    /// <summary>
    /// The flavor must match before anything is verified. Verification runs in a fixed order:
    /// package, then tools, then the configuration again.
    /// </summary>
    private async Task<IRuntimeInstallation> AdaptCoreAsync(RuntimePackage package, CancellationToken ct)
    {
        if (package.Flavor != Configuration.BuildFlavor) throw new InvalidDataException("La instalación no corresponde al flavor del paquete.");
        // A fork's tools ship inside the selected package. Upstream tools stay in the bundle.
        var tools = IsFork ? package.Directory : _bundle;
        await BrowserFailureDiagnostics.AtAsync(BrowserFailureStage.SelectedEngineVerification, () => package.Verify(ct)).ConfigureAwait(false);
        await BrowserFailureDiagnostics.AtAsync(BrowserFailureStage.BundledToolsVerification, () => _services.VerifyTools(tools, IsFork, ct)).ConfigureAwait(false);
        CheckConfiguration(ct);
        return new RuntimeInstallation(this, package, tools);
    }
    // The temporary tree the fork publishes over TEMP/TMP stays inside the
    // profile directory (never the shared per-user %TEMP%).
    public const string BrowserTempDirectoryName = "browser-temp";

    /// <summary>
    /// Keeps the runtime itself, so each launch uses the runtime's current services and re-checks
    /// its configuration.
    /// </summary>
    private sealed class RuntimeInstallation(BrowserRuntime runtime, RuntimePackage package, string tools) : IRuntimeInstallation
    {
        public string Version => package.Version;
        public string Revision => package.Revision;
        public string Directory => package.Directory;
        public string ExtensionDirectory => LocalPaths.Within(tools, "extension");
        public string SigningHostExecutable => LocalPaths.Within(tools, "signing-host/CalnoDex.SigningHost.exe");
        public Task LaunchAsync(LocalProfile profile, bool incognito, bool openWorkspaces = false, CancellationToken ct = default)
        {
            return LaunchCoreAsync(profile, incognito, openWorkspaces, false, ct);
        }

        public Task LaunchSigningAsync(LocalProfile profile, CancellationToken ct = default)
        {
            return LaunchCoreAsync(profile, false, false, true, ct);
        }
        /// <summary>
        /// The URL goes through the same reader used for the command-line pair, and the result is
        /// added after the profile's arguments.
        /// </summary>
        public Task LaunchUrlAsync(LocalProfile profile, string url, CancellationToken ct = default)
        {
            // Browsing is usage of the already-verified local browser, not a
            // new activation surface: profile guards and argument rules are
            // unchanged, and the launch reuses the same path.
            return LaunchCoreAsync(profile, false, false, false, ct, WindowsIntegrationPlan.ReadWindowsUrlArgument(["--windows-url", url]));
        }
        /// <summary>
        /// Everything checked during adaptation is checked again here because files may have
        /// changed since. The platform check and profile preparation come only after verification
        /// passes.
        /// </summary>
        private async Task LaunchCoreAsync(LocalProfile profile, bool incognito, bool openWorkspaces, bool signing, CancellationToken ct, string? navigation = null)
        {
            runtime.CheckConfiguration(ct);
            ProfileStore.Validate(profile);
            await BrowserFailureDiagnostics.AtAsync(BrowserFailureStage.SelectedEngineVerification, () => package.Verify(ct)).ConfigureAwait(false);
            await BrowserFailureDiagnostics.AtAsync(BrowserFailureStage.BundledToolsVerification, () => runtime._services.VerifyTools(tools, runtime.IsFork, ct)).ConfigureAwait(false);
            runtime.CheckConfiguration(ct);
            if (!runtime._services.IsWindows()) throw new PlatformNotSupportedException("El navegador incluido es para Windows x64. No se inicia otro navegador.");
            var prepared = await BrowserFailureDiagnostics.AtAsync(BrowserFailureStage.ProfilePreparation, () => runtime._services.ProfileSafetyFactory().PrepareAsync(new(runtime.ProfileDirectory, profile, incognito ? ProfileLaunchMode.Private : ProfileLaunchMode.Normal), true, ct)).ConfigureAwait(false);
            try
            {
                // A cancelled preparation becomes OperationCanceledException. Any other state
                // other than Prepared, or a missing lease, throws with the report's code.
                if (prepared.Report.State == ProfileSafetyState.Cancelled) throw new OperationCanceledException(ct);
                if (prepared.Report.State != ProfileSafetyState.Prepared || prepared.Lease is null) throw new ProfileSafetyException(prepared.Report.Code);
                BrowserAppearanceLease? appearance = null;
                // Private launches skip extension validation and the appearance theme.
                if (!incognito)
                {
                    ExtensionLaunchContract.ValidateDirectory(ExtensionDirectory);
                    var appearanceCandidate = LocalPaths.Within(ExtensionDirectory, "appearance-theme");
                    // The appearance theme is used only for upstream builds, and only when its
                    // folder exists.
                    if (!runtime.IsFork && System.IO.Directory.Exists(appearanceCandidate)) appearance = await runtime._services.PrepareAppearance(appearanceCandidate, ct).ConfigureAwait(false);
                }
                // Disposed when the try block ends, after the process has been started or an
                // exception has been thrown.
                using var appearanceLease = appearance;
                var start = new ProcessStartInfo(LocalPaths.Within(package.Directory, "chromium/chrome.exe")) { UseShellExecute = false, WorkingDirectory = package.Directory };
                // Signing and URL launches always pass false for workspaces, whatever
                // openWorkspaces says.
                foreach (var argument in await prepared.Lease.GetArgumentsAsync(ExtensionDirectory, signing || navigation is not null ? false : openWorkspaces, ct).ConfigureAwait(false))
                {
                    // The fork brings its own extension loading and start
                    // pages, so those arguments are skipped for it.
                    if (runtime.IsFork && (argument.StartsWith("--load-extension=", StringComparison.Ordinal) || ExtensionLaunchContract.IsInitialPageArgument(argument))) continue;
                    // A signing or URL launch owns the initial page: a profile
                    // whose browser was left on other pages must not reopen
                    // them beside this window.
                    if (signing || navigation is not null) { if (ExtensionLaunchContract.IsInitialPageArgument(argument)) continue; }
                    // Only upstream can have an appearance lease. For example,
                    // "--load-extension=A" becomes "--load-extension=A," followed by the full path
                    // of the appearance folder.
                    start.ArgumentList.Add(appearance is not null && argument.StartsWith("--load-extension=", StringComparison.Ordinal) ? argument + "," + Path.GetFullPath(appearance.Directory) : argument);
                }
                // The signing page is added after all profile arguments, and initial-page
                // arguments were already dropped.
                if (signing) start.ArgumentList.Add("https://signing.example/firmar");
                if (navigation is not null) start.ArgumentList.Add(navigation);
                if (runtime.IsFork)
                {
                    // The product's temporary files stay inside its profile,
                    // not the shared per-user %TEMP%.
                    var profileTemp = Path.Combine(runtime.ProfileDirectory, BrowserTempDirectoryName);
                    // The folder is created before RejectLink runs, so the check sees the real
                    // path. If it is a link, the check throws before TEMP and TMP are set.
                    System.IO.Directory.CreateDirectory(profileTemp);
                    LocalPaths.RejectLink(profileTemp);
                    start.Environment["TEMP"] = profileTemp;
                    start.Environment["TMP"] = profileTemp;
                }
                // Launch is the last step: nothing above can start the
                // process, only throw or return here.
                ct.ThrowIfCancellationRequested();
                // This is the only line that starts a process. The finally block still disposes
                // the prepared lease after it runs.
                BrowserFailureDiagnostics.At(BrowserFailureStage.ProcessStart, () => { runtime._services.StartProcess(start); return true; });
            }
            finally { prepared?.Dispose(); }
        }
    }
}
