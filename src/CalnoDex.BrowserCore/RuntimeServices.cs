/*
 * Gathers the replaceable operations that locate, update and re-check a Chromium runtime before a
 * URL is opened, with defaults wired to the updaters and tests supplying their own through init.
 * Each runtime is described as a RuntimePackage whose Verify callback re-checks, when called
 * later, that the selection made earlier still holds, and throws InvalidDataException if it
 * changed. Product packages compare directory and archive digest. Upstream packages compare
 * version, revision and directory against both the cached selection and the installed files.
 * VerifyToolsAsync checks the bundled signing host, and for upstream packages also checks that
 * every file under signing-host is listed in the manifest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CalnoDex.BrowserCore;

/// <summary>
/// Describes one selected runtime; Verify is not run on construction, so callers invoke it again
/// right before launching to catch a selection that changed in between.
/// </summary>
internal sealed record RuntimePackage(
    string Flavor,
    string Directory,
    string Version,
    string? Revision,
    Func<CancellationToken, Task> Verify);

/// <summary>
/// Injectable boundary for the side-effecting URL-open workflow. Ordinary tests
/// replace each member.
/// </summary>
internal sealed class RuntimeServices
{
    internal string? ProfileDirectoryOverride { get; init; }

    /// <summary>
    /// The archive digest is captured now, so a later call to Verify fails if the updater's current
    /// installation is missing, sits in another directory, or carries a different digest, even when
    /// the version is the same.
    /// </summary>
    private static RuntimePackage ProductPackage(ProductUpdater updater, ProductInstallation installation)
    {
        string version = installation.Release.ProductVersion;
        string revision = installation.Release.ChromiumPosition;
        string digest = installation.Release.ArchiveSha256;
        return new("calnodex-chromium-fork", installation.Directory, version, revision,
            async ct =>
            {
                ct.ThrowIfCancellationRequested();
                ProductInstallation? current = await updater.CurrentAsync(ct).ConfigureAwait(false);
                if (current is null || current.Directory != installation.Directory
                    || current.Release.ArchiveSha256 != digest)
                {
                    throw new InvalidDataException(
                        "La selección del producto cambió. Vuelve a comprobar antes de abrir.");
                }
            });
    }

    /// <summary>
    /// The returned package carries the same verify closure it has just run, so the check is done
    /// once at creation and can be repeated at launch.
    /// </summary>
    internal static async Task<RuntimePackage> StockPackageAsync(
        string bundle, BrowserInstallation installation, CancellationToken ct, string? cacheDirectory = null)
    {
        // When no cache is given, the updater's default cache is the one compared against.
        cacheDirectory ??= BrowserUpdater.CacheDirectory;
        string directory = installation.InstallationDirectory;
        Func<CancellationToken, Task> verify = async token =>
        {
            BrowserInstallation selected = await BrowserUpdater.CurrentAsync(
                    bundle, cacheDirectory, token)
                .ConfigureAwait(false);
            BrowserInstallation current = await BrowserInstallation.VerifyAsync(
                    directory, token)
                .ConfigureAwait(false);
            // Version and revision must match both the selected entry and the files on disk; only
            // the directory is compared ignoring case.
            if (current.Version != installation.Version
                || current.Revision != installation.Revision
                || selected.Version != installation.Version
                || selected.Revision != installation.Revision
                || !string.Equals(selected.InstallationDirectory, directory,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "La selección upstream cambió. Vuelve a comprobar antes de abrir.");
            }
        };
        // Running verify before returning means a package is never handed out for an installation
        // that already disagrees with the selection.
        await verify(ct).ConfigureAwait(false);
        return new("chromium-upstream", directory, installation.Version,
            installation.Revision, verify);
    }

    internal Func<bool> ProductPinConfigured { get; init; } =
        () => new ProductUpdateVerifier().IsConfigured;
    internal Func<bool> IsWindows { get; init; } = OperatingSystem.IsWindows;
    internal Func<ProfileSafety> ProfileSafetyFactory { get; init; } = () => new();
    internal Func<string, CancellationToken, Task<BrowserAppearanceLease>>
        PrepareAppearance { get; init; } = BrowserAppearanceCache.PrepareAsync;
    /// <summary>
    /// The Process handle is disposed at once, while the browser keeps running; a null from
    /// Process.Start, meaning no new process was started, is turned into an exception.
    /// </summary>
    internal Action<ProcessStartInfo> StartProcess { get; init; } = start =>
    {
        using Process process = Process.Start(start)
            ?? throw new InvalidOperationException("Windows no pudo iniciar Chromium.");
    };
    internal Func<string, CancellationToken, Task<RuntimePackage>>
        StockCurrent { get; init; } = async (bundle, ct) =>
    {
        BrowserInstallation installation = await BrowserUpdater.CurrentAsync(
                bundle, ct)
            .ConfigureAwait(false);
        return await StockPackageAsync(bundle, installation, ct)
            .ConfigureAwait(false);
    };
    internal Func<string, IProgress<string>, CancellationToken, Task<RuntimePackage>>
        StockUpdate { get; init; } = async (bundle, progress, ct) =>
    {
        BrowserInstallation installation = await BrowserUpdater.UpdateAsync(
                bundle, progress, ct)
            .ConfigureAwait(false);
        return await StockPackageAsync(bundle, installation, ct)
            .ConfigureAwait(false);
    };
    /// <summary>
    /// Yields null rather than throwing when the updater has no current installation, so callers
    /// can treat a missing product as absent.
    /// </summary>
    internal Func<ProductUpdatePolicy, CancellationToken, Task<RuntimePackage?>> ProductCurrent { get; init; } =
        async (policy, ct) =>
        {
            ProductUpdater updater = new(policy, ProductUpdater.DefaultCacheDirectory(policy));
            ProductInstallation? installation = await updater.CurrentAsync(ct).ConfigureAwait(false);
            return installation is null ? null : ProductPackage(updater, installation);
        };
    internal Func<string, ProductUpdatePolicy, CancellationToken, Task<RuntimePackage>>
        ProductBundle { get; init; } = (bundle, policy, ct) => LocalProductBundle.CurrentAsync(
            bundle, policy, new ProductUpdateVerifier(), ct);
    internal Func<ProductUpdatePolicy, Uri, CancellationToken, Task<RuntimePackage>> ProductUpdate { get; init; } =
        async (policy, feed, ct) =>
        {
            ProductUpdater updater = new(policy, ProductUpdater.DefaultCacheDirectory(policy));
            ProductInstallation installation = await updater.UpdateAsync(feed, ct).ConfigureAwait(false);
            return ProductPackage(updater, installation);
        };
    internal Func<string, bool, CancellationToken, Task> VerifyTools { get; init; } = VerifyToolsAsync;

    /// <summary>
    /// For the fork, only the signing host executable is validated. Upstream packages also have the
    /// host checked against the strictly parsed browser-manifest.json, and every file under
    /// signing-host must be listed there.
    /// </summary>
    private static async Task VerifyToolsAsync(string directory, bool fork, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        BrowserRuntimeConfiguration.NoLinkAncestors(directory);
        if (fork)
        {
            BrowserInstallation.ValidateExecutable(
                LocalPaths.Within(directory, "signing-host/CalnoDex.SigningHost.exe"));
            return;
        }
        await BrowserInstallation.VerifyAsync(directory, ct).ConfigureAwait(false);
        using JsonDocument document = LocalPaths.ParseStrict(
            await File.ReadAllBytesAsync(
                LocalPaths.Within(directory, "browser-manifest.json"), ct).ConfigureAwait(false));
        PackageManifest manifest = JsonSerializer.Deserialize<PackageManifest>(
            document.RootElement, LocalPaths.JsonOptions)!;
        HashSet<string> known = manifest.Files.Select(f => f.Name).ToHashSet(StringComparer.Ordinal);
        // Checked before walking the tree, so a manifest that omits the host fails with its own
        // message.
        if (!known.Contains("signing-host/CalnoDex.SigningHost.exe"))
        { throw new InvalidDataException("Falta el host incorporado en el inventario del paquete."); }
        VerifyInventory(LocalPaths.Within(directory, "signing-host"));
        BrowserInstallation.ValidateExecutable(LocalPaths.Within(directory, "signing-host/CalnoDex.SigningHost.exe"));

        // Walks signing-host recursively, rejecting link ancestors and linked files at each level,
        // so nothing outside the directory can be reached through a link.
        void VerifyInventory(string root)
        {
            BrowserRuntimeConfiguration.NoLinkAncestors(root);
            foreach (string file in Directory.EnumerateFiles(root))
            {
                ct.ThrowIfCancellationRequested();
                LocalPaths.RejectLink(file);
                // Paths are made relative to the package root and use forward slashes to match
                // manifest names, so directory\signing-host\CalnoDex.SigningHost.exe becomes
                // "signing-host/CalnoDex.SigningHost.exe"; matching is ordinal, so case
                // differences are rejected.
                if (!known.Contains(Path.GetRelativePath(directory, file).Replace('\\', '/')))
                    throw new InvalidDataException("Herramientas incorporadas no registradas.");
            }
            foreach (string child in Directory.EnumerateDirectories(root)) VerifyInventory(child);
        }
    }
}
