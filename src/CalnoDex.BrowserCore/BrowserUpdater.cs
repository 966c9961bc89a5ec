/*
 * Keeps a Chromium engine for Windows x64 in an engines folder under the profile store directory,
 * and picks which installation to run. CurrentAsync reads selected.json, verifies the cached
 * revision it names, and returns that revision only when it is at least as new as the verified
 * bundle. UpdateAsync holds an exclusive lock file and asks the public Chromium snapshot storage
 * for the latest revision. It then downloads and checks the archive in a staging folder, extracts
 * it, copies in the bundle's extension files and writes a manifest. Finally it moves the result to
 * a folder named by revision, and only then rewrites selected.json.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalnoDex.BrowserCore;

public static class BrowserUpdater
{
    /// <summary>
    /// Archive cap of 700 MiB (734,003,200 bytes). The size in the metadata must not exceed it, and
    /// the download stops as soon as it passes that declared size.
    /// </summary>
    public const long MaxArchiveBytes = 700L * 1_048_576;
    /// <summary>
    /// Cap on the sum of declared uncompressed entry sizes during extraction, 2500 MiB. Each entry
    /// is also limited to 1,000,000,000 bytes.
    /// </summary>
    public const long MaxExpandedBytes = 2500L * 1_048_576;
    /// <summary>
    /// Deadline for a whole update, linked with the caller's token. The HttpClient has no timeout
    /// of its own, so this one limit covers the lock wait, every request and the extraction
    /// together.
    /// </summary>
    public static readonly TimeSpan OverallUpdateTimeout = TimeSpan.FromMinutes(20);
    public static string CacheDirectory => Path.Combine(ProfileStore.DefaultDirectory, "engines");

    /// <summary>
    /// Compares as numbers, not as text: "1300000" against "999999" gives a positive result,
    /// although an ordinal string compare would order them the other way. Both values are
    /// validated, so a malformed one throws instead of being ordered.
    /// </summary>
    public static int CompareRevisions(string left, string right)
        => Revision(left).CompareTo(Revision(right));

    public static Task<BrowserInstallation> CurrentAsync(
        string bundle,
        CancellationToken ct = default) => CurrentAsync(bundle, CacheDirectory, ct);

    /// <summary>
    /// Overload that takes an explicit cache folder. The whole lookup is tagged as the engine
    /// selection stage for failure diagnostics.
    /// </summary>
    internal static Task<BrowserInstallation> CurrentAsync(
        string bundle,
        string cacheDirectory,
        CancellationToken ct = default) => BrowserFailureDiagnostics.AtAsync(
        BrowserFailureStage.EngineSelection,
        () => CurrentCoreAsync(bundle, cacheDirectory, ct));

    private static async Task<BrowserInstallation> CurrentCoreAsync(
        string bundle,
        string cacheDirectory,
        CancellationToken ct)
    {
        var original = await BrowserFailureDiagnostics.AtAsync(
            BrowserFailureStage.BundleVerification,
            () => BrowserInstallation.VerifyAsync(bundle, ct))
            .ConfigureAwait(false);
        // With no selected.json, the verified bundle is used. A link at that path is rejected
        // before the existence check.
        string selection = LocalPaths.Within(cacheDirectory, "selected.json");
        RejectDanglingLink(selection);
        if (!File.Exists(selection)) return original;
        await using var file = new FileStream(
            selection, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        // Reads at most 1000 bytes; a larger file throws rather than being truncated.
        byte[] bytes = await ReadBoundedAsync(file, 1000, ct).ConfigureAwait(false);
        using var selected = LocalPaths.ParseStrict(bytes);
        // The selection must be exactly {"revision": "<digits>"}. Any extra key, a missing key or
        // a non-string value is treated as alteration.
        if (selected.RootElement.ValueKind != JsonValueKind.Object
            || selected.RootElement.EnumerateObject().Count() != 1
            || !selected.RootElement.TryGetProperty("revision", out var value)
            || value.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("Selección de motor alterada.");
        string revision = value.GetString()!;
        // Validates the revision as 5–10 digits before it is used as a folder name under the
        // cache.
        _ = Revision(revision);
        var installed = await BrowserFailureDiagnostics.AtAsync(
            BrowserFailureStage.CachedEngineVerification,
            () => BrowserInstallation.VerifyAsync(
                LocalPaths.Within(cacheDirectory, revision), ct))
            .ConfigureAwait(false);
        // The manifest inside the folder must name the same revision as the folder. A folder
        // copied or renamed under another revision number is therefore refused.
        if (!string.Equals(installed.Revision, revision, StringComparison.Ordinal))
            throw new InvalidDataException("El motor seleccionado no corresponde a su revisión.");
        // Ties go to the cached engine. For example, a cached 1300000 against a bundle at 1310000
        // returns the bundle, and selected.json is left as it is.
        return CompareRevisions(installed.Revision, original.Revision) >= 0
            ? installed : original;
    }

    public static async Task<BrowserInstallation> UpdateAsync(
        string bundle,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
#pragma warning disable CA1416
        // The snapshot path, chrome.exe and the FileVersionInfo version read used below are all
        // Windows-specific.
        if (!OperatingSystem.IsWindows())
#pragma warning restore CA1416
            throw new PlatformNotSupportedException("Actualización para Windows x64.");
        // Redirects are off, so a 3xx answer is not followed and fails the same way as any other
        // non-200 status.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        // There is no per-request timeout here; the overall deadline in UpdateWithClientAsync does
        // the bounding.
        using var http = new HttpClient(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        return await UpdateWithClientAsync(
            bundle, CacheDirectory, http, progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// timeProvider and readVersion replace the system clock and the FileVersionInfo lookup when
    /// given; null keeps the defaults. Returns the newly selected installation, or the current one
    /// when nothing newer is available.
    /// </summary>
    internal static async Task<BrowserInstallation> UpdateWithClientAsync(
        string bundle,
        string cacheDirectory,
        HttpClient http,
        IProgress<string>? progress = null,
        CancellationToken ct = default,
        TimeProvider? timeProvider = null,
        Func<string, string?>? readVersion = null)
    {
        using var timeout = new CancellationTokenSource(
            OverallUpdateTimeout, timeProvider ?? TimeProvider.System);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(
            ct, timeout.Token);
        // From here on, every await observes both the caller's cancellation and the 20-minute
        // deadline.
        ct = deadline.Token;
        ct.ThrowIfCancellationRequested();
        // The lock is held until the method returns, so only one update per cache folder
        // downloads, moves folders or rewrites selected.json at a time. The current engine is read
        // after taking the lock, so a selection made by a finished concurrent update is seen.
        using var locked = await AcquireUpdateLockAsync(cacheDirectory, ct)
            .ConfigureAwait(false);
        var current = await CurrentAsync(bundle, cacheDirectory, ct).ConfigureAwait(false);
        progress?.Report("Consultando el repositorio oficial de Chromium…");
        // LAST_CHANGE holds the newest revision as text; the response is capped at 64 bytes.
        byte[] latest = await GetBoundedAsync(http,
            "https://storage.googleapis.com/chromium-browser-snapshots/Win_x64/LAST_CHANGE",
            64, ct).ConfigureAwait(false);
        string revision = Encoding.UTF8.GetString(latest).Trim();
        // This also validates the fetched text: anything other than 5–10 digits throws here,
        // before the revision is placed in URLs or paths. An equal or older revision returns
        // without a download; for example, latest 1300000 against current 1300000 stops here.
        if (CompareRevisions(revision, current.Revision) <= 0)
        {
            progress?.Report("El motor verificado ya está actualizado; " +
                "no se instalará una revisión anterior.");
            return current;
        }
        string source = "https://storage.googleapis.com/chromium-browser-snapshots/" +
            $"Win_x64/{revision}/chrome-win.zip";
        // The object name is percent-encoded as a single path segment for the JSON metadata
        // endpoint, so its slashes become %2F.
        string encoded = Uri.EscapeDataString($"Win_x64/{revision}/chrome-win.zip");
        byte[] metadataBytes = await GetBoundedAsync(http,
            $"https://storage.googleapis.com/storage/v1/b/chromium-browser-snapshots/o/{encoded}",
            65536, ct).ConfigureAwait(false);
        using var metadata = LocalPaths.ParseStrict(metadataBytes);
        // The metadata gives size as a string; NumberStyles.None rejects signs, spaces and group
        // separators.
        long size = long.Parse(metadata.RootElement.GetProperty("size").GetString()!,
            NumberStyles.None, CultureInfo.InvariantCulture);
        string generation = metadata.RootElement.GetProperty("generation").GetString()!;
        byte[] expectedMd5 = Convert.FromBase64String(
            metadata.RootElement.GetProperty("md5Hash").GetString()!);
        // Size must lie in 1024..MaxArchiveBytes. Generation must be 1–25 digits, because it is
        // appended to the download URL. md5Hash must decode to 16 bytes.
        if (size is < 1024 or > MaxArchiveBytes
            || !Regex.IsMatch(generation, @"\A[0-9]{1,25}\z") || expectedMd5.Length != 16)
            throw new InvalidDataException("Metadatos de descarga no válidos.");
        // Each update gets its own random staging folder inside the cache, which the finally block
        // removes whatever the outcome.
        string staging = LocalPaths.Within(cacheDirectory, "staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            string archive = Path.Combine(staging, "engine.zip");
            // Pinning the generation requests the exact object version that the metadata
            // describes, so the size and MD5 checks refer to the same object.
            using (var response = await http.GetAsync(
                source + "?generation=" + generation, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false))
            {
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new IOException("No se pudo descargar la revisión oficial.");
                await using (var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                await using (var output = new FileStream(
                    archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
                {
                    var buffer = new byte[131072];
                    long total = 0;
                    int lastPercent = -1;
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        total += read;
                        // The total is checked before each write, so bytes past the declared size
                        // are never written to disk.
                        if (total > size)
                            throw new InvalidDataException("Descarga mayor de lo declarado.");
                        await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        // Progress is reported only when the whole percent changes. For example,
                        // 52,428,800 of 209,715,200 bytes gives 25, and later reads that still
                        // give 25 are skipped.
                        int percent = (int)(total * 100 / size);
                        if (percent != lastPercent)
                        {
                            progress?.Report($"Descargando Chromium: {percent}%");
                            lastPercent = percent;
                        }
                    }
                    // A stream that ends early fails here instead of leaving a short archive.
                    if (total != size)
                        throw new InvalidDataException("Descarga incompleta.");
                }
            }
            byte[] actualMd5;
            await using (var digest = File.OpenRead(archive))
                actualMd5 = await MD5.HashDataAsync(digest, ct).ConfigureAwait(false);
            // MD5 ties the file to the storage metadata. The SHA-256 computed next is the value
            // the manifest records for the archive.
            if (!CryptographicOperations.FixedTimeEquals(actualMd5, expectedMd5))
                throw new InvalidDataException(
                    "La descarga no coincide con Google Cloud Storage.");
            string sha256;
            await using (var digest = File.OpenRead(archive))
                sha256 = Convert.ToHexStringLower(
                    await SHA256.HashDataAsync(digest, ct).ConfigureAwait(false));
            progress?.Report("Extrayendo y verificando el navegador completo…");
            string destination = Path.Combine(staging, "distribution");
            Directory.CreateDirectory(destination);
            // Entries land in staging/distribution/chromium, and ExtractAsync checks chrome.exe
            // there.
            await ExtractAsync(archive, destination, ct).ConfigureAwait(false);
            string executable = LocalPaths.Within(destination, "chromium/chrome.exe");
            // The file version of chrome.exe becomes the manifest version; a null result aborts
            // the update.
            string? version = readVersion == null
                ? FileVersionInfo.GetVersionInfo(executable).FileVersion
                : readVersion(executable);
            if (version == null) throw new InvalidDataException(
                "No se pudo identificar la versión Windows.");
            // The bundle's extension files are added to the new engine before hashing, so the
            // manifest covers them.
            await BrowserFailureDiagnostics.AtAsync(
                BrowserFailureStage.UpdateExtensionCopy,
                () => CopyExtensionAsync(bundle, destination, ct))
                .ConfigureAwait(false);
            // Records every file under the distribution with its forward-slash relative path,
            // SHA-256 and length, and refuses links. browser-manifest.json is written after this
            // loop, so it is not in the list.
            var files = new List<PackageFile>();
            foreach (string file in Directory.EnumerateFiles(
                destination, "*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                LocalPaths.RejectLink(file);
                await using var digest = File.OpenRead(file);
                files.Add(new PackageFile(Path.GetRelativePath(destination, file)
                    .Replace('\\', '/'), Convert.ToHexStringLower(
                    await SHA256.HashDataAsync(digest, ct).ConfigureAwait(false)), digest.Length));
            }
            var manifest = new PackageManifest(version, revision, source, sha256, files);
            await File.WriteAllBytesAsync(
                Path.Combine(destination, "browser-manifest.json"),
                JsonSerializer.SerializeToUtf8Bytes(manifest, LocalPaths.JsonOptions), ct)
                .ConfigureAwait(false);
            // The staged folder is verified against its fresh manifest before anything outside
            // staging changes.
            var verified = await BrowserInstallation.VerifyAsync(destination, ct)
                .ConfigureAwait(false);
            string finalDirectory = LocalPaths.Within(cacheDirectory, revision);
            // An existing folder for this revision is reused once its own manifest names the same
            // revision. The staged copy is then discarded along with the staging folder.
            if (Directory.Exists(finalDirectory))
            {
                verified = await BrowserInstallation.VerifyAsync(finalDirectory, ct)
                    .ConfigureAwait(false);
                if (!string.Equals(verified.Revision, revision, StringComparison.Ordinal))
                    throw new InvalidDataException(
                        "La revisión instalada no coincide con su carpeta.");
            }
            else
            {
                // Last cancellation point before the move. After the move, the new folder stays in
                // the cache even if a later step fails.
                ct.ThrowIfCancellationRequested();
                Directory.Move(destination, finalDirectory);
                verified = await BrowserInstallation.VerifyAsync(finalDirectory, ct)
                    .ConfigureAwait(false);
            }
            // Repeats the no-rollback rule on the installation that will actually be selected.
            if (CompareRevisions(verified.Revision, current.Revision) <= 0)
                throw new InvalidDataException("No se permite retroceder el motor.");
            // The selection is written only for a folder that has just passed verification.
            await SelectRevisionAsync(cacheDirectory, revision, ct).ConfigureAwait(false);
            progress?.Report(
                "Motor actualizado. Se usará al abrir una nueva instancia; " +
                "las ventanas abiertas no se modifican.");
            return verified;
        }
        finally
        {
            // The staging folder is removed on success and on failure. After a successful move,
            // only the downloaded archive and the folder itself remain in it.
            CleanupStaging(staging);
        }
    }

    /// <summary>
    /// Copies every extension/ entry listed in the verified bundle manifest to the same relative
    /// path under destination. Length is checked before the copy, and length plus SHA-256 after it,
    /// against the bundle manifest. The bundle is verified again at the end, so a change made
    /// during the copy fails the update.
    /// </summary>
    internal static async Task CopyExtensionAsync(
        string bundle,
        string destination,
        CancellationToken ct)
    {
        var source = await BrowserInstallation.VerifyAsync(bundle, ct).ConfigureAwait(false);
        foreach (var entry in source.Files.Where(
            f => f.Name.StartsWith("extension/", StringComparison.Ordinal)))
        {
            ct.ThrowIfCancellationRequested();
            string input = LocalPaths.Within(source.InstallationDirectory, entry.Name);
            string target = LocalPaths.Within(destination, entry.Name);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using (var read = File.OpenRead(input))
            await using (var write = new FileStream(
                target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
            {
                if (read.Length != entry.Size)
                    throw new InvalidDataException("Recurso de extensión alterado durante la copia.");
                await read.CopyToAsync(write, ct).ConfigureAwait(false);
            }
            await using var copied = File.OpenRead(target);
            if (copied.Length != entry.Size
                || !CryptographicOperations.FixedTimeEquals(
                    await SHA256.HashDataAsync(copied, ct).ConfigureAwait(false),
                    Convert.FromHexString(entry.Sha256)))
                throw new InvalidDataException("Recurso de extensión alterado durante la copia.");
        }
        _ = await BrowserInstallation.VerifyAsync(bundle, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens .update.lock with FileShare.None; the open stream is the lock, and it is released when
    /// the caller disposes it. Sharing failures are retried every 250 ms until 600,000 ms of
    /// waiting (2400 attempts), then reported as an update already in progress.
    /// </summary>
    internal static async Task<FileStream> AcquireUpdateLockAsync(
        string cacheDirectory,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(cacheDirectory);
        string path = LocalPaths.Within(cacheDirectory, ".update.lock");
        for (int waited = 0; ; waited += 250)
        {
            ct.ThrowIfCancellationRequested();
            // Checked on every attempt, so a link placed at the lock path is never opened.
            RejectDanglingLink(path);
            try
            {
                return new FileStream(
                    path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException) when (waited < 600_000)
            {
                await Task.Delay(250, ct).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                throw new IOException(
                    "Ya hay una actualización en curso; repítela cuando termine.", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access denial is not retried.
                throw new IOException("No se puede bloquear la actualización.", ex);
            }
        }
    }

    /// <summary>
    /// LinkTarget is non-null for a symbolic link or junction whether or not its target exists. A
    /// path that does not exist gives null and passes.
    /// </summary>
    internal static void RejectDanglingLink(string path)
    {
        if (new FileInfo(path).LinkTarget != null)
            throw new InvalidDataException(
                "No se permiten enlaces en archivos de actualización.");
    }

    /// <summary>
    /// Downloads a small response into memory. A declared Content-Length above the limit fails
    /// early. When that header is absent, the comparison is false and ReadBoundedAsync enforces the
    /// same limit.
    /// </summary>
    private static async Task<byte[]> GetBoundedAsync(
        HttpClient http,
        string url,
        int limit,
        CancellationToken ct)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new IOException("Respuesta no válida del repositorio oficial.");
        if (response.Content.Headers.ContentLength > limit)
            throw new InvalidDataException("Respuesta del repositorio demasiado grande.");
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        return await ReadBoundedAsync(stream, limit, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads into a buffer one byte larger than the limit, so receiving limit + 1 bytes proves the
    /// source is too large without reading further. With limit 64, a 64-byte body is returned,
    /// while a 65th byte throws. Empty input returns an empty array.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(
        Stream stream,
        int limit,
        CancellationToken ct)
    {
        var bytes = new byte[limit + 1];
        int total = 0;
        while (total < bytes.Length)
        {
            int read = await stream.ReadAsync(
                bytes.AsMemory(total, bytes.Length - total), ct).ConfigureAwait(false);
            if (read == 0) break;
            total += read;
        }
        if (total > limit) throw new InvalidDataException("Datos demasiado grandes.");
        return bytes[..total];
    }

    /// <summary>
    /// Writes {"revision":"…"} to a random temporary file and moves it over selected.json with
    /// overwrite, so a failed or cancelled write leaves the previous selection in place. The
    /// finally block deletes any leftover temporary file.
    /// </summary>
    internal static async Task SelectRevisionAsync(
        string cacheDirectory,
        string revision,
        CancellationToken ct)
    {
        _ = Revision(revision);
        string temporary = LocalPaths.Within(cacheDirectory, "selected-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await File.WriteAllBytesAsync(temporary,
                JsonSerializer.SerializeToUtf8Bytes(new { revision }), ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            File.Move(temporary, LocalPaths.Within(cacheDirectory, "selected.json"), true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Errors are swallowed so that cleanup in a finally block does not replace the exception that
    /// ended the update. A folder that cannot be deleted is left behind.
    /// </summary>
    private static void CleanupStaging(string staging)
    {
        try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Copies entries under chrome-win/ into destination/chromium/. It enforces 1–6000 entries,
    /// unique names, per-entry and total size caps and exact lengths, then requires a valid
    /// chromium/chrome.exe.
    /// </summary>
    public static async Task ExtractAsync(string archive, string destination, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        using var zip = ZipFile.OpenRead(archive);
        if (zip.Entries.Count is < 1 or > 6000)
            throw new InvalidDataException("Número de archivos no válido.");
        long total = 0;
        // Case-insensitive, so two entries that differ only in case, which would map to one
        // Windows file, count as duplicates.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            string raw = entry.FullName;
            // The upper 16 bits of the external attributes hold Unix mode bits, where the file
            // type 0xA000 marks a symbolic link.
            int mode = (entry.ExternalAttributes >> 16) & 0xF000;
            if (!raw.StartsWith("chrome-win/", StringComparison.Ordinal)
                || mode == 0xA000)
                throw new InvalidDataException("ZIP con estructura o enlaces no válidos.");
            // The archive root and interactive_ui_tests.exe are skipped and do not count toward
            // the size total.
            if (raw == "chrome-win/" || raw == "chrome-win/interactive_ui_tests.exe")
                continue;
            // For example, chrome-win/locales/ becomes chromium/locales, and chrome-win/chrome.exe
            // becomes chromium/chrome.exe.
            string relative = "chromium/" + raw["chrome-win/".Length..].TrimEnd('/');
            string target = LocalPaths.Within(destination, relative);
            // Sizes come from the ZIP entry headers, and directories add 0.
            if (!names.Add(relative)
                || entry.Length is < 0 or > 1_000_000_000
                || (total += entry.Length) > MaxExpandedBytes)
                throw new InvalidDataException("ZIP duplicado o demasiado grande.");
            if (raw.EndsWith('/'))
                Directory.CreateDirectory(target);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using var input = entry.Open();
                await using var output = new FileStream(target,
                    FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true);
                byte[] buffer = new byte[131072];
                long written = 0;
                int n;
                while ((n = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    // Decompressed bytes are counted against the declared length, so an entry
                    // cannot grow past what it was admitted with in the total.
                    if ((written += n) > entry.Length)
                        throw new InvalidDataException("Archivo extraído mayor de lo declarado.");
                    await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                }
                if (written != entry.Length)
                    throw new InvalidDataException("Archivo extraído incompleto.");
            }
        }
        ct.ThrowIfCancellationRequested();
        BrowserInstallation.ValidateExecutable(
            LocalPaths.Within(destination, "chromium/chrome.exe"));
    }

    /// <summary>
    /// Accepts only 5 to 10 ASCII digits, so the largest value, 9,999,999,999, fits in a ulong.
    /// Null and anything else throw.
    /// </summary>
    internal static ulong Revision(string? value)
    {
        if (!Regex.IsMatch(value ?? "", @"\A[0-9]{5,10}\z"))
            throw new InvalidDataException("Revisión no válida.");
        return ulong.Parse(value!, NumberStyles.None, CultureInfo.InvariantCulture);
    }
}
