using System;
using System.Globalization;
using System.Linq;
using System.Text;
using CalnoDex.BrowserCore;

namespace CalnoDex.BrowserLauncher;

/// <summary>Presentation/search helpers over already-local metadata. No key reads, URLs or sessions.</summary>
internal static class CertificatePresentation
{
    internal const int MaxQueryChars = 120;

    private static string Normalize(string value)
    {
        // Combining marks are removed from the normalized value rather than
        // converted to spaces; control and format characters count as one
        // separator.
        var builder = new StringBuilder();
        var decomposed = value.Normalize(NormalizationForm.FormD);
        for (var i = 0; i < decomposed.Length; i++)
        {
            var character = decomposed[i];
            var category = CharUnicodeInfo.GetUnicodeCategory(character);
            if (category == UnicodeCategory.NonSpacingMark) continue;
            builder.Append(category is UnicodeCategory.Control or UnicodeCategory.Format
                ? ' '
                : character);
        }
        return builder.ToString().ToLowerInvariant();
    }

    internal static bool Matches(LocalCertificateMetadata certificate, string query)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        if (query is null || query.Length > MaxQueryChars) return false;
        try
        {
        string[] values = [certificate.Subject, certificate.Issuer,
            certificate.SerialNumber ?? "", certificate.FingerprintSha256, certificate.Store];
        // Character normalization must not split names such as "José",
        // "señal" or other composed/combining-mark values into parts of the
        // requested term. Matching is ordinal and case-insensitive via
        // lower-casing; no culture-sort semantics.
        var haystack = Normalize(string.Join(" ", values));
        var words = Normalize(query).Split((char[]?)null,
            StringSplitOptions.RemoveEmptyEntries);
        return words.All(word => haystack.Contains(word, StringComparison.Ordinal));
        }
        catch (ArgumentException)
        {
            // Malformed text (such as unpaired surrogates) fails normalization
            // and is left unmatched.
            return false;
        }
    }

    internal static string DateNotice(LocalCertificateMetadata certificate, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        if (certificate.DateState(now) == CertificateDateState.Expired) return "Caducado por fecha";
        if (certificate.DateState(now) == CertificateDateState.NotYetValid) return "Aún no vigente por fecha";
        var days = (certificate.NotAfterUtc - now).TotalDays;
        if (days < 1) return "Caduca en menos de 24 h (solo fecha)";
        if (days <= 30) return "Caduca en " + Math.Ceiling(days).ToString(CultureInfo.InvariantCulture) + " días (solo fecha)";
        return "Dentro de fechas declaradas";
    }

    internal static string ReadableUtc(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("dd MMM yyyy · HH:mm 'UTC'", CultureInfo.GetCultureInfo("es-ES"));
}
