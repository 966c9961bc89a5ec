/*
 * Builds a throwaway copy of the launcher's bundle on disk for tests: Create writes the runtime
 * configuration, two minimal executables and the extension files copied from the test output
 * folder, then calls WriteManifest last so the manifest's SHA-256 hashes and sizes cover every
 * file already written. Tests that change bundle files afterwards can call WriteManifest again to
 * refresh the inventory.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CalnoDex.BrowserCore;

namespace CalnoDex.Tests;

/// <summary>Lays out the bundle the launcher expects (upstream flavor) in a folder, with a computed manifest.</summary>
internal static class TestBundle
{
    public const string Version = "120.0.6099.0", Revision = "1234567";

    /// <summary>The smallest file that <see cref="BrowserInstallation.ValidateExecutable"/> takes for Windows x64.</summary>
    public static byte[] WindowsX64Executable()
    {
        // Follows the PE layout: "MZ" at offset 0, offset 0x3C holds the position of the "PE\0\0"
        // signature (0x40 here), and the machine field that follows the 4-byte signature, at 0x44,
        // is set to 0x8664, the AMD64 machine type.
        var bytes = new byte[256];
        bytes[0] = (byte)'M'; bytes[1] = (byte)'Z';
        BitConverter.GetBytes(0x40).CopyTo(bytes, 0x3C);
        "PE\0\0"u8.CopyTo(bytes.AsSpan(0x40));
        BitConverter.GetBytes((ushort)0x8664).CopyTo(bytes, 0x44);
        return bytes;
    }

    public static string Create(string directory, string revision = Revision)
    {
        // The manifest must be written after every file below, because it hashes what is on disk
        // at that moment.
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, BrowserRuntimeConfiguration.FileName),
            """{"schemaVersion":1,"buildFlavor":"chromium-upstream","channel":"snapshot","bundledTools":true}""");
        Write(directory, "chromium/chrome.exe", WindowsX64Executable());
        Write(directory, "signing-host/CalnoDex.SigningHost.exe", WindowsX64Executable());
        // Copies every file under the "extension" folder next to the test binaries, so that folder
        // must exist in the output or enumeration throws.
        var extension = Path.Combine(AppContext.BaseDirectory, "extension");
        foreach (var file in Directory.EnumerateFiles(extension, "*", SearchOption.AllDirectories))
            Write(directory, "extension/" + Path.GetRelativePath(extension, file).Replace('\\', '/'), File.ReadAllBytes(file));
        WriteManifest(directory, revision);
        return directory;
    }

    public static void Write(string root, string relative, byte[] bytes)
    {
        var path = Path.Combine(root, relative);
        // Creates any missing parent folders, so nested relative paths such as
        // "chromium/chrome.exe" can be written into an empty root.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>Inventories every file under chromium/, extension/ and signing-host/.</summary>
    public static void WriteManifest(string directory, string revision = Revision, string version = Version)
    {
        // Absent folders are skipped rather than failing, and the manifest file itself sits at the
        // root, outside the three scanned folders, so it never lists itself; relative paths are
        // normalized to forward slashes.
        var files = new[] { "chromium", "extension", "signing-host" }
            .Select(d => Path.Combine(directory, d)).Where(Directory.Exists)
            .SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
            .Select(f => new PackageFile(Path.GetRelativePath(directory, f).Replace('\\', '/'),
                Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(f))), new FileInfo(f).Length))
            .ToList();
        var manifest = new PackageManifest(version, revision,
            $"https://storage.googleapis.com/chromium-browser-snapshots/Win_x64/{revision}/chrome-win.zip",
            new string('a', 64), files);
        File.WriteAllBytes(Path.Combine(directory, "browser-manifest.json"), JsonSerializer.SerializeToUtf8Bytes(manifest, LocalPaths.JsonOptions));
    }
}
