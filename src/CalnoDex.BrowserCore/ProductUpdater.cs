/*
 * Downloads, verifies, installs and selects signed product engine packages in a per-policy cache
 * directory, and can roll the selection back. UpdateWithClientAsync takes the update lock and
 * re-verifies the current selection. It then fetches a signed envelope from the pinned origin and
 * rejects sequence or version regressions. Next it streams the archive into a staging folder,
 * checks its size and SHA-256, extracts only signed entries and moves the result to
 * packages/<sequence>. selected.json holds the selected and highest-seen sequence and is rewritten
 * only by SelectAsync, which both callers reach while holding the update lock. Installed packages
 * are always read back through VerifyInstalledAsync.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalnoDex.BrowserCore;

public sealed class ProductUpdater
{
    readonly ProductUpdatePolicy _policy;
    readonly ProductUpdateVerifier _verifier;
    readonly string _cache;
    /// <summary>
    /// camelCase naming makes the serialized selection use the same "selectedSequence" and
    /// "highWaterSequence" names that ReadSelectionAsync requires.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// For example, flavor "x" on channel "stable" resolves to
    /// ProfileStore.DefaultDirectory/product-engines/x/stable, so each flavor and channel pair
    /// keeps separate packages and selection.
    /// </summary>
    public static string DefaultCacheDirectory(ProductUpdatePolicy policy) =>
        Path.Combine(ProfileStore.DefaultDirectory, "product-engines", policy.BuildFlavor, policy.Channel);
    /// <summary>
    /// The public constructor always builds a default ProductUpdateVerifier; the internal overload
    /// lets another verifier be supplied.
    /// </summary>
    public ProductUpdater(ProductUpdatePolicy policy, string cacheDirectory) : this(policy, cacheDirectory, new()) { }
    internal ProductUpdater(ProductUpdatePolicy policy, string cacheDirectory, ProductUpdateVerifier verifier)
    {
        ProductUpdateVerifier.ValidatePolicy(policy);
        _policy = policy;
        // The cache path is made absolute once, so later relative lookups and the ancestor walk in
        // CheckRoot all start from the same full path.
        _cache = Path.GetFullPath(cacheDirectory);
        _verifier = verifier;
        CheckRoot();
    }
    void CheckRoot()
    {
        // Walks from the cache directory up through every parent to the filesystem root, passing
        // each one to LocalPaths.RejectLink.
        for (var current = new DirectoryInfo(_cache); current is not null; current = current.Parent)
        {
            LocalPaths.RejectLink(current.FullName);
        }
    }
    string PathFor(string relative)
    {
        // The ancestor check is repeated on every lookup rather than trusted from construction, so
        // a directory changed after the updater was built is still caught.
        CheckRoot();
        var result = LocalPaths.Within(_cache, relative);
        BrowserUpdater.RejectDanglingLink(result);
        return result;
    }
    /// <summary>
    /// Invariant culture keeps the folder name plain digits, e.g. sequence 12 maps to packages/12.
    /// </summary>
    string PackagePath(long sequence) => PathFor("packages/" + sequence.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// Returns null when no selection file exists; otherwise the selected package is fully
    /// re-verified, and a tampered install throws instead of being returned. No update lock is
    /// taken here.
    /// </summary>
    public async Task<ProductInstallation?> CurrentAsync(CancellationToken ct = default)
    {
        var state = await ReadSelectionAsync(ct).ConfigureAwait(false);
        return state is null ? null : await VerifyInstalledAsync(state.SelectedSequence, ct).ConfigureAwait(false);
    }
    async Task<ProductUpdateSelection?> ReadSelectionAsync(CancellationToken ct)
    {
        var path = PathFor("selected.json"); if (!File.Exists(path)) return null;
        // The selection file is read with a 1024-byte cap before it is parsed.
        using var document = LocalPaths.ParseStrict(await ReadFileAsync(path, 1024, ct).ConfigureAwait(false));
        ProductUpdateVerifier.ExactFields(document.RootElement, "selectedSequence", "highWaterSequence");
        var state = JsonSerializer.Deserialize<ProductUpdateSelection>(document.RootElement, JsonOptions)!;
        // Requires 1 <= selected <= highWater <= FleetReadiness.MaxSequence; selected 3 with
        // highWater 5 passes, selected 6 with highWater 5 throws.
        if (state.SelectedSequence < 1 || state.HighWaterSequence < state.SelectedSequence || state.HighWaterSequence > FleetReadiness.MaxSequence) throw new InvalidDataException("Selección alterada.");
        return state;
    }
    async Task<ProductInstallation> VerifyInstalledAsync(long sequence, CancellationToken ct)
    {
        var directory = PackagePath(sequence);
        var envelope = await ReadFileAsync(LocalPaths.Within(directory, "product-release.json"), ProductUpdateVerifier.MaxManifestBytes, ct).ConfigureAwait(false);
        // The installed copy passes true as the last argument, while the feed check in
        // UpdateWithClientAsync passes false.
        var release = _verifier.Verify(envelope, _policy, DateTimeOffset.UtcNow, true);
        // The sequence inside the signed envelope must equal the folder it was read from, so a
        // valid package copied into another packages/<n> folder is rejected.
        if (release.ReleaseSequence != sequence) throw new InvalidDataException("Release fuera de su carpeta.");
        await VerifyFilesAsync(directory, release, ct).ConfigureAwait(false);
        return new(directory, release);
    }
    public async Task<ProductInstallation> UpdateAsync(Uri feedUri, CancellationToken ct = default)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Actualización de producto Windows x64; usar tests sintéticos en Linux.");
        // Redirects, cookies and automatic decompression are all off; ValidateResponse
        // additionally rejects any response whose request URI or Content-Encoding differs from
        // what was asked.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None };
        // The client timeout is infinite because the 30-minute linked token in
        // UpdateWithClientAsync bounds the whole update instead.
        using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        return await UpdateWithClientAsync(http, feedUri, ct).ConfigureAwait(false);
    }
    internal async Task<ProductInstallation> UpdateWithClientAsync(HttpClient http, Uri feedUri, CancellationToken ct = default)
    {
        if (_policy.Channel == "test") throw new InvalidOperationException("El canal test (prueba interna) no tiene feed ni actualizaciones.");
        if (!_verifier.IsConfigured) throw new InvalidOperationException("No hay clave pública de producción configurada; no se usa Chromium genérico como fallback.");
        // GetLeftPart(Authority) compares scheme, host and port, so a feed on another port or
        // scheme of the same host is refused.
        if (!ProductUpdateVerifier.SafeHttps(feedUri) || feedUri.GetLeftPart(UriPartial.Authority) != _policy.Origin.GetLeftPart(UriPartial.Authority)) throw new InvalidDataException("Feed fuera del origen fijado.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromMinutes(30)); ct = deadline.Token;
        CheckRoot();
        // The lock stays held until the method returns, covering the download, the move and the
        // selection write.
        using var updateLock = await BrowserUpdater.AcquireUpdateLockAsync(_cache, ct).ConfigureAwait(false);
        var state = await ReadSelectionAsync(ct).ConfigureAwait(false);
        // The current install is verified before any network access; if it fails verification the
        // update throws rather than installing over it.
        var current = state is null ? null : await VerifyInstalledAsync(state.SelectedSequence, ct).ConfigureAwait(false);
        using var response = await http.GetAsync(feedUri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        ValidateResponse(response, feedUri, ProductUpdateVerifier.MaxManifestBytes);
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var envelope = await ReadBoundedAsync(stream, ProductUpdateVerifier.MaxManifestBytes, ct).ConfigureAwait(false);
        var release = _verifier.Verify(envelope, _policy, DateTimeOffset.UtcNow, false);
        // Re-serving the already selected release with the same archive digest is a no-op that
        // returns the current installation.
        if (current is not null && release.ReleaseSequence == state!.SelectedSequence && release.ArchiveSha256 == current.Release.ArchiveSha256) return current;
        // Any other release must exceed the high-water mark: with highWater 7, sequence 7 with a
        // new digest or sequence 6 is rejected, and 8 passes this step.
        if (state is not null && release.ReleaseSequence <= state.HighWaterSequence) throw new InvalidDataException("Replay o retroceso de secuencia rechazado.");
        // Product version must strictly increase, while Chromium version and position may stay
        // equal but never go down.
        if (current is not null && (ProductUpdateVerifier.CompareVersions(release.ProductVersion, current.Release.ProductVersion) <= 0 ||
            ProductUpdateVerifier.CompareVersions(release.ChromiumVersion, current.Release.ChromiumVersion) < 0 ||
            BrowserUpdater.CompareRevisions(release.ChromiumPosition, current.Release.ChromiumPosition) < 0))
            throw new InvalidDataException("Retroceso de versión rechazado.");
        // A fresh GUID-named staging folder per attempt keeps concurrent or leftover attempts from
        // sharing files.
        string? staging = PathFor("staging-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
        try
        {
            var archive = LocalPaths.Within(staging, "archive.zip");
            var packageUri = new Uri(release.ArchiveUrl);
            {
                // The inner block disposes the response, network stream and file handle before
                // ZipFile.OpenRead opens the archive.
                using var packageResponse = await http.GetAsync(packageUri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                ValidateResponse(packageResponse, packageUri, release.ArchiveSize);
                await using var packageStream = await packageResponse.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true);
                using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[131072]; long total = 0; int read;
                while ((read = await packageStream.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    // Exceeding the signed size aborts mid-stream, so an oversized body is never
                    // fully written to disk.
                    if (total > release.ArchiveSize) throw new InvalidDataException("Descarga mayor del tamaño firmado.");
                    hasher.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                }
                // Both the exact size and a fixed-time digest comparison must match; e.g. a
                // 100-byte signed archive that ends at 99 bytes fails here.
                if (total != release.ArchiveSize || !CryptographicOperations.FixedTimeEquals(hasher.GetHashAndReset(), Convert.FromHexString(release.ArchiveSha256)))
                    throw new InvalidDataException("Digest o tamaño de paquete no coincide.");
                // Flush(true) pushes the archive to disk before it is read back for extraction.
                await output.FlushAsync(ct).ConfigureAwait(false); output.Flush(true);
            }
            var destination = LocalPaths.Within(staging, "distribution"); Directory.CreateDirectory(destination);
            await ExtractAsync(archive, destination, release, ct).ConfigureAwait(false);
            // The envelope is stored beside the files because VerifyInstalledAsync reads
            // product-release.json from the package folder, and Scan exempts that name.
            await File.WriteAllBytesAsync(LocalPaths.Within(destination, "product-release.json"), envelope, ct).ConfigureAwait(false);
            await VerifyFilesAsync(destination, release, ct).ConfigureAwait(false);
            var final = PackagePath(release.ReleaseSequence);
            Directory.CreateDirectory(PathFor("packages"));
            // An existing folder for this sequence is kept only if it verifies and carries the
            // same archive digest; otherwise the update stops instead of overwriting it.
            if (Directory.Exists(final))
            {
                if ((await VerifyInstalledAsync(release.ReleaseSequence, ct).ConfigureAwait(false)).Release.ArchiveSha256 != release.ArchiveSha256) throw new InvalidDataException("Colisión de secuencia de release.");
            }
            else { ct.ThrowIfCancellationRequested(); Directory.Move(destination, final); }
            // The final folder is verified again after the move, so the selection below never
            // points at an unchecked package.
            var installation = await VerifyInstalledAsync(release.ReleaseSequence, ct).ConfigureAwait(false);
            // After an update, selected and high-water sequences both become the new release
            // sequence.
            await SelectAsync(new(release.ReleaseSequence, release.ReleaseSequence), ct).ConfigureAwait(false);
            return installation;
        }
        finally { try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
    public async Task<ProductInstallation> RollbackAsync(long targetSequence, bool explicitUserConsent, CancellationToken ct = default)
    {
        // Rollback runs only when the caller explicitly passes consent.
        if (!explicitUserConsent) throw new InvalidOperationException("El rollback requiere consentimiento local explícito.");
        CheckRoot();
        using var updateLock = await BrowserUpdater.AcquireUpdateLockAsync(_cache, ct).ConfigureAwait(false);
        var state = await ReadSelectionAsync(ct).ConfigureAwait(false) ?? throw new InvalidOperationException("No existe instalación seleccionada.");
        await VerifyInstalledAsync(state.SelectedSequence, ct).ConfigureAwait(false);
        // The target must be below the current selection; with selected 5 and highWater 7, targets
        // 1 to 4 are accepted and the target package must still verify.
        if (targetSequence < 1 || targetSequence >= state.SelectedSequence || targetSequence > state.HighWaterSequence) throw new InvalidDataException("Destino de rollback no válido.");
        var target = await VerifyInstalledAsync(targetSequence, ct).ConfigureAwait(false);
        // High-water is carried over unchanged, so a later update must still exceed the highest
        // sequence ever installed.
        await SelectAsync(new(targetSequence, state.HighWaterSequence), ct).ConfigureAwait(false);
        return target;
    }
    async Task SelectAsync(ProductUpdateSelection state, CancellationToken ct)
    {
        // The temporary file lives in the cache directory so the final File.Move replaces
        // selected.json within the same directory.
        var temporary = PathFor("selection-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            {
                await using var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await output.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions), ct).ConfigureAwait(false);
                // Flushing to disk before the move means selected.json is only ever replaced by a
                // complete file.
                await output.FlushAsync(ct).ConfigureAwait(false); output.Flush(true);
            }
            // Cancellation is checked just before the move so a cancelled call never commits; the
            // finally block removes the leftover temporary file.
            ct.ThrowIfCancellationRequested(); File.Move(temporary, PathFor("selected.json"), true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    static void ValidateResponse(HttpResponseMessage response, Uri expectedUri, long maximum)
    {
        // A missing Content-Length passes, because a null length compared with the maximum is
        // false; the callers' read loops still enforce the limit on the body.
        if (response.StatusCode != HttpStatusCode.OK || response.RequestMessage?.RequestUri != expectedUri ||
            response.Content.Headers.ContentLength > maximum || response.Content.Headers.ContentEncoding.Count != 0)
            throw new InvalidDataException("Respuesta de distribución inválida o redirigida.");
    }
    static async Task<byte[]> ReadFileAsync(string path, int maximum, CancellationToken ct)
    {
        // Link checks run before the file is opened, and the read is capped at the given size.
        BrowserUpdater.RejectDanglingLink(path); LocalPaths.RejectLink(path);
        await using var stream = File.OpenRead(path);
        return await ReadBoundedAsync(stream, maximum, ct).ConfigureAwait(false);
    }
    static async Task<byte[]> ReadBoundedAsync(Stream stream, int maximum, CancellationToken ct)
    {
        using var output = new MemoryStream(); var buffer = new byte[65536]; int read;
        while ((read = await stream.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
        {
            // The check happens before writing, e.g. with maximum 1024, 1000 bytes held and a
            // 30-byte read gives 1030 and throws.
            if (output.Length + read > maximum) throw new InvalidDataException("Respuesta demasiado grande.");
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        }
        return output.ToArray();
    }
    internal static async Task ExtractAsync(string archive, string destination, ProductRelease release, CancellationToken ct)
    {
        using var zip = ZipFile.OpenRead(archive);
        // The entry count must equal the signed file count, so together with the per-entry checks
        // every signed file must appear exactly once.
        if (zip.Entries.Count != release.Files.Count) throw new InvalidDataException("Número de archivos ZIP distinto del firmado.");
        var expected = release.Files.ToDictionary(f => f.Name, StringComparer.Ordinal);
        // Names are looked up ordinally but tracked case-insensitively, so two entries differing
        // only in case are rejected as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            ProductUpdateVerifier.ValidateName(entry.FullName);
            // The upper 16 bits hold a Unix mode when one is recorded; only type 0 (none recorded)
            // or 0x8000 (regular file) passes, and any bit of 0x410 in the low attributes also
            // rejects the entry.
            int type = (entry.ExternalAttributes >> 16) & 0xF000;
            if ((type != 0 && type != 0x8000) || (entry.ExternalAttributes & 0x410) != 0 || !seen.Add(entry.FullName) ||
                !expected.TryGetValue(entry.FullName, out var file) || entry.Length != file.Size) throw new InvalidDataException("ZIP contiene enlaces, duplicados o archivos no firmados.");
            var output = LocalPaths.Within(destination, entry.FullName); Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            await using var input = entry.Open();
            // CreateNew refuses to overwrite, so an entry can never replace a file written earlier
            // in the same extraction.
            await using var target = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true);
            var buffer = new byte[131072]; long written = 0; int read;
            while ((read = await input.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
            {
                // The header length was already checked, and the bytes actually decompressed are
                // counted again so a stream that expands beyond the signed size stops early.
                written += read; if (written > file.Size) throw new InvalidDataException("ZIP expandido mayor del firmado.");
                await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            }
            if (written != file.Size) throw new InvalidDataException("Archivo ZIP incompleto.");
        }
    }
    internal static async Task VerifyFilesAsync(string directory, ProductRelease release, CancellationToken ct, IReadOnlySet<string>? allowedLocalFiles = null)
    {
        // The signed names are collected so the directory walk below can reject any file the
        // release does not list.
        var known = release.Files.Select(f => f.Name).ToHashSet(StringComparer.Ordinal);
        foreach (var file in release.Files)
        {
            ct.ThrowIfCancellationRequested();
            var path = LocalPaths.Within(directory, file.Name);
            // Size is checked before hashing so a wrongly sized file fails without reading its
            // whole contents.
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size) throw new InvalidDataException("Archivo de producto ausente o alterado.");
            await using var stream = File.OpenRead(path);
            if (!CryptographicOperations.FixedTimeEquals(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false), Convert.FromHexString(file.Sha256))) throw new InvalidDataException("Archivo de producto alterado.");
        }
        // Recursively walks the tree, allowing only signed files, the root product-release.json
        // and names in allowedLocalFiles; dictionaries directories are handed to EngineRuntimeData
        // instead of being walked.
        static void Scan(string root, string directory, CancellationToken ct, HashSet<string> known, IReadOnlySet<string>? allowedLocalFiles)
        {
            LocalPaths.RejectLink(root);
            foreach (var file in Directory.EnumerateFiles(root))
            {
                ct.ThrowIfCancellationRequested();
                LocalPaths.RejectLink(file);
                // Backslashes become forward slashes so Windows relative paths match the signed
                // names, e.g. chromium\chrome.exe becomes chromium/chrome.exe.
                var relative = Path.GetRelativePath(directory, file).Replace('\\', '/');
                if (relative != "product-release.json" && !known.Contains(relative))
                    if (allowedLocalFiles?.Contains(relative) != true)
                        throw new InvalidDataException("Archivo no registrado en producto.");
            }
            foreach (var child in Directory.EnumerateDirectories(root))
            {
                var relative = Path.GetRelativePath(directory, child).Replace('\\', '/');
                if (EngineRuntimeData.IsDictionariesDirectory(relative)) EngineRuntimeData.VerifyDictionariesDirectory(directory, child);
                else Scan(child, directory, ct, known, allowedLocalFiles);
            }
        }
        Scan(directory, directory, ct, known, allowedLocalFiles);
        // Once all files pass, chromium/chrome.exe is also given to
        // BrowserInstallation.ValidateExecutable.
        BrowserInstallation.ValidateExecutable(LocalPaths.Within(directory, "chromium/chrome.exe"));
    }
}
