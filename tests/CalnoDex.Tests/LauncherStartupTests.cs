/*
 * Tests launcher startup: StartupArguments.Parse maps command-line arguments to a mode and an
 * optional URL, and StartupExecution.OpenBrowserAsync turns a parsed start into one call on a
 * runtime installation for the selected profile. RecordingInstallation logs each launch as a
 * formatted string, so a test can compare the exact call made, and the settings start must produce
 * none.
 */
using CalnoDex.BrowserCore;
using CalnoDex.BrowserLauncher;

namespace CalnoDex.Tests;

public sealed class LauncherStartupTests
{
    /// <summary>
    /// Id of the built-in first profile, which the catalog reads back under the name Principal.
    /// </summary>
    private const string DefaultProfile = "00000000000000000000000000000001";

    [Theory]
    [InlineData(new string[0], "Normal", null)]
    [InlineData(new[] { "--private" }, "Private", null)]
    [InlineData(new[] { "--settings" }, "Settings", null)]
    [InlineData(new[] { "--windows-url", "https://portal.example/expediente?id=7" }, "WindowsUrl", "https://portal.example/expediente?id=7")]
    [InlineData(new[] { "--incognito" }, null, null)]
    [InlineData(new[] { "--windows-url", "file:///C:/Windows/win.ini" }, null, null)]
    public void ParsesOnlyTheDocumentedStarts(string[] args, string? mode, string? url)
    {
        // A null mode marks input that must be refused, such as the unknown --incognito flag or a
        // file URL, with either ArgumentException or InvalidDataException.
        if (mode is null)
        {
            Assert.True(Record.Exception(() => StartupArguments.Parse(args)) is ArgumentException or InvalidDataException);
            return;
        }
        var parsed = StartupArguments.Parse(args);
        Assert.Equal(mode, parsed.Mode.ToString());
        Assert.Equal(url, parsed.Url);
    }

    [Fact]
    public void A_link_longer_once_escaped_still_passes_the_launch_check()
    {
        // Each ñ is two UTF-8 bytes and escapes to %C3%B1, so the 400-character tail grows to 2400
        // characters once escaped, and ReadWindowsUrlArgument must still accept the parsed URL.
        var parsed = StartupArguments.Parse(["--windows-url", "https://sede.example/tramite?q=" + new string('ñ', 400)]);
        Assert.StartsWith("https://sede.example/tramite?q=%C3%B1", WindowsIntegrationPlan.ReadWindowsUrlArgument(["--windows-url", parsed.Url!]));
    }

    [Theory]
    [InlineData(new string[0], "launch " + DefaultProfile + " private=False")]
    [InlineData(new[] { "--private" }, "launch " + DefaultProfile + " private=True")]
    [InlineData(new[] { "--windows-url", "https://portal.example/a" }, "url " + DefaultProfile + " https://portal.example/a")]
    public async Task StartOpensTheDefaultCatalogProfile(string[] args, string expected)
    {
        // The catalog folder is empty, and the expected calls show the start landing on the
        // default profile id.
        using var folder = new TestFolder();
        var installation = new RecordingInstallation();
        await StartupExecution.OpenBrowserAsync(
            StartupArguments.Parse(args),
            _ => Task.FromResult<IRuntimeInstallation>(installation),
            () => StartupProfileSelection.Select(ProfilePresentation.ReadCatalog(folder.Combine("profiles"))),
            CancellationToken.None);
        Assert.Equal([expected], installation.Calls);
    }

    [Fact]
    public async Task SettingsStartNeverOpensTheBrowser()
    {
        var installation = new RecordingInstallation();
        // A settings start throws InvalidOperationException, and the recorder must still hold no
        // call afterwards.
        await Assert.ThrowsAsync<InvalidOperationException>(() => StartupExecution.OpenBrowserAsync(
            StartupArguments.Parse(["--settings"]), _ => Task.FromResult<IRuntimeInstallation>(installation), () => new LocalProfile(DefaultProfile, "Principal"), CancellationToken.None));
        Assert.Empty(installation.Calls);
    }

    /// <summary>
    /// Fixed version, revision and paths; LaunchSigningAsync throws, so any signing launch would
    /// fail the test.
    /// </summary>
    private sealed class RecordingInstallation : IRuntimeInstallation
    {
        public List<string> Calls { get; } = [];
        public string Version => "130.0.0.1";
        public string Revision => "1300001";
        public string Directory => "bundle";
        public string ExtensionDirectory => "bundle/extension";
        public string SigningHostExecutable => "bundle/signing-host/CalnoDex.SigningHost.exe";
        public Task LaunchAsync(LocalProfile profile, bool incognito, bool openWorkspaces = false, CancellationToken ct = default)
        {
            // This format is what the InlineData expectations compare against; the workspaces
            // suffix appears only when requested, so the tested starts must not request it.
            Calls.Add($"launch {profile.Id} private={incognito}" + (openWorkspaces ? " workspaces" : ""));
            return Task.CompletedTask;
        }
        public Task LaunchUrlAsync(LocalProfile profile, string url, CancellationToken ct = default)
        {
            Calls.Add($"url {profile.Id} {url}");
            return Task.CompletedTask;
        }
        public Task LaunchSigningAsync(LocalProfile profile, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
