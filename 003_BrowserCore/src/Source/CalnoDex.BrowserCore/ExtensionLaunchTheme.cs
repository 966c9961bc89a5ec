using System.IO;
using System.Text.Json;

namespace CalnoDex.BrowserCore;

/// <summary>Pacote configurational validado para cor/tint. Nenhum campo tem privilégio ou execução.</summary>
public static class ExtensionLaunchTheme
{
    public const string DirectoryName = "appearance-theme";
    private const int MaxBytes = 8192;
    public static void ValidateDirectory(string directory) => throw new NotImplementedException(); // SKELETON
    private static void ExactFields(JsonElement element, string[] fields)
    {
        if (element.ValueKind != JsonValueKind.Object || fields.Any(field => !element.TryGetProperty(field, out _))
            || element.EnumerateObject().Any(property => !fields.Contains(property.Name, StringComparer.Ordinal)))
            throw new InvalidDataException("El tema CalnoDex solo admite metadatos y colores/tintes; no admite permisos, background, HTML ni JavaScript.");
    }
    private static readonly string[] Colors = ["frame", "frame_inactive", "toolbar", "tab_text", "tab_background_text", "bookmark_text", "ntp_background", "ntp_text", "ntp_link", "button_background", "omnibox_background", "omnibox_text"];
}
