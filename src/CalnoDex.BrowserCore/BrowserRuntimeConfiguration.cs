/*
 * Reads product-runtime.json from a package directory and turns it into a value record. Reading
 * rejects links along the path and enforces a size limit. Parsing accepts only a fixed set of JSON
 * fields and types. Validation checks that flavor, channel, origin and feed form an allowed
 * combination. The record's value equality lets the runtime detect any change between reads.
 */
using System.Text.Json;

namespace CalnoDex.BrowserCore;

/// <summary>
/// Positional record, so equality covers all six fields. The runtime's configuration recheck relies
/// on this.
/// </summary>
public sealed record BrowserRuntimeConfiguration(
    int SchemaVersion,
    string BuildFlavor,
    string Channel,
    bool BundledTools,
    string? UpdateOrigin = null,
    string? UpdateFeed = null)
{
    public bool IsFork => BuildFlavor == "calnodex-chromium-fork";
    public const string FileName = "product-runtime.json";
    public const int MaxBytes = 4096;

    public static BrowserRuntimeConfiguration Read(string packageDirectory)
    {
        // Every ancestor folder is checked, not only the package folder.
        NoLinkAncestors(packageDirectory);
        var path = LocalPaths.Within(packageDirectory, FileName);
        BrowserUpdater.RejectDanglingLink(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is <= 0 or > MaxBytes)
            throw new InvalidDataException("Configuración de runtime ausente o demasiado grande.");
        // The buffer is one byte larger than the limit, so a file that grew after the Length check
        // is still caught. For example, a file reported at 4000 bytes that has grown to 5000 fills
        // 4097 bytes and is rejected.
        var bytes = new byte[MaxBytes + 1]; var count = 0;
        while (count < bytes.Length) { var read = stream.Read(bytes, count, bytes.Length - count); if (read == 0) break; count += read; }
        if (count > MaxBytes) throw new InvalidDataException("Configuración de runtime demasiado grande.");
        // Only the bytes actually read are passed on, so a file that shrank yields its shorter
        // content.
        return Parse(bytes[..count]);
    }

    internal static BrowserRuntimeConfiguration Parse(byte[] bytes)
    {
        if (bytes.Length is <= 0 or > MaxBytes) throw new InvalidDataException("Configuración de runtime demasiado grande.");
        using var document = LocalPaths.ParseStrict(bytes);
        var root = document.RootElement;
        string[] allowed = ["schemaVersion", "buildFlavor", "channel", "bundledTools", "updateOrigin", "updateFeed"];
        // The first four names are required, and the two update fields are optional. Any name
        // outside the list is rejected.
        var required = allowed[..4];
        if (root.ValueKind != JsonValueKind.Object ||
            required.Any(n => !root.TryGetProperty(n, out _)) ||
            root.EnumerateObject().Any(p => !allowed.Contains(p.Name, StringComparer.Ordinal)))
            throw new InvalidDataException("Campos de configuración de runtime no admitidos.");
        // bundledTools must be the literal true. A value of false, or a string "true", is refused.
        if (!root.GetProperty("schemaVersion").TryGetInt32(out var schema) || schema != 1 ||
            root.GetProperty("buildFlavor").ValueKind != JsonValueKind.String ||
            root.GetProperty("channel").ValueKind != JsonValueKind.String ||
            root.GetProperty("bundledTools").ValueKind != JsonValueKind.True)
            throw new InvalidDataException("Configuración de runtime no válida; se requieren herramientas incorporadas.");
        var configuration = new BrowserRuntimeConfiguration(
            schema,
            root.GetProperty("buildFlavor").GetString()!,
            root.GetProperty("channel").GetString()!,
            true,
            UpdateString(root, "updateOrigin"),
            UpdateString(root, "updateFeed"));
        configuration.Validate();
        return configuration;
    }
    private void Validate()
    {
        // Upstream accepts only the snapshot channel and no product origin or feed.
        if (BuildFlavor == "chromium-upstream")
        {
            if (Channel != "snapshot" || UpdateOrigin is not null || UpdateFeed is not null)
                throw new InvalidDataException("Upstream solo admite snapshot oficial; no acepta feeds de producto.");
            return;
        }
        if (!IsFork) throw new InvalidDataException("Flavor desconocido. No se usará Chromium genérico como alternativa.");
        // "pilot" is the preview channel; "stable" and "test" are the other
        // accepted fork channels.
        if (Channel is not "pilot" and not "stable" and not "test")
            throw new InvalidDataException("Canal fork no válido.");
        // The internal-test channel is deliberately feed-less; the runtime
        // explains this to the user (ForkUnavailableReason).
        if (Channel is "test" && UpdateFeed is not null)
            throw new InvalidDataException("El canal test (prueba interna) no admite feed de actualización.");
        if (UpdateOrigin is not null)
        {
            // The origin must be absolute, pass SafeHttps, and have exactly "/" as its path. An
            // origin with any further path segment is rejected.
            if (!Uri.TryCreate(UpdateOrigin, UriKind.Absolute, out var origin) || !ProductUpdateVerifier.SafeHttps(origin) || origin.AbsolutePath != "/")
                throw new InvalidDataException("Origen HTTPS exacto de producto no válido.");
            if (UpdateFeed is not null)
            {
                // The feed must have the same scheme, host and port as the origin, and no percent
                // sign in its path, so encoded path segments are refused.
                if (!Uri.TryCreate(UpdateFeed, UriKind.Absolute, out var feed) || !ProductUpdateVerifier.SafeHttps(feed) ||
                    feed.GetLeftPart(UriPartial.Authority) != origin.GetLeftPart(UriPartial.Authority) ||
                    feed.AbsolutePath.Contains('%'))
                    throw new InvalidDataException("Feed fuera del origen de producto.");
            }
        }
        // A feed without an approved product origin is never accepted.
        else if (UpdateFeed is not null)
            throw new InvalidDataException("Feed sin origen de producto.");
    }
    internal static void NoLinkAncestors(string path)
    {
        // The loop ends once GetDirectoryName returns null above the root.
        for (var full = Path.GetFullPath(path); full is not null; full = Path.GetDirectoryName(full))
        {
            BrowserUpdater.RejectDanglingLink(full);
            LocalPaths.RejectLink(full);
        }
    }
    internal static string? UpdateString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        // A missing field or JSON null gives null. A non-string, empty or whitespace value throws
        // instead of being treated as absent.
        return value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString() : throw new InvalidDataException("Origen/feed de producto no válido.");
    }
}
