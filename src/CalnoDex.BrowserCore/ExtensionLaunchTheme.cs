/*
 * Validates a theme-only extension folder whose manifest.json is at most 8192 bytes. The manifest
 * must hold exactly the manifest version, name, version and a theme, and the theme must hold
 * exactly the listed colour keys, each an RGB triple. ExactFields is applied level by level, so
 * any extra or missing key at the root, in theme or in colors fails with InvalidDataException.
 */
using System.IO;
using System.Text.Json;

namespace CalnoDex.BrowserCore;

/// <summary>Pacote configurational validado para cor/tint. Nenhum campo tem privilégio ou execução.</summary>
public static class ExtensionLaunchTheme
{
    public const string DirectoryName = "appearance-theme";
    private const int MaxBytes = 8192;
    /// <summary>Admits only theme metadata and the listed RGB colours.</summary>
    public static void ValidateDirectory(string directory)
    {
        var path = LocalPaths.Within(directory, "manifest.json");
        if (!File.Exists(path) || new FileInfo(path).Length is <= 0 or > MaxBytes)
            throw new InvalidDataException("Tema CalnoDex ausente o demasiado grande.");
        using var document = LocalPaths.ParseStrict(File.ReadAllBytes(path));
        var root = document.RootElement;
        ExactFields(root, ["manifest_version", "name", "version", "theme"]);
        // manifest_version must be the literal number 3. name and version only need to be strings
        // here, and blank strings pass.
        if (root.GetProperty("manifest_version").GetRawText() != "3" || root.GetProperty("name").ValueKind != JsonValueKind.String
            || root.GetProperty("version").ValueKind != JsonValueKind.String)
            throw new InvalidDataException("Metadatos del tema CalnoDex no válidos.");
        var theme = root.GetProperty("theme");
        ExactFields(theme, ["colors"]);
        var colors = theme.GetProperty("colors");
        // Every one of the twelve names in Colors is required, not merely allowed.
        ExactFields(colors, Colors);
        // Each value must be a three-element array of integers from 0 to 255, e.g. [32, 33, 36]. A
        // fraction fails TryGetInt32, and 256 fails the range check.
        foreach (var color in colors.EnumerateObject())
            if (color.Value.ValueKind != JsonValueKind.Array || color.Value.GetArrayLength() != 3
                || color.Value.EnumerateArray().Any(c => !c.TryGetInt32(out var value) || value is < 0 or > 255))
                throw new InvalidDataException("Color del tema CalnoDex no válido: " + color.Name);
    }
    private static void ExactFields(JsonElement element, string[] fields)
    {
        // Requires an object holding every listed field and no other. The comparison is ordinal,
        // so a key differing only in case counts as both missing and extra.
        if (element.ValueKind != JsonValueKind.Object || fields.Any(field => !element.TryGetProperty(field, out _))
            || element.EnumerateObject().Any(property => !fields.Contains(property.Name, StringComparer.Ordinal)))
            throw new InvalidDataException("El tema CalnoDex solo admite metadatos y colores/tintes; no admite permisos, background, HTML ni JavaScript.");
    }
    private static readonly string[] Colors = ["frame", "frame_inactive", "toolbar", "tab_text", "tab_background_text", "bookmark_text", "ntp_background", "ntp_text", "ntp_link", "button_background", "omnibox_background", "omnibox_text"];
}
