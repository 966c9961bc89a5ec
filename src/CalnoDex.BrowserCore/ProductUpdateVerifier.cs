/*
 * Checks signed release manifests for a packaged browser product against an RSA public key read
 * from the assembly's metadata and embedded resources. Verify first checks the key and the
 * caller's policy, then SignedPayload checks the signature. Only after that is the signed payload
 * parsed and checked for an exact set of fields. The payload is then deserialized into a
 * ProductRelease and checked against the policy, the current time and its file inventory. Every
 * rejection is thrown as an exception, mostly InvalidDataException, and success returns the
 * release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalnoDex.BrowserCore;

public sealed class ProductUpdateVerifier
{
    /// <summary>
    /// Loaded once, on first use by the parameterless constructor. A missing, oversized or
    /// malformed key yields the unconfigured pair, which makes IsConfigured false.
    /// </summary>
    private static readonly Lazy<(string Id, string Pem)> EmbeddedKey = new(() => ReadEmbedded(typeof(ProductUpdateVerifier).Assembly));
    public const string ForkFlavor = "calnodex-chromium-fork", StockFlavor = "chromium-upstream";
    public const long MaxArchiveBytes = 2L * 1024 * 1024 * 1024, MaxExpandedBytes = 4L * 1024 * 1024 * 1024;
    public const int MaxManifestBytes = 4_000_000; public const string ProductionKeyId = "UNCONFIGURED", ProductionPublicKeyPem = "";
    public const string TestChannel = "test", DevelopmentKeyPrefix = "dev-"; internal const string EmbeddedKeyIdMetadata = "CalnoDex.ProductKeyId", EmbeddedKeyResource = "CalnoDex.ProductPublicKey.pem";
    private readonly string _keyId, _pem;
    public ProductUpdateVerifier() : this(EmbeddedKey.Value.Id, EmbeddedKey.Value.Pem) { }
    internal ProductUpdateVerifier(string keyId, string publicKeyPem) { _keyId = keyId; _pem = publicKeyPem; }
    /// <summary>
    /// Both a non-empty PEM and a real key id are required, so a verifier built from the invalid
    /// tuple refuses all work in Verify.
    /// </summary>
    public bool IsConfigured => _pem.Length > 0 && _keyId != ProductionKeyId;
    public string KeyId => _keyId;
    /// <summary>
    /// Ordinal prefix match, so "Dev-x" is not treated as a development key.
    /// </summary>
    public bool IsDevelopmentKey => _keyId.StartsWith(DevelopmentKeyPrefix, StringComparison.Ordinal);
    internal static (string Id, string Pem) ReadEmbedded(Assembly assembly)
    {
        var id = assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false).Cast<AssemblyMetadataAttribute>().Where(a => a.Key == EmbeddedKeyIdMetadata).Select(a => a.Value).SingleOrDefault();
        // A resource over 16 KiB is rejected without being read. A missing resource leaves pem
        // null for Embedded to handle.
        string? pem = null; using (var stream = assembly.GetManifestResourceStream(EmbeddedKeyResource)) { if (stream is not null) { if (stream.Length > 16 * 1024) return ($"{ProductionKeyId}", ""); using var reader = new StreamReader(stream, Encoding.UTF8); pem = reader.ReadToEnd(); } }
        return Embedded(id, pem);
    }
    internal static (string Id, string Pem) Embedded(string? keyId, string? pem)
    {
        var invalid = (ProductionKeyId, "");
        // Neither metadata nor resource present; the next line would also catch this, so it only
        // makes that case explicit.
        if (keyId is null && pem is null) return invalid;
        if (keyId is null || pem is null || !Regex.IsMatch(keyId, "\\A[a-zA-Z0-9-]{3,80}\\z") || keyId == ProductionKeyId) return invalid;
        // CRLF is normalized and outer whitespace trimmed so that the exact BEGIN/END framing
        // checks below match files saved with either line ending.
        pem = pem.Trim().Replace("\r\n", "\n");
        if (!pem.StartsWith("-----BEGIN PUBLIC KEY-----\n", StringComparison.Ordinal) || !pem.EndsWith("\n-----END PUBLIC KEY-----", StringComparison.Ordinal) || pem.Contains("PRIVATE", StringComparison.OrdinalIgnoreCase)) return invalid;
        // Any parse failure or a modulus under 3072 bits gives the unconfigured pair rather than
        // an exception.
        try { using var rsa = RSA.Create(); rsa.ImportFromPem(pem); if (rsa.KeySize < 3072) return invalid; } catch (CryptographicException) { return invalid; }
        return (keyId, pem);
    }
    public ProductRelease Verify(byte[] envelope, ProductUpdatePolicy policy, DateTimeOffset now, bool cached = false)
    {
        if (!IsConfigured) throw new InvalidOperationException("Canal de producto deshabilitado: falta clave pública de distribución aprobada.");
        ValidatePolicy(policy);
        // Development keys are confined to the test channel, and ValidatePolicy already limits
        // that channel to the fork flavor.
        if (IsDevelopmentKey && policy.Channel != TestChannel) throw new InvalidDataException("Una clave de desarrollo solo es válida para el canal test.");
        // The size cap runs before any parsing or crypto work.
        if (envelope.Length > MaxManifestBytes) throw new InvalidDataException("Manifiesto demasiado grande.");
        // The signature is checked over the raw decoded payload bytes before any JSON in the
        // payload is parsed.
        var payload = SignedPayload(envelope, _keyId, _pem);
        using var payloadDoc = LocalPaths.ParseStrict(payload);
        // The payload must have exactly these 20 top-level properties, with no extras and none
        // missing.
        ExactFields(payloadDoc.RootElement, "schemaVersion","buildFlavor","channel","releaseSequence","productVersion","chromiumVersion","chromiumPosition","sourceRevision","patchsetVersion","minLauncherVersion","publishedUtc","expiresUtc","archiveUrl","archiveSha256","archiveSize","expandedSize","windowsBuilt","windowsValidated","authenticodeStatus","files");
        var release = JsonSerializer.Deserialize<ProductRelease>(payloadDoc.RootElement, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }) ?? throw new InvalidDataException("Payload no válido.");
        ValidateRelease(release, policy, now, cached);
        return release;
    }
    /// <summary>Checks the signed envelope against the pinned key and returns its payload.</summary>
    internal static byte[] SignedPayload(byte[] envelope, string keyId, string pem)
    {
        using var doc = LocalPaths.ParseStrict(envelope); ExactFields(doc.RootElement, "schemaVersion","keyId","algorithm","payload","signature");
        var root = doc.RootElement;
        // The envelope must name the same key id as this verifier, so a manifest signed for
        // another key fails here before the signature is checked.
        if (root.GetProperty("schemaVersion").GetInt32() != 1 || root.GetProperty("keyId").GetString() != keyId || root.GetProperty("algorithm").GetString() != "RSA-PSS-SHA256") throw new InvalidDataException("Firma o clave no admitida.");
        byte[] payload, signature;
        try { payload = Convert.FromBase64String(root.GetProperty("payload").GetString()!); signature = Convert.FromBase64String(root.GetProperty("signature").GetString()!); } catch (FormatException) { throw new InvalidDataException("Sobre de firma no válido."); }
        using var rsa = RSA.Create(); rsa.ImportFromPem(pem);
        // The key size is checked again here because this method takes its PEM directly and does
        // not go through Embedded.
        if (rsa.KeySize < 3072 || !rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new InvalidDataException("Firma de distribución no válida.");
        return payload;
    }
    /// <summary>
    /// An object with all the required names plus one extra fails the count check, and one with a
    /// missing name fails the lookup.
    /// </summary>
    internal static void ExactFields(JsonElement value, params string[] names) { if (value.ValueKind != JsonValueKind.Object || value.EnumerateObject().Count() != names.Length || names.Any(name => !value.TryGetProperty(name, out _))) throw new InvalidDataException("Campos JSON no admitidos."); }
    /// <summary>
    /// The origin must be a bare HTTPS authority whose path is "/". Archive URLs are later required
    /// to share its scheme, host and port.
    /// </summary>
    public static void ValidatePolicy(ProductUpdatePolicy p) { if (p.BuildFlavor is not (ForkFlavor or StockFlavor) || p.Channel is not ("pilot" or "stable" or TestChannel) || (p.Channel == TestChannel && p.BuildFlavor != ForkFlavor) || !IsVersion(p.LauncherVersion) || !SafeHttps(p.Origin) || p.Origin.AbsolutePath != "/") throw new InvalidDataException("Política de actualización no válida."); }
    /// <summary>
    /// Port 443 is checked after parsing, so an explicit non-default port such as :8443 fails even
    /// with the https scheme.
    /// </summary>
    internal static bool SafeHttps(Uri u) => u.IsAbsoluteUri && u.Scheme == "https" && u.Port == 443 && u.UserInfo.Length == 0 && u.Query.Length == 0 && u.Fragment.Length == 0;
    /// <summary>
    /// Exactly four dot-separated parts of 1 to 6 digits each: "120.0.6099.109" passes, while
    /// "1.2.3" and "1.2.3.4.5" fail.
    /// </summary>
    internal static bool IsVersion(string? value) => Regex.IsMatch(value ?? "", "\\A[0-9]{1,6}(\\.[0-9]{1,6}){3}\\z");
    public static int CompareVersions(string left, string right) { if (!IsVersion(left) || !IsVersion(right)) throw new InvalidDataException("Versión no válida."); return Version.Parse(left).CompareTo(Version.Parse(right)); }
    internal static void ValidateRelease(ProductRelease r, ProductUpdatePolicy p, DateTimeOffset now, bool cached)
    {
        // Among other checks, the running launcher must be at least MinLauncherVersion. The
        // publish time may be at most 5 minutes ahead of now, and the validity window is at most
        // 30 days. Expiry against now is skipped when cached is true. Non-test channels also need
        // WindowsValidated set.
        if (r.SchemaVersion != 1 || r.BuildFlavor != p.BuildFlavor || r.Channel != p.Channel || r.ReleaseSequence is < 1 or > 9007199254740991 || !IsVersion(r.ProductVersion) || !IsVersion(r.ChromiumVersion) || !IsVersion(r.MinLauncherVersion) || CompareVersions(p.LauncherVersion, r.MinLauncherVersion) < 0 || !Regex.IsMatch(r.ChromiumPosition ?? "", "\\A[0-9]{5,10}\\z") || !Regex.IsMatch(r.SourceRevision ?? "", "\\A[a-f0-9]{40}\\z") || (r.BuildFlavor == ForkFlavor && !Regex.IsMatch(r.PatchsetVersion ?? "", "\\A[0-9]{1,6}(\\.[0-9]{1,6}){2}\\z")) || (r.BuildFlavor == StockFlavor && r.PatchsetVersion != "none") || !r.WindowsBuilt || (!r.WindowsValidated && p.Channel != TestChannel) || r.AuthenticodeStatus is not ("unsigned" or "verified") || !Regex.IsMatch(r.ArchiveSha256 ?? "", "\\A[a-f0-9]{64}\\z") || r.ArchiveSize is < 1 or > MaxArchiveBytes || r.ExpandedSize is < 1 or > MaxExpandedBytes || !Uri.TryCreate(r.ArchiveUrl, UriKind.Absolute, out var archive) || !SafeHttps(archive) || archive.GetLeftPart(UriPartial.Authority) != p.Origin.GetLeftPart(UriPartial.Authority) || !archive.AbsolutePath.EndsWith(".zip", StringComparison.Ordinal) || archive.AbsolutePath.Contains('%') || r.PublishedUtc > now.AddMinutes(5) || r.ExpiresUtc <= r.PublishedUtc || r.ExpiresUtc - r.PublishedUtc > TimeSpan.FromDays(30) || (!cached && r.ExpiresUtc <= now) || r.Files is null || r.Files.Count is < 2 or > 12000) throw new InvalidDataException("Release incompatible, caducada o sin evidencia Windows.");
        // Names are deduplicated case-insensitively, matching Windows file systems, so "A.dll" and
        // "a.dll" collide.
        long sum = 0; var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each file is capped at 1,000,000,000 bytes and the running total is checked after every
        // addition, so the sum stops at MaxExpandedBytes plus at most one file.
        foreach (var file in r.Files) { ValidateName(file.Name); if (!names.Add(file.Name) || !Regex.IsMatch(file.Sha256 ?? "", "\\A[a-f0-9]{64}\\z") || file.Size is < 0 or > 1_000_000_000 || (sum += file.Size) > MaxExpandedBytes) throw new InvalidDataException("Inventario no válido."); }
        // The declared ExpandedSize must equal the inventory total exactly. The browser, extension
        // manifest, launcher and signing host must all be listed.
        if (sum != r.ExpandedSize || !names.Contains("chromium/chrome.exe") || !names.Contains("extension/manifest.json") || !names.Contains("CalnoDex.Browser.exe") || !names.Contains("signing-host/CalnoDex.SigningHost.exe")) throw new InvalidDataException("Inventario incompleto; no eliminar lanzador ni host AutoFirma.");
    }
    public static void ValidateName(string name)
    {
        // Only relative, forward-slash paths are accepted; backslashes, drive colons and control
        // characters are refused outright.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 240 || name.Contains('\\') || name.Contains(':') || name.StartsWith('/') || name.Any(char.IsControl)) throw new InvalidDataException("Ruta de producto no válida.");
        // Device names are tested on the text before the first dot, so "con.txt" and "COM1.log"
        // are rejected just like "NUL".
        foreach (var part in name.Split('/')) if (part is "" or "." or ".." || part.EndsWith(' ') || part.EndsWith('.') || part.IndexOfAny(new[]{'<','>','"','|','?','*'}) >= 0 || Regex.IsMatch(part.Split('.')[0], "\\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])\\z", RegexOptions.IgnoreCase)) throw new InvalidDataException("Ruta Windows no válida.");
        // These names are refused so that an archive entry cannot replace the installer's own
        // release and selection files or anything under profiles.
        if (name is "product-release.json" or "selected.json" || name.StartsWith("profiles/", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Ruta reservada.");
        string[] unsafeParts = [".pfx", ".p12", ".pem", ".key", ".pdf"];
        // Path.GetExtension only looks at the last segment, so "certs/site.PEM" is refused while
        // "x.pem/readme" is not. Segments starting with ".env" are refused anywhere in the path.
        if (name.Split('/').Any(part => part.StartsWith(".env", StringComparison.OrdinalIgnoreCase)) || unsafeParts.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("Material sensible no permitido en distribución.");
    }
}
public sealed record ProductUpdateSelection(long SelectedSequence, long HighWaterSequence);
public sealed record ProductInstallation(string Directory, ProductRelease Release);
