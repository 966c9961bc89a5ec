/*
 * Declares the profile and package records along with path and JSON helpers used when reading
 * local files. Within turns a slash-separated relative path into a full path under a root and
 * rejects links along the way. ParseStrict loads JSON with a depth limit and without repeated
 * property names.
 */
using System.Text.Json;

namespace CalnoDex.BrowserCore;

/// <summary>Local profile metadata stored outside Chromium data.</summary>
public sealed record LocalProfile(string Id, string Name);

/// <summary>A pinned package entry with its declared size and checksum.</summary>
public sealed record PackageFile(string Name, string Sha256, long Size);

/// <summary>The pinned package description and its expected contents.</summary>
public sealed record PackageManifest(string Version, string Revision, string SourceUrl, string ArchiveSha256,
    List<PackageFile> Files);

/// <summary>Local-only filesystem convention helpers; they grant no web access.</summary>
public static class LocalPaths
{
    public static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>Resolves a relative package path, refusing ancestors or drive escaping and every link ancestor.</summary>
    public static string Within(string root, string relative)
    {
        // Rejects backslashes, colons, a leading slash, and empty, '.' or '..' segments, so 'a//b'
        // and 'a/' fail before any path is built.
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') || relative.Contains(':') ||
            relative.StartsWith('/') || relative.Split('/').Any(p => p is "" or "." or ".."))
            throw new InvalidDataException("Ruta de paquete no válida.");
        // Trimming and then re-adding one separator keeps the prefix test exact: root C:\data
        // yields C:\data\, so a sibling path C:\data2\x does not match.
        var trimmed = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var rootPath = trimmed + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(rootPath, relative));
        if (!full.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Ruta fuera del paquete.");
        var current = trimmed;
        RejectLink(current);
        // Each prefix is checked in turn, for example root, root/abc and root/abc/manifest.json,
        // and parts that do not exist yet pass.
        foreach (var part in relative.Split('/'))
        {
            current = Path.Combine(current, part);
            RejectLink(current);
        }
        return full;
    }

    public static void RejectLink(string path)
    {
        // A path that does not exist passes, which is why callers that create a path check it
        // again afterwards.
        if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("No se permiten enlaces o redirecciones de carpetas.");
    }

    /// <summary>Parses depth-bounded JSON without duplicate property names.</summary>
    public static JsonDocument ParseStrict(byte[] bytes)
    {
        var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 20 });
        try { Check(document.RootElement); return document; }
        catch { document.Dispose(); throw; }
    }

    private static void Check(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Names are compared ignoring case, matching the case-insensitive JsonOptions, so
            // 'Name' and 'name' in one object also count as duplicates.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject())
            {
                if (!seen.Add(property.Name)) throw new InvalidDataException("Campo JSON duplicado.");
                Check(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var value in element.EnumerateArray()) Check(value);
        }
    }
}
