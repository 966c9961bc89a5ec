/*
 * Copies a theme directory's manifest.json into a cache folder named by the SHA-256 of its bytes
 * and hands back a lease that keeps that copy open. PrepareUncheckedAsync checks the source and
 * cache paths for links and publishes the manifest through a temporary file and a rename. It then
 * rejects any unexpected entry in the cache folder and re-hashes the published file through the
 * same handle it returns. Equal manifests therefore share one folder, and concurrent publishers of
 * the same hash both succeed.
 */
using System.Security.Cryptography;

namespace CalnoDex.BrowserCore;

/// <summary>Publishes one immutable launch manifest for a validated appearance.</summary>
public static class BrowserAppearanceCache
{
    private const long MaxCachedPakBytes = 16 * 1024 * 1024;

    public static string DefaultDirectory => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "CalnoDexBrowser", "Appearance");

    public static Task<BrowserAppearanceLease> PrepareAsync(string sourceDirectory,
        CancellationToken ct = default)
        => PrepareCoreAsync(sourceDirectory, DefaultDirectory, OperatingSystem.IsWindows(), ct);

    internal static Task<BrowserAppearanceLease> PrepareCoreAsync(string sourceDirectory, string cacheRoot,
        bool windows, CancellationToken ct) => BrowserFailureDiagnostics.AtAsync(
        BrowserFailureStage.ThemeCache, () => PrepareUncheckedAsync(sourceDirectory, cacheRoot, windows, ct));

    private static async Task<BrowserAppearanceLease> PrepareUncheckedAsync(string sourceDirectory,
        string cacheRoot, bool windows, CancellationToken ct)
    {
        if (!windows) throw new PlatformNotSupportedException("appearance-windows-required");
        ct.ThrowIfCancellationRequested();
        BrowserFailureDiagnostics.At(BrowserFailureStage.ThemeSource,
            () => { BrowserRuntimeConfiguration.NoLinkAncestors(sourceDirectory); ExtensionLaunchTheme.ValidateDirectory(sourceDirectory); return true; });
        var sourceManifest = LocalPaths.Within(sourceDirectory, "manifest.json");
        await using var input = new FileStream(sourceManifest, FileMode.Open, FileAccess.Read, FileShare.Read,
            8192, true);
        // Only manifests of 1 to 8192 bytes are accepted, so the whole file is read into memory at
        // once.
        if (input.Length is <= 0 or > 8192)
            throw new InvalidDataException("appearance-source-invalid");
        var data = new byte[input.Length];
        await input.ReadExactlyAsync(data, ct);
        // Lowercase hex of the 32-byte digest gives a 64-character folder name that Within accepts
        // as a single segment.
        var hash = Convert.ToHexStringLower(SHA256.HashData(data));
        cacheRoot = Path.GetFullPath(cacheRoot);
        BrowserRuntimeConfiguration.NoLinkAncestors(cacheRoot);
        ExtensionLaunchContract.LoadDirectoryArgument(cacheRoot);
        Directory.CreateDirectory(cacheRoot);
        // Repeated after creating the root, so a link placed on the path between the first check
        // and creation is still refused.
        BrowserRuntimeConfiguration.NoLinkAncestors(cacheRoot);
        var destination = LocalPaths.Within(cacheRoot, hash);
        if (File.Exists(destination)) throw new InvalidDataException("appearance-cache-not-directory");
        Directory.CreateDirectory(destination);
        BrowserRuntimeConfiguration.NoLinkAncestors(destination);
        var manifest = LocalPaths.Within(destination, "manifest.json");
        if (!File.Exists(manifest))
        {
            // The manifest is written completely to this temporary name first, so the move below
            // publishes a whole file and readers of manifest.json never see a partial one.
            var temporary = LocalPaths.Within(cacheRoot, ".manifest-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 8192, true))
                {
                    await output.WriteAsync(data, ct);
                    await output.FlushAsync(ct);
                    // Flush(true) also asks the operating system to write the bytes to disk before
                    // the rename publishes them.
                    output.Flush(true);
                }
                ct.ThrowIfCancellationRequested();
                try { File.Move(temporary, manifest); }
                catch (IOException) when (File.Exists(manifest)) { /* Another process published the same hash. */ }
            }
            finally
            {
                // Removes temporary files left by a failed write, a cancellation or a lost publish
                // race. The link check keeps the delete on the temporary file itself.
                if (File.Exists(temporary)) { LocalPaths.RejectLink(temporary); File.Delete(temporary); }
            }
        }
        foreach (var entry in Directory.EnumerateFileSystemEntries(destination))
        {
            LocalPaths.RejectLink(entry);
            var name = Path.GetFileName(entry);
            // Any name besides these two, any directory, or any file above 16 MiB makes the whole
            // cache folder invalid.
            if (name is not ("manifest.json" or "Cached Theme.pak") || !File.Exists(entry)
                || new FileInfo(entry).Length > MaxCachedPakBytes)
                throw new InvalidDataException("appearance-cache-unexpected-file");
        }
        var lease = new FileStream(manifest, FileMode.Open, FileAccess.Read, FileShare.Read, 8192, true);
        try
        {
            // The file is re-hashed through the same handle that is returned, so the bytes checked
            // are the bytes the lease keeps open.
            if (lease.Length != data.Length) throw new InvalidDataException("appearance-cache-changed");
            var stored = await SHA256.HashDataAsync(lease, ct);
            if (!CryptographicOperations.FixedTimeEquals(stored, Convert.FromHexString(hash)))
                throw new InvalidDataException("appearance-cache-changed");
            lease.Position = 0;
            ct.ThrowIfCancellationRequested(); // Never hand an already invalidated caller lease to the launcher.
            return new BrowserAppearanceLease(destination, lease);
        }
        catch { lease.Dispose(); throw; }
    }
}

/// <summary>Keeps the validated generated manifest stable until Chromium releases the directory.</summary>
public sealed class BrowserAppearanceLease : IDisposable
{
    /// <summary>
    /// Opened with FileShare.Read, so while it is open no other handle can write to or delete
    /// manifest.json.
    /// </summary>
    private readonly FileStream _manifest;

    public string Directory { get; }

    internal BrowserAppearanceLease(string directory, FileStream manifest)
    {
        Directory = directory;
        _manifest = manifest;
    }

    public void Dispose() => _manifest.Dispose();
}
