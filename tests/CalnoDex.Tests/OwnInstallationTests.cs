/*
 * Tests OwnInstallation, which copies a bundle into a versioned folder under the install root,
 * checks it and records it as the current selection. Each test builds a fresh bundle with Bundle
 * and installs it, then checks what CurrentAsync reports after tampering, withdrawal or a refused
 * install.
 */
using CalnoDex.BrowserCore;

namespace CalnoDex.Tests;

public sealed class OwnInstallationTests
{
    [Fact]
    public async Task InstallsVerifiedCopyAndSelectsIt()
    {
        using var folder = new TestFolder();
        var installer = new OwnInstallation(folder.Combine("install"));

        var installed = await installer.InstallAsync(Bundle(folder), "1.2.3.4", true);

        // The versioned directory name begins with the given version and a dash; the rest of the
        // name is not asserted.
        Assert.StartsWith(folder.Combine("install", "versions", "1.2.3.4-"), installed.Directory);
        Assert.Equal((TestBundle.Version, TestBundle.Revision), (installed.Version, installed.Revision));
        Assert.Equal(Path.Combine(installed.Directory, "CalnoDex.Browser.exe"), installed.LauncherExecutable);
        Assert.True(File.Exists(Path.Combine(installed.Directory, "CalnoDex.Launcher.dll")));
        // CurrentAsync must return a value equal to the one InstallAsync returned.
        Assert.Equal(installed, await installer.CurrentAsync());
    }

    [Theory]
    [InlineData("chromium/chrome.exe")]
    [InlineData("CalnoDex.Launcher.dll")]
    [InlineData("version.dll")]
    public async Task TamperedInstallationIsRefused(string file)
    {
        using var folder = new TestFolder();
        var installer = new OwnInstallation(folder.Combine("install"));
        var installed = await installer.InstallAsync(Bundle(folder), "1.2.3.4", true);

        // Overwriting one installed file with a valid x64 image plus one extra byte makes
        // CurrentAsync throw rather than return null or the old selection.
        TestBundle.Write(installed.Directory, file, TestBundle.WindowsX64Executable().Concat(new byte[] { 1 }).ToArray());

        await Assert.ThrowsAsync<InvalidDataException>(() => installer.CurrentAsync());
    }

    [Fact]
    public async Task WithdrawRemovesOnlyTheSelection()
    {
        using var folder = new TestFolder();
        var installer = new OwnInstallation(folder.Combine("install"));
        var installed = await installer.InstallAsync(Bundle(folder), "1.2.3.4", true);

        // Withdrawal without consent throws and leaves the selection intact; with consent it
        // clears the selection but leaves the installed files, and its message mentions binarios.
        await Assert.ThrowsAsync<InvalidOperationException>(() => installer.WithdrawAsync(false));
        Assert.NotNull(await installer.CurrentAsync());
        var withdrawal = await installer.WithdrawAsync(true);

        Assert.Contains("binarios", withdrawal.Message);
        Assert.True(File.Exists(installed.LauncherExecutable));
        Assert.Null(await installer.CurrentAsync());
    }

    [Theory]
    [InlineData(false, true, typeof(InvalidOperationException))]
    [InlineData(true, false, typeof(InvalidDataException))]
    public async Task InstallIsRefusedWithoutConsentOrLauncher(bool consent, bool launcher, Type refusal)
    {
        using var folder = new TestFolder();
        var bundle = Bundle(folder);
        // Removing the launcher executable makes install throw InvalidDataException, while missing
        // consent gives InvalidOperationException; in both cases nothing is selected afterwards.
        if (!launcher) File.Delete(Path.Combine(bundle, "CalnoDex.Browser.exe"));
        var installer = new OwnInstallation(folder.Combine("install"));

        await Assert.ThrowsAsync(refusal, () => installer.InstallAsync(bundle, "1.2.3.4", consent));

        Assert.Null(await installer.CurrentAsync());
    }

    /// <summary>
    /// The test bundle plus a launcher executable built as a minimal x64 image and a three-byte
    /// launcher DLL.
    /// </summary>
    private static string Bundle(TestFolder folder)
    {
        var bundle = TestBundle.Create(folder.Combine("bundle"));
        File.WriteAllBytes(Path.Combine(bundle, "CalnoDex.Browser.exe"), TestBundle.WindowsX64Executable());
        File.WriteAllBytes(Path.Combine(bundle, "CalnoDex.Launcher.dll"), [1, 2, 3]);
        return bundle;
    }
}
