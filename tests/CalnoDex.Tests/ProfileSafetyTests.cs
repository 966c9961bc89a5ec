/*
 * Tests profile safety: ProfilePresentation creates and reads the profile catalog,
 * ProfileSafety.CheckAsync runs a preflight, and PrepareAsync either blocks with a reason code or
 * hands out a lease whose GetArgumentsAsync checks the state again right before launch. ManualTime
 * lets a test move the clock, and the shared callback lets a test report a directory as shared.
 * While a prepared lease is alive the startup gate is held, so creating another profile is
 * refused.
 */
using CalnoDex.BrowserCore;

namespace CalnoDex.Tests;

public sealed class ProfileSafetyTests
{
    /// <summary>
    /// The frequency equals ticks per second, so adding a TimeSpan's ticks to Ticks moves
    /// timestamps forward by exactly that duration.
    /// </summary>
    private sealed class ManualTime : TimeProvider
    {
        public long Ticks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => Ticks;
    }

    /// <summary>
    /// Defaults to the system clock and to treating no directory as shared.
    /// </summary>
    private static ProfileSafety Safety(TimeProvider? time = null, Func<string, bool>? shared = null) => new(time ?? TimeProvider.System, shared ?? (_ => false));

    [Fact]
    public void CreatedProfileIsReadBackFromTheCatalog()
    {
        using var folder = new TestFolder();
        string root = folder.Combine("root");
        // The name is trimmed, the catalog lists the default Principal profile first and the new
        // one after it, and a name differing only in case is refused.
        LocalProfile created = ProfilePresentation.Create(root, " Trabajo ", true);
        Assert.Equal("Trabajo", created.Name);
        Assert.Equal([new("00000000000000000000000000000001", "Principal"), created], ProfilePresentation.ReadCatalog(root));
        Assert.Throws<InvalidOperationException>(() => ProfilePresentation.Create(root, "trabajo", true));
    }

    [Fact]
    public async Task PreflightPassesOnlyThroughTheWindowsChecks()
    {
        using var folder = new TestFolder();
        string root = folder.Combine("root");
        LocalProfile profile = ProfilePresentation.Create(root, "Trabajo", true);
        // The preflight passes and inspects at least one entry, but it does not create the
        // profiles folder.
        ProfileSafetyReport report = await Safety().CheckAsync(new(root, profile, ProfileLaunchMode.Normal));
        Assert.Equal((ProfileSafetyState.PreflightPassed, ProfileSafetyCode.PreflightPassed), (report.State, report.Code));
        Assert.True(report.InspectedEntries > 0);
        Assert.False(Directory.Exists(Path.Combine(root, "profiles")));
        // On Windows the test ends here; elsewhere an instance from the parameterless constructor
        // reports UnsupportedPlatform, unlike the instance built with injected time and shared
        // check.
        if (OperatingSystem.IsWindows()) return;
        report = await new ProfileSafety().CheckAsync(new(root, profile, ProfileLaunchMode.Normal));
        Assert.Equal((ProfileSafetyState.Unsupported, ProfileSafetyCode.UnsupportedPlatform), (report.State, report.Code));
    }

    [Theory]
    [InlineData("link", ProfileSafetyCode.LinkOrReparsePoint)]
    [InlineData("file", ProfileSafetyCode.NotDirectory)]
    [InlineData("shared", ProfileSafetyCode.SharedDirectory)]
    [InlineData("unlisted", ProfileSafetyCode.ProfileNotSelected)]
    [InlineData("gate-held", ProfileSafetyCode.StartupBusy)]
    [InlineData("gate-written", ProfileSafetyCode.InvalidStartupLock)]
    [InlineData("lock-stale", ProfileSafetyCode.UnverifiedBrowserLock)]
    [InlineData("lock-held", ProfileSafetyCode.ProfileInUse)]
    [InlineData("private-retained", ProfileSafetyCode.PrivateSessionLimit)]
    public async Task PrepareRefusesUnsafeProfileState(string fault, ProfileSafetyCode code)
    {
        using var folder = new TestFolder();
        string root = folder.Combine("root"), requested = root;
        LocalProfile profile = ProfilePresentation.Create(root, "Trabajo", true);
        // gate is the startup lock at the catalog root, and browserLock is the lock file inside
        // the profile directory.
        string target = Path.Combine(root, "profiles", profile.Id), gate = Path.Combine(root, ".calnodex-startup.lock"), browserLock = Path.Combine(target, "lockfile");
        Directory.CreateDirectory(target);
        var mode = ProfileLaunchMode.Normal;
        Func<string, bool>? shared = null;
        FileStream? held = null;
        // Each case makes exactly one thing unsafe: a symlink to root as the requested path, a
        // file in place of the profile directory, the target reported as shared, a profile absent
        // from the catalog, the gate opened without sharing, the gate holding content, an unheld
        // browser lock, a held browser lock, or private sessions already at the retention count.
        switch (fault)
        {
            case "link": requested = folder.Combine("link"); Directory.CreateSymbolicLink(requested, root); break;
            case "file": Directory.Delete(target); File.WriteAllText(target, ""); break;
            case "shared": shared = d => d == target; break;
            case "unlisted": profile = new(Guid.NewGuid().ToString("N"), "Ajeno"); break;
            case "gate-held": held = new(gate, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); break;
            case "gate-written": File.WriteAllText(gate, "1"); break;
            case "lock-stale": File.WriteAllText(browserLock, ""); break;
            case "lock-held": held = new(browserLock, FileMode.Create, FileAccess.ReadWrite, FileShare.Read); break;
            case "private-retained":
                mode = ProfileLaunchMode.Private;
                for (int i = 0; i < ProfileSafety.PrivateSessionRetention; i++) Directory.CreateDirectory(Path.Combine(root, "private-sessions", i.ToString()));
                break;
        }
        // held is disposed after the preparation, so any file the test opened stays locked for the
        // whole check.
        using (held)
        using (ProfileLaunchPreparation prepared = await Safety(shared: shared).PrepareAsync(new(requested, profile, mode), true))
        {
            Assert.Equal((ProfileSafetyState.Blocked, code), (prepared.Report.State, prepared.Report.Code));
            Assert.Null(prepared.Lease);
        }
        // Blocking neither creates nor deletes the browser lock, which exists only in the lock-
        // cases, and no private session directory is added.
        Assert.Equal(fault.StartsWith("lock-"), File.Exists(browserLock));
        if (mode == ProfileLaunchMode.Private) Assert.Equal(ProfileSafety.PrivateSessionRetention, Directory.GetDirectories(Path.Combine(root, "private-sessions")).Length);
    }

    [Theory]
    [InlineData("expired", ProfileSafetyCode.LeaseExpired)]
    [InlineData("catalog", ProfileSafetyCode.StateChanged)]
    [InlineData("browser", ProfileSafetyCode.UnverifiedBrowserLock)]
    public async Task LeaseIsRevalidatedRightBeforeStart(string change, ProfileSafetyCode code)
    {
        using var folder = new TestFolder();
        string root = folder.Combine("root"), extension = Directory.CreateDirectory(folder.Combine("extension")).FullName;
        LocalProfile profile = ProfilePresentation.Create(root, "Trabajo", true);
        var time = new ManualTime();
        using ProfileLaunchPreparation prepared = await Safety(time).PrepareAsync(new(root, profile, ProfileLaunchMode.Normal), true);
        Assert.Equal(ProfileSafetyState.Prepared, prepared.Report.State);
        Assert.True(Directory.Exists(Path.Combine(root, "profiles", profile.Id)));
        // While the lease is held the startup gate is taken, so creating another profile fails
        // with StartupBusy.
        Assert.Equal(ProfileSafetyCode.StartupBusy, Assert.Throws<ProfileSafetyException>(() => ProfilePresentation.Create(root, "Otro", true)).Code);
        switch (change)
        {
            // Fifteen seconds after preparation is past the lease's lifetime, as the expected
            // LeaseExpired shows.
            case "expired": time.Ticks += TimeSpan.FromSeconds(15).Ticks; break;
            // Renaming the prepared profile in profiles.json counts as a changed state.
            case "catalog": File.WriteAllText(Path.Combine(root, "profiles.json"), $$"""[{"id":"{{profile.Id}}","name":"Otro"}]"""); break;
            case "browser": File.WriteAllText(Path.Combine(root, "profiles", profile.Id, "lockfile"), ""); break;
        }
        var refused = await Assert.ThrowsAsync<ProfileSafetyException>(() => prepared.Lease!.GetArgumentsAsync(extension));
        Assert.Equal(code, refused.Code);
        // The exception text must not reveal the root path.
        Assert.DoesNotContain(root, refused.ToString());
    }
}
