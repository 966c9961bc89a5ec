/*
 * Reads descriptive metadata for certificates in the personal (My) store of the current user, and
 * optionally the local machine, but only after explicit consent. ReadWindows runs a local
 * ReadStore per location, and the calls share the row list, the failed-store labels, the
 * truncation flag and the unreadable and examined counters. The examined counter caps the total at
 * MaxCertificates across both stores. Each certificate becomes a LocalCertificateMetadata through
 * CreateMetadata, which sanitises and bounds display text, validates the serial, fingerprints the
 * raw bytes and classifies signing usage. Every X509Certificate2 the store hands out is disposed
 * after reading, so only plain values leave.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CalnoDex.BrowserCore;

public sealed record LocalCertificateMetadata(
    string Subject,
    string Issuer,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset NotAfterUtc,
    string? SerialNumber,
    string FingerprintSha256,
    bool HasPrivateKey,
    bool PrivateKeyAssociationReadable,
    string Store,
    CertificateSigningUsage SigningUsage,
    bool FieldsTruncated)
{
    /// <summary>
    /// Both bounds are inclusive: a time exactly equal to NotAfterUtc still counts as
    /// WithinDeclaredDates.
    /// </summary>
    public CertificateDateState DateState(DateTimeOffset now) =>
        now < NotBeforeUtc ? CertificateDateState.NotYetValid
            : now > NotAfterUtc ? CertificateDateState.Expired
            : CertificateDateState.WithinDeclaredDates;
}

/// <summary>
/// Holds the outcome of one read. Certificates and UnavailableStores are read-only wrappers over
/// the private lists, so after Dispose clears those lists both views read as empty.
/// </summary>
public sealed class LocalCertificateReadResult : IDisposable
{
    private readonly List<LocalCertificateMetadata> _certificates;
    private readonly List<string> _unavailableStores;

    public CertificateReadStatus Status { get; }
    public IReadOnlyList<LocalCertificateMetadata> Certificates { get; }
    public IReadOnlyList<string> UnavailableStores { get; }
    public bool Truncated { get; }
    public int UnreadableCertificates { get; }

    internal LocalCertificateReadResult(
        CertificateReadStatus status,
        List<LocalCertificateMetadata> certificates,
        List<string> unavailableStores,
        bool truncated = false,
        int unreadableCertificates = 0)
    {
        Status = status;
        _certificates = certificates;
        _unavailableStores = unavailableStores;
        Certificates = _certificates.AsReadOnly();
        UnavailableStores = _unavailableStores.AsReadOnly();
        Truncated = truncated;
        UnreadableCertificates = unreadableCertificates;
    }

    public void Dispose()
    {
        _certificates.Clear();
        _unavailableStores.Clear();
    }
}

public static class LocalCertificates
{
    /// <summary>
    /// A single budget shared by both stores, not a per-store limit; unreadable certificates also
    /// consume it.
    /// </summary>
    public const int MaxCertificates = 200;
    public const int MaxFieldChars = 512;
    private const int MaxExtensions = 128;
    private const int MaxUsageBytes = 8192;

    public static LocalCertificateReadResult Read(
        bool userConsented,
        bool includeLocalMachine = false,
        CancellationToken cancellationToken = default)
    {
        // Consent is checked before the platform, so a non-consenting call on any OS returns
        // ConsentRequired with empty lists.
        if (!userConsented)
            return new(CertificateReadStatus.ConsentRequired, [], []);
        if (!OperatingSystem.IsWindows())
            return new(CertificateReadStatus.UnsupportedPlatform, [], []);
        cancellationToken.ThrowIfCancellationRequested();
        return ReadWindows(includeLocalMachine, cancellationToken);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static LocalCertificateReadResult ReadWindows(
        bool includeLocalMachine, CancellationToken ct)
    {
        var rows = new List<LocalCertificateMetadata>();
        var unavailable = new List<string>();
        var truncated = false;
        var unreadable = 0;
        var examined = 0;

        void ReadStore(StoreLocation location)
        {
            var label = StoreLabel(location);
            try
            {
                ct.ThrowIfCancellationRequested();
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.OpenExistingOnly);
                var collection = store.Certificates;
                try
                {
                    // Example: 150 certificates already examined in CurrentUser and 80 in
                    // LocalMachine gives min(80, 200 − 150) = 50 read, and truncated becomes true.
                    var available = Math.Min(collection.Count, MaxCertificates - examined);
                    truncated |= collection.Count > available;
                    for (var i = 0; i < available; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Incremented before the attempt, so a certificate that throws still
                        // counts toward the cap.
                        examined++;
                        try
                        {
                            rows.Add(CreateMetadata(collection[i], location));
                        }
                        catch (CryptographicException)
                        {
                            unreadable++;
                        }
                        catch (InvalidOperationException)
                        {
                            unreadable++;
                        }
                    }
                }
                finally
                {
                    // Disposes every certificate in the collection, including those skipped past
                    // the cap, even when reading throws or is cancelled.
                    foreach (var certificate in collection)
                        certificate.Dispose();
                }
            }
            catch (Exception ex) when (ex is CryptographicException or
                UnauthorizedAccessException or System.Security.SecurityException)
            {
                // Records the store as unavailable; rows already added from it before the failure
                // stay. Cancellation is not caught here and propagates.
                unavailable.Add(label);
            }
        }

        try
        {
            ReadStore(StoreLocation.CurrentUser);
            if (includeLocalMachine)
            {
                // If CurrentUser used the whole budget, LocalMachine is never opened and the
                // result is marked truncated without knowing whether it holds anything.
                if (examined < MaxCertificates)
                    ReadStore(StoreLocation.LocalMachine);
                else
                    truncated = true;
            }
            // Success needs no failed store and no unreadable certificate, even with zero rows.
            // With failures, any row makes it Partial; otherwise the status is Unavailable.
            var status = unavailable.Count == 0 && unreadable == 0 ? CertificateReadStatus.Success
                : rows.Count > 0 ? CertificateReadStatus.Partial
                : CertificateReadStatus.Unavailable;
            return new LocalCertificateReadResult(status, rows, unavailable, truncated, unreadable);
        }
        catch
        {
            // On any escaping exception, such as cancellation, the collected lists are emptied
            // before rethrowing.
            rows.Clear();
            unavailable.Clear();
            throw;
        }
    }

    /// <summary>Reads observable metadata without private keys and leaves certificate ownership with the caller.</summary>
    public static LocalCertificateMetadata CreateMetadata(
        X509Certificate2 certificate,
        StoreLocation location = StoreLocation.CurrentUser)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        var store = StoreLabel(location);
        var truncated = false;
        // Subject and issuer share one truncation flag, which the serial check may also set.
        var subject = LimitDisplay(certificate.Subject, ref truncated);
        var issuer = LimitDisplay(certificate.Issuer, ref truncated);
        string? serial;
        try
        {
            serial = certificate.SerialNumber;
            // A serial over MaxFieldChars is dropped and flagged. Otherwise it is kept only when
            // non-empty, of even length and all hex digits; "0A1" (odd length) becomes null.
            if (serial.Length > MaxFieldChars)
            {
                truncated = true;
                serial = null;
            }
            else if (serial.Length == 0 || serial.Length % 2 != 0 || !serial.All(Uri.IsHexDigit))
            {
                serial = null;
            }
        }
        catch (Exception)
        {
            serial = null;
        }

        var hasPrivateKey = false;
        // Stays true unless reading HasPrivateKey throws; in that case hasPrivateKey remains false
        // and the record shows the association could not be read.
        var privateKeyReadable = true;
        try
        {
            hasPrivateKey = certificate.HasPrivateKey;
        }
        catch (Exception)
        {
            privateKeyReadable = false;
        }

        // The fingerprint is the SHA-256 of the encoded certificate bytes as 64 lowercase hex
        // characters, which is independent of the store's own thumbprint.
        var fingerprint = Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));
        return new LocalCertificateMetadata(
            subject,
            issuer,
            new DateTimeOffset(certificate.NotBefore.ToUniversalTime()),
            new DateTimeOffset(certificate.NotAfter.ToUniversalTime()),
            serial,
            fingerprint,
            hasPrivateKey,
            privateKeyReadable,
            store,
            ReadSigningUsage(certificate),
            truncated);
    }

    /// <summary>
    /// An unrecognised location throws, so CreateMetadata rejects it before reading any certificate
    /// field.
    /// </summary>
    private static string StoreLabel(StoreLocation location) => location switch
    {
        StoreLocation.CurrentUser => "CurrentUser.My",
        StoreLocation.LocalMachine => "LocalMachine.My",
        _ => throw new ArgumentOutOfRangeException(nameof(location))
    };

    private static string LimitDisplay(string value, ref bool truncated)
    {
        // Replaces control characters and Unicode bidirectional embedding, override and isolate
        // characters with spaces. The length is unchanged, so the limit below measures the
        // sanitised text.
        value = new string(value.Select(c => char.IsControl(c) ||
            c is '\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E' or
                '\u2066' or '\u2067' or '\u2068' or '\u2069' ? ' ' : c).ToArray());
        if (value.Length <= MaxFieldChars)
            return value;
        truncated = true;
        var cut = MaxFieldChars;
        // If position 512 would split a surrogate pair, the result keeps 511 characters rather
        // than ending in a lone high surrogate.
        if (char.IsHighSurrogate(value[cut - 1]) && char.IsLowSurrogate(value[cut]))
            cut--;
        return value[..cut];
    }

    private static CertificateSigningUsage ReadSigningUsage(X509Certificate2 certificate)
    {
        try
        {
            var extensions = certificate.Extensions;
            // More than 128 extensions is treated as unclassifiable rather than scanned.
            if (extensions.Count > MaxExtensions)
                return CertificateSigningUsage.Unknown;
            X509Extension? usage = null;
            foreach (var extension in extensions)
            {
                if (extension.Oid?.Value != "2.5.29.15")
                    continue;
                // A second key usage extension, or one larger than 8192 bytes, makes the usage
                // Unknown instead of picking one.
                if (usage is not null || extension.RawData.Length > MaxUsageBytes)
                    return CertificateSigningUsage.Unknown;
                usage = extension;
            }
            // No key usage extension at all is reported as NotSpecified, separate from one that
            // lacks signing bits.
            if (usage is null)
                return CertificateSigningUsage.NotSpecified;
            var flags = new X509KeyUsageExtension(usage, usage.Critical).KeyUsages;
            // Either the DigitalSignature or the NonRepudiation bit is enough; for example, a
            // certificate with only KeyEncipherment reads as Absent.
            return (flags & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)) != 0
                ? CertificateSigningUsage.Available
                : CertificateSigningUsage.Absent;
        }
        catch (CryptographicException)
        {
            return CertificateSigningUsage.Unknown;
        }
        catch (ArgumentException)
        {
            return CertificateSigningUsage.Unknown;
        }
    }
}
