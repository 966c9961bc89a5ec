/*
 * Validates and launches a locally bundled Chromium extension that replaces the new-tab page.
 * LoadDirectoryArgument turns the extension folder into a --load-extension switch.
 * NewLaunchPageUrl builds a per-launch new-tab address that IsInitialPageArgument later
 * recognises. ValidateDirectory checks the folder's manifest, the files it references and its
 * public key, and stops at the first failure: the Text, Object, RequireIcons and RequireFile
 * helpers each throw InvalidDataException on the first rule that fails.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalnoDex.BrowserCore;

/// <summary>Contrato del paquete sidecar local del rebrand. No usa la Web Store, firmas remotas ni credenciales.</summary>
public static class ExtensionLaunchContract
{
    public const string ExtensionId = "cmbmfllbhmekljgddlbihgbcmpjmkgla";
    public const string NewTabUrl = "chrome-extension://cmbmfllbhmekljgddlbihgbcmpjmkgla/newtab.html";
    public const int MaxManifestBytes = 131_072;
    /// <summary>
    /// The GUID's "N" format is 32 lowercase hex digits, exactly what the regex in
    /// IsInitialPageArgument accepts, so every URL built here is recognised as an initial page.
    /// </summary>
    public static string NewLaunchPageUrl() => NewTabUrl + "?accio-launch=" + Guid.NewGuid().ToString("N");
    public static string LoadDirectoryArgument(string extensionDirectory)
    {
        // Blank paths and any control character are rejected before the path is resolved.
        if (string.IsNullOrWhiteSpace(extensionDirectory) || extensionDirectory.Any(char.IsControl))
            throw new InvalidDataException("La carpeta de la extensión CalnoDex no es válida.");
        string directory = Path.GetFullPath(extensionDirectory);
        // The check runs after GetFullPath, so a comma that enters the path through the current
        // directory is caught as well.
        if (directory.Contains(','))
            throw new InvalidDataException("La carpeta de la extensión CalnoDex contiene una coma. Extrae el paquete en una ruta sin comas; Chromium separa extensiones por ese carácter.");
        return "--load-extension=" + directory;
    }
    /// <summary>
    /// Accepts only three exact forms: the stock new-tab URL, the bare extension page, or that page
    /// with an accio-launch token of 32 lowercase hex characters. \A and \z anchor the whole
    /// string, and Regex.Escape keeps the URL's dots and slashes literal.
    /// </summary>
    public static bool IsInitialPageArgument(string argument)
        => argument == "chrome://newtab/" || argument == NewTabUrl
           || Regex.IsMatch(argument, "\\A" + Regex.Escape(NewTabUrl) + "\\?accio-launch=[a-f0-9]{32}\\z");
    /// <summary>Checks the bundled extension folder: bounded manifest, required fields, icons, new-tab page and the key of <see cref="ExtensionId"/>.</summary>
    public static void ValidateDirectory(string directory)
    {
        string root = Path.GetFullPath(directory);
        // Runs on the root before any file under it is opened.
        LocalPaths.RejectLink(root);
        string path = LocalPaths.Within(root, "manifest.json");
        // The manifest must be 1 to 131072 bytes, and the length is checked before reading, so an
        // oversized file is never loaded into memory.
        if (!File.Exists(path) || new FileInfo(path).Length is <= 0 or > MaxManifestBytes)
            throw new InvalidDataException("No se puede cargar CalnoDex: manifest ausente o demasiado grande.");
        using JsonDocument document = LocalPaths.ParseStrict(File.ReadAllBytes(path));
        JsonElement manifest = document.RootElement;
        // Comparing raw JSON text means only the literal number 3 passes; the string "3" or the
        // number 3.0 fail.
        if (manifest.ValueKind != JsonValueKind.Object || !manifest.TryGetProperty("manifest_version", out JsonElement version) || version.GetRawText() != "3")
            throw new InvalidDataException("El manifest de CalnoDex debe ser manifest_version 3.");
        // Called only for their checks: name and version must be non-blank strings with no control
        // characters.
        Text(manifest, "name");
        Text(manifest, "version");
        // The override must name exactly newtab.html, and that file must then exist and be
        // non-empty.
        if (Text(Object(manifest, "chrome_url_overrides"), "newtab") != "newtab.html")
            throw new InvalidDataException("La nueva pestaña de CalnoDex no es la incluida.");
        RequireFile(root, "newtab.html");
        if (!manifest.TryGetProperty("icons", out JsonElement icons))
            throw new InvalidDataException("El inventario de iconos de CalnoDex no es válido.");
        RequireIcons(root, icons);
        byte[] key;
        // A key that is not valid base64 is reported as InvalidDataException rather than
        // FormatException.
        try { key = Convert.FromBase64String(Text(manifest, "key")); }
        catch (FormatException) { throw new InvalidDataException("Clave pública de CalnoDex no válida."); }
        // An empty key or one over 4096 bytes is rejected before hashing. Otherwise the ID derived
        // from the key must equal ExtensionId, which binds the folder to that fixed ID.
        if (key.Length is 0 or > 4096 || IdFromPublicKey(key) != ExtensionId)
            throw new InvalidDataException("La clave de la extensión no corresponde a CalnoDex.");
    }
    /// <summary>
    /// Returns a required string property. The parent must be an object, and the value must be a
    /// non-blank string without control characters.
    /// </summary>
    private static string Text(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out JsonElement value)
            || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString())
            || value.GetString()!.Any(char.IsControl))
            throw new InvalidDataException("Campo requerido del manifest de CalnoDex no válido: " + name);
        return value.GetString()!;
    }
    private static JsonElement Object(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Objeto requerido del manifest de CalnoDex no válido: " + name);
        return value;
    }
    private static void RequireIcons(string root, JsonElement icons)
    {
        // A single icon path may be given as a string. Any other shape must be an object with 1 to
        // 20 entries.
        if (icons.ValueKind == JsonValueKind.String) { RequireFile(root, icons.GetString()); return; }
        if (icons.ValueKind != JsonValueKind.Object || icons.EnumerateObject().Count() is < 1 or > 20)
            throw new InvalidDataException("El inventario de iconos de CalnoDex no es válido.");
        foreach (JsonProperty item in icons.EnumerateObject())
        {
            // Each key must parse as a size from 1 to 1024 and each value must be a path string,
            // e.g. "48": "icons/48.png", and that file must exist.
            if (!int.TryParse(item.Name, out int size) || size is < 1 or > 1024 || item.Value.ValueKind != JsonValueKind.String)
                throw new InvalidDataException("Tamaño/ruta de icono de CalnoDex no válido.");
            RequireFile(root, item.Value.GetString());
        }
    }
    /// <summary>
    /// Resolves the path through LocalPaths.Within and requires a non-empty file there.
    /// </summary>
    private static void RequireFile(string root, string? relative)
    {
        string path = LocalPaths.Within(root, relative);
        if (!File.Exists(path) || new FileInfo(path).Length == 0)
            throw new InvalidDataException("No se puede cargar CalnoDex: archivo local requerido ausente o vacío: " + relative);
    }
    /// <summary>
    /// Derives a Chromium-style extension ID by hashing the key with SHA-256 and keeping the first
    /// 16 bytes. Each byte is split into its high and low nibbles, and each nibble is mapped to
    /// 'a'+nibble, giving 32 characters in a–p. For example, byte 0x3F gives 'd' then 'p'.
    /// </summary>
    internal static string IdFromPublicKey(byte[] publicKey)
        => string.Concat(System.Security.Cryptography.SHA256.HashData(publicKey).Take(16)
            .SelectMany(b => new[] { (char)('a' + (b >> 4)), (char)('a' + (b & 15)) }));
}
