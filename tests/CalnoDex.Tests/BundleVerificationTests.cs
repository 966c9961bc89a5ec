/*
 * Tests bundle verification and how failures are reported. BrowserFailureDiagnostics.Code maps
 * each InvalidDataException to a stage name, or to a chain of stages joined by " > ". The tests
 * also cover the runtime configuration parser and the appearance theme cache, which stores a theme
 * under the SHA-256 of its manifest.
 */
using System.Security.Cryptography;
using System.Text;
using CalnoDex.BrowserCore;

namespace CalnoDex.Tests;

public sealed class BundleVerificationTests
{
    [Fact]
    public async Task VerifiesBundleWithItsVersionAndRevision()
    {
        using var folder = new TestFolder();
        var bundle = TestBundle.Create(folder.Combine("bundle"));
        TestBundle.Write(bundle, "chromium/Dictionaries/es-ES-3-0.bdic", [1]); // downloaded by Chromium beside chrome.exe
        var installation = await BrowserInstallation.VerifyAsync(bundle);
        Assert.Equal((TestBundle.Version, TestBundle.Revision), (installation.Version, installation.Revision));
    }

    [Theory]
    [InlineData("tampered", "package-files")]
    [InlineData("chromium/extra.dll", "engine-inventory")]
    [InlineData("extension/extra.js", "extension-inventory")]
    [InlineData("x86", "engine-executable")]
    public async Task RefusesAlteredBundle(string change, string stage)
    {
        using var folder = new TestFolder();
        var bundle = TestBundle.Create(folder.Combine("bundle"));
        var exe = Path.Combine(bundle, "chromium", "chrome.exe");
        var bytes = TestBundle.WindowsX64Executable();
        // "tampered" changes one byte of the executable without updating the manifest, so the file
        // hashes fail. "x86" writes 0x14C at offset 0x44 and then rewrites the manifest, so the
        // hashes match and only the executable check fails. Any other value adds an unlisted file
        // to the engine or extension folder.
        if (change == "tampered") { bytes[200] = 1; File.WriteAllBytes(exe, bytes); }
        else if (change == "x86") { BitConverter.GetBytes((ushort)0x14C).CopyTo(bytes, 0x44); File.WriteAllBytes(exe, bytes); TestBundle.WriteManifest(bundle); }
        else TestBundle.Write(bundle, change, [1]);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => BrowserInstallation.VerifyAsync(bundle));
        Assert.Equal(stage, BrowserFailureDiagnostics.Code(error));
    }

    [Theory]
    [InlineData(false, "engine-selection > bundle > package-files")]
    [InlineData(true, "engine-selection > cached-engine > package-manifest")]
    public async Task FailureCodeNamesTheStageChain(bool brokenCachedEngine, string code)
    {
        using var folder = new TestFolder();
        var bundle = TestBundle.Create(folder.Combine("bundle"));
        var cache = folder.Combine("engines");
        // With a selected.json that points at an empty revision folder, failure comes from the
        // cached engine's manifest. Without it, a zeroed signing host fails the bundle's own file
        // check. Either way the code lists every stage from engine-selection down.
        if (brokenCachedEngine)
        {
            Directory.CreateDirectory(Path.Combine(cache, "1234568"));
            File.WriteAllText(Path.Combine(cache, "selected.json"), """{"revision":"1234568"}""");
        }
        else File.WriteAllBytes(Path.Combine(bundle, "signing-host", "CalnoDex.SigningHost.exe"), new byte[256]);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => BrowserUpdater.CurrentAsync(bundle, cache));
        Assert.Equal(code, BrowserFailureDiagnostics.Code(error));
    }

    /// <summary>
    /// Each JSON is refused for a different reason: an unknown extra field, update addresses, a
    /// different build flavor and channel, or bundledTools set to false.
    /// </summary>
    [Theory]
    [InlineData("""{"schemaVersion":1,"buildFlavor":"chromium-upstream","channel":"snapshot","bundledTools":true,"extra":1}""")]
    [InlineData("""{"schemaVersion":1,"buildFlavor":"chromium-upstream","channel":"snapshot","bundledTools":true,"updateOrigin":"https://updates.example/","updateFeed":"https://updates.example/feed.json"}""")]
    [InlineData("""{"schemaVersion":1,"buildFlavor":"calnodex-chromium-fork","channel":"beta","bundledTools":true}""")]
    [InlineData("""{"schemaVersion":1,"buildFlavor":"chromium-upstream","channel":"snapshot","bundledTools":false}""")]
    public void RuntimeConfigurationRefuses(string json)
        => Assert.Throws<InvalidDataException>(() => BrowserRuntimeConfiguration.Parse(Encoding.UTF8.GetBytes(json)));

    [Fact]
    public async Task AppearanceCachePublishesThemeUnderItsHash()
    {
        using var folder = new TestFolder();
        var theme = Path.Combine(TestBundle.Create(folder.Combine("bundle")), "extension", "appearance-theme");
        var cache = folder.Combine("appearance");
        using var lease = await BrowserAppearanceCache.PrepareCoreAsync(theme, cache, windows: true, default);
        var source = File.ReadAllBytes(Path.Combine(theme, "manifest.json"));
        // The cache folder is named by the lowercase hex SHA-256 of manifest.json, and the
        // manifest is copied into it byte for byte.
        Assert.Equal(Path.Combine(cache, Convert.ToHexStringLower(SHA256.HashData(source))), lease.Directory);
        Assert.Equal(source, File.ReadAllBytes(Path.Combine(lease.Directory, "manifest.json")));
    }

    [Fact]
    public async Task AppearanceCacheRefusesThemeWithExtraField()
    {
        using var folder = new TestFolder();
        var theme = folder.Combine("theme");
        TestBundle.Write(theme, "manifest.json", Encoding.UTF8.GetBytes(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "extension", "appearance-theme", "manifest.json"))
                .Replace("\"theme\":", "\"permissions\": [\"tabs\"], \"theme\":")));
        var error = await Assert.ThrowsAsync<InvalidDataException>(
            () => BrowserAppearanceCache.PrepareCoreAsync(theme, folder.Combine("appearance"), windows: true, default));
        Assert.Equal("theme-cache > theme-source", BrowserFailureDiagnostics.Code(error));
        Assert.False(Directory.Exists(folder.Combine("appearance")));
    }
}
