/*
 * Checks the Chromium command line produced by each launch kind. A BrowserRuntime is built over a
 * test bundle, and its StartProcess hook records the ProcessStartInfo instead of starting a
 * process. Profiles, the engine cache and the appearance cache all live in a temporary folder, and
 * the test uses the single profile the runtime creates in the catalog.
 */
using System.Diagnostics;
using CalnoDex.BrowserCore;

namespace CalnoDex.Tests;

public sealed class BrowserRuntimeLaunchTests
{
    [Theory]
    [InlineData("normal")]
    [InlineData("private")]
    [InlineData("url")]
    [InlineData("signing")]
    public async Task LaunchStartsChromiumWithTheArgumentsOfItsKind(string kind)
    {
        using var folder = new TestFolder();
        string bundle = TestBundle.Create(folder.Combine("bundle")), root = folder.Combine("profiles"), appearance = folder.Combine("appearance");
        ProcessStartInfo? started = null;
        // IsWindows is forced to true and ProfileSafety gets a delegate that returns false for
        // every input, so the launch path runs here on any host.
        var runtime = new BrowserRuntime(bundle, "1.0.0.0", new RuntimeServices
        {
            ProfileDirectoryOverride = root,
            IsWindows = () => true,
            ProfileSafetyFactory = () => new ProfileSafety(TimeProvider.System, _ => false),
            StartProcess = start => started = start,
            StockCurrent = async (b, ct) => await RuntimeServices.StockPackageAsync(b, await BrowserInstallation.VerifyAsync(b, ct), ct, folder.Combine("engines")),
            PrepareAppearance = (dir, ct) => BrowserAppearanceCache.PrepareCoreAsync(dir, appearance, true, ct),
        });
        IRuntimeInstallation installation = await runtime.CurrentAsync();
        LocalProfile profile = ProfilePresentation.ReadCatalog(root).Single();
        await (kind switch
        {
            "private" => installation.LaunchAsync(profile, incognito: true),
            "url" => installation.LaunchUrlAsync(profile, "https://example.org/expediente?id=7"),
            "signing" => installation.LaunchSigningAsync(profile),
            _ => installation.LaunchAsync(profile, incognito: false),
        });

        Assert.NotNull(started);
        Assert.Equal(Path.Combine(bundle, "chromium", "chrome.exe"), started.FileName);
        string[] args = [.. started.ArgumentList];
        // The profile directory is recovered from the first argument by stripping the
        // --user-data-dir= prefix, so later assertions can compare it as a path.
        string userData = args[0]["--user-data-dir=".Length..];
        Assert.Equal(["--user-data-dir=" + userData, "--no-first-run", "--new-window"], args[..3]);
        // A private launch uses an empty folder under private-sessions and opens the new-tab page
        // in incognito. It never prepares the appearance cache, so the appearance folder does not
        // exist afterwards.
        if (kind == "private")
        {
            Assert.Equal(Path.Combine(root, "private-sessions"), Path.GetDirectoryName(userData));
            Assert.Empty(Directory.EnumerateFileSystemEntries(userData));
            Assert.Equal(["--incognito", "chrome://newtab/"], args[3..]);
            Assert.False(Directory.Exists(appearance));
            return;
        }
        Assert.Equal(Path.Combine(root, "profiles", profile.Id), userData);
        Assert.True(Directory.Exists(userData));
        // Every other kind passes the bundle's extension and the single cached appearance folder
        // as one comma-separated --load-extension value. It then ends with one start address: the
        // requested URL, a fixed signing page, or the extension's new-tab page with a 32-hex-digit
        // accio-launch token.
        Assert.Equal("--load-extension=" + Path.Combine(bundle, "extension") + "," + Directory.GetDirectories(appearance).Single(), args[3]);
        Assert.Equal(5, args.Length);
        Assert.Matches(kind switch
        {
            "url" => @"\Ahttps://example\.org/expediente\?id=7\z",
            "signing" => @"\Ahttps://signing\.example/firmar\z",
            _ => @"\Achrome-extension://cmbmfllbhmekljgddlbihgbcmpjmkgla/newtab\.html\?accio-launch=[a-f0-9]{32}\z",
        }, args[4]);
    }
}
