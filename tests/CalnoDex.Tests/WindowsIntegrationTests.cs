/*
 * Tests the Windows default-browser integration against an in-memory registry and a settable
 * clock. PrepareAsync writes a valid x64 launcher into a temporary folder and prepares a plan; the
 * tests then register, remove and roll back, checking result codes and the exact registry
 * contents. They show that only the plan's own entries are written or deleted, that values
 * pointing elsewhere are refused, and that a rollback receipt is honored only when unused,
 * unexpired, matching the current registry and issued by the same plan.
 */
using CalnoDex.BrowserCore;

namespace CalnoDex.Tests;

public sealed class WindowsIntegrationTests
{
    private const string Capabilities = @"Software\Clients\StartMenuInternet\CalnoDex.Browser\Capabilities";

    [Theory]
    [InlineData("https://portal.example/a?b=1", "--windows-url", "https://portal.example/a?b=1")]
    [InlineData("http://example.org/", "--windows-url", "http://example.org")]
    [InlineData(null, "--windows-url", "file:///C:/Windows/win.ini")]
    [InlineData(null, "--windows-url", "portal.example/a")]
    [InlineData(null, "--url", "https://portal.example/")]
    [InlineData(null, "--windows-url")]
    [InlineData(null, "--windows-url", "https://portal.example/", "--private")]
    public void ReadsOnlyTheRegisteredUrlForm(string? expected, params string[] args)
    {
        if (expected is null) Assert.Throws<InvalidDataException>(() => WindowsIntegrationPlan.ReadWindowsUrlArgument(args));
        else Assert.Equal(expected, WindowsIntegrationPlan.ReadWindowsUrlArgument(args));
    }

    [Fact]
    public async Task RegisterRemoveAndRollbackTouchOnlyOwnEntries()
    {
        using var folder = new TestFolder();
        var (plan, registry, _, launcher) = await PrepareAsync(folder);
        // A foreign default value on .html makes RegisterAsync(false) throw, while
        // RegisterAsync(true) still registers and leaves that value as it was.
        registry.Values[@"Software\Classes\.html" + "\0"] = "OtherBrowserHTML";
        await Assert.ThrowsAsync<InvalidOperationException>(() => plan.RegisterAsync(false));

        var registered = await plan.RegisterAsync(true);
        Assert.Equal(("registered", true), (registered.Code, registered.Changed));
        // Keys are "registry key" + NUL + value name; a trailing NUL with no name is the key's
        // default value.
        var own = new Dictionary<string, string>
        {
            [Capabilities + "\0ApplicationName"] = "CalnoDex Browser",
            [Capabilities + "\0ApplicationDescription"] = "Navegador CalnoDex con perfiles propios",
            [Capabilities + "\\URLAssociations\0http"] = "CalnoDex.BrowserURL",
            [Capabilities + "\\URLAssociations\0https"] = "CalnoDex.BrowserURL",
            ["Software\\RegisteredApplications\0CalnoDex.Browser"] = Capabilities,
            ["Software\\Classes\\CalnoDex.BrowserURL\\shell\\open\\command\0"] = $"\"{launcher}\" --windows-url \"%1\"",
            [@"Software\Classes\.html" + "\0"] = "OtherBrowserHTML",
        };
        Assert.Equal(own, registry.Values);
        // Registration must never write a UserChoice entry.
        Assert.DoesNotContain(registry.Values.Keys, k => k.Contains("UserChoice"));

        var removed = await plan.RemoveAsync(true);
        Assert.Equal("removed", removed.Code);
        // Removal deletes every own entry and leaves only the foreign .html value.
        Assert.Equal([@"Software\Classes\.html" + "\0"], registry.Values.Keys);

        // The receipt from removal restores exactly the registry state that was registered.
        var rolledBack = await plan.RollbackAsync(removed.Receipt!, true);
        Assert.True(rolledBack.RolledBack);
        Assert.Equal(own, registry.Values);
    }

    [Theory]
    [InlineData("register", "Software\\RegisteredApplications\0CalnoDex.Browser")]
    [InlineData("remove", "Software\\Classes\\CalnoDex.BrowserURL\\shell\\open\\command\0")]
    public async Task ForeignValueIsRefusedWithoutWriting(string action, string entry)
    {
        using var folder = new TestFolder();
        var (plan, registry, _, _) = await PrepareAsync(folder);
        if (action == "remove") await plan.RegisterAsync(true);
        // The value points at a launcher in another folder, so the plan must treat it as not its
        // own.
        registry.Values[entry] = "\"C:\\Otra\\CalnoDex.Browser.exe\" --windows-url \"%1\"";
        var before = new Dictionary<string, string>(registry.Values);

        var result = action == "register" ? await plan.RegisterAsync(true) : await plan.RemoveAsync(true);

        // A refusal reports no change and carries no receipt, and the registry is byte-for-byte
        // unchanged.
        Assert.Equal(("foreign-registry-value", false, null), (result.Code, result.Changed, result.Receipt));
        Assert.Equal(before, registry.Values);
    }

    [Theory]
    [InlineData("expired", "rollback-expired-or-used")]
    [InlineData("used", "rollback-expired-or-used")]
    [InlineData("changed", "rollback-registry-changed")]
    [InlineData("other-plan", "rollback-foreign-receipt")]
    public async Task RollbackIsBlockedOutsideItsReceipt(string fault, string code)
    {
        using var folder = new TestFolder();
        var (plan, registry, clock, launcher) = await PrepareAsync(folder);
        var receipt = (await plan.RegisterAsync(true)).Receipt!;
        // Moving the clock 10 minutes and 1 second past registration is enough to expire the
        // receipt.
        if (fault == "expired") clock.Now += TimeSpan.FromMinutes(10) + TimeSpan.FromSeconds(1);
        if (fault == "used") await plan.RollbackAsync(receipt, true);
        if (fault == "changed") registry.Values[Capabilities + "\0ApplicationName"] = "Cambiado";
        // A second plan prepared on the same folder, registry and clock does not accept the first
        // plan's receipt.
        if (fault == "other-plan")
            plan = await WindowsIntegrationPlan.PrepareAsync(folder.Path, launcher, _ => Task.CompletedTask, registry, clock, true, default);
        var before = new Dictionary<string, string>(registry.Values);

        var result = await plan.RollbackAsync(receipt, true);

        // Every blocked case reports RollbackBlocked and leaves the registry exactly as it was
        // before the attempt.
        Assert.Equal((code, true, false), (result.Code, result.RollbackBlocked, result.RolledBack));
        Assert.Equal(before, registry.Values);
    }

    private static async Task<(WindowsIntegrationPlan, MemoryRegistry, Clock, string)> PrepareAsync(TestFolder folder)
    {
        var launcher = folder.Combine("CalnoDex.Browser.exe");
        // The launcher must be a valid x64 executable, since the plan is prepared from this file.
        File.WriteAllBytes(launcher, TestBundle.WindowsX64Executable());
        var (registry, clock) = (new MemoryRegistry(), new Clock());
        var plan = await WindowsIntegrationPlan.PrepareAsync(folder.Path, launcher, _ => Task.CompletedTask, registry, clock, true, default);
        return (plan, registry, clock, launcher);
    }

    private sealed class Clock : TimeProvider
    {
        /// <summary>
        /// A public field so tests can advance time directly; GetUtcNow returns it unchanged.
        /// </summary>
        public DateTimeOffset Now = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private sealed class MemoryRegistry : IIntegrationRegistry
    {
        /// <summary>
        /// Case-insensitive keys, matching how the Windows registry compares key and value names.
        /// </summary>
        public readonly Dictionary<string, string> Values = new(StringComparer.OrdinalIgnoreCase);
        public string? Read(string key, string name) => Values.GetValueOrDefault(key + "\0" + name);
        public void Write(string key, string name, string? value)
        {
            // A null value deletes the entry, so removal and rollback can clear values through the
            // same Write call.
            if (value is null) Values.Remove(key + "\0" + name);
            else Values[key + "\0" + name] = value;
        }
    }
}
