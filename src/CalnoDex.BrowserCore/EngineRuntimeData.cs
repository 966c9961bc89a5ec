/*
 * Decides which files may sit in the engine's chromium/Dictionaries folder: .bdic or .tmp files
 * with restricted names, each capped at 64 MiB. VerifyDictionariesDirectory walks that folder and
 * throws on any link, subfolder, disallowed name or oversized file.
 */
using System.IO;
using System.IO.Compression;

namespace CalnoDex.BrowserCore;

internal static class EngineRuntimeData
{
    internal const string DictionariesDirectory = "chromium/Dictionaries";
    internal const long MaxDictionaryBytes = 64L * 1_048_576;

    internal static bool IsDictionariesDirectory(string relative) =>
        relative == DictionariesDirectory;

    /// <summary>
    /// For example, chromium/Dictionaries/en-US-10-1.bdic passes, while .x.bdic, a/b.bdic and names
    /// over 120 characters fail. Only ASCII letters, digits, '-', '.' and '_' are allowed, and the
    /// suffix is matched case-insensitively.
    /// </summary>
    internal static bool IsDictionaryFile(string relative)
    {
        if (!relative.StartsWith($"{DictionariesDirectory}/", StringComparison.Ordinal))
            return false;
        string name = relative[(DictionariesDirectory.Length + 1)..];
        if (name.Length > 120 || name.Length == 0 || name.Contains('/') || name.StartsWith('.'))
            return false;
        foreach (char c in name)
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_'))
                return false;
        return name.EndsWith(".bdic", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
    }

    internal static void VerifyDictionariesDirectory(
        string packageDirectory,
        string path)
    {
        LocalPaths.RejectLink(path);
        foreach (string entry in Directory.EnumerateFileSystemEntries(path))
        {
            LocalPaths.RejectLink(entry);
            // Separators become '/' so the path matches the form IsDictionaryFile expects.
            string relative = Path.GetRelativePath(packageDirectory, entry)
                .Replace(Path.DirectorySeparatorChar, '/');
            if (Directory.Exists(entry)
                || !IsDictionaryFile(relative)
                || new FileInfo(entry).Length > MaxDictionaryBytes)
                throw new InvalidDataException(
                    "Contenido no admitido en diccionarios del motor: " + relative);
        }
    }
}
