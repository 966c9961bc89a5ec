/*
 * Tests extension policy governance against an in-memory store. Prepare builds a plan in
 * audit-only or apply mode, Confirm turns it into a consent, and Apply writes the policy and reads
 * it back. The Store counts writes and restores, and it can report an administrator policy or a
 * conflicting read after a write. The clock reads _now, so consent expiry is tested by moving it.
 */
using System.Text;
using CalnoDex.BrowserCore;

namespace CalnoDex.Tests;

public sealed class ExtensionGovernanceTests
{
    /// <summary>
    /// For the first ConflictingReadsAfterWrite reads after any write, Read returns a conflicting
    /// snapshot; after that it returns the plain one. Restore puts previousSettings back.
    /// </summary>
    private sealed class Store : IExtensionPolicyStore
    {
        public string? Settings; public bool Administrator; public int ConflictingReadsAfterWrite, Writes, Restores;
        public bool CanApply => true;
        public ExtensionPolicySnapshot Read(CancellationToken ct) =>
            Writes > 0 && ConflictingReadsAfterWrite-- > 0 ? new("topology", Settings, false, true) : new("topology", Settings, Administrator, false);
        /// <summary>
        /// The MemoryStream serves only as a disposable lock token.
        /// </summary>
        public IDisposable Acquire(CancellationToken ct) => new MemoryStream();
        public void Write(string settings) { Writes++; Settings = settings; }
        public void Restore(string expectedSettings, string? previousSettings) { Restores++; Settings = previousSettings; }
    }

    private DateTimeOffset _now = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Request allows this one id and blocks none.
    /// </summary>
    private static readonly string[] Other = ["aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa"];
    /// <summary>
    /// The target is verified from the extension manifest in the test output folder, for the
    /// chromium-upstream snapshot build.
    /// </summary>
    private static ExtensionGovernanceTarget Target() =>
        ExtensionGovernance.VerifyTarget("chromium-upstream", "snapshot", File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "extension", "manifest.json")));
    private ExtensionGovernance Governance(Store store) => new(store, () => _now);
    private static ExtensionGovernanceRequest Request => new(Other, [], false);

    [Fact]
    public void Audit_then_apply_declares_exactly_the_planned_policy()
    {
        var store = new Store(); var governance = Governance(store); var target = Target();
        var audit = governance.Prepare(Request, target);
        Assert.Equal(("audit-only", false), (audit.Code, audit.CanApply));
        var plan = governance.Prepare(Request, target, ExtensionGovernanceMode.ApplyCurrentUser);
        Assert.Equal("consent-required", plan.Code);
        // The last delegate accepts only a target whose manifest hash matches. One write then
        // stores exactly the plan's JSON, which includes the integrated extension id.
        var result = governance.Apply(plan, governance.Confirm(plan, true, true), (t, _) => t.ManifestSha256 == target.ManifestSha256);
        Assert.Equal(("registry-declared-not-consumption-validated", true, 1), (result.Code, result.RegistryDeclared, store.Writes));
        Assert.Equal(plan.PolicyJson, store.Settings);
        Assert.Contains(ExtensionGovernance.IntegratedExtensionId, plan.PolicyJson);
    }

    [Fact]
    public void A_conflicting_read_after_the_write_restores_the_previous_value()
    {
        var store = new Store { ConflictingReadsAfterWrite = 1 }; var governance = Governance(store);
        var plan = governance.Prepare(Request, Target(), ExtensionGovernanceMode.ApplyCurrentUser);
        var result = governance.Apply(plan, governance.Confirm(plan, true, true), (_, _) => true);
        // One conflicting read after the write makes Apply restore the previous value, here null,
        // and report a completed rollback with nothing declared.
        Assert.Equal(("failed-rolled-back", true, false, 1), (result.Code, result.RollbackCompleted, result.RegistryDeclared, store.Restores));
        Assert.Null(store.Settings);
    }

    [Fact]
    public void Full_allow_and_block_lists_make_a_valid_policy()
    {
        // Id(i) builds 32-letter ids whose last two letters encode i in base 16 with a to p, so 0
        // to 199 give 200 distinct ids. Example: i = 17 ends in "bb". The 100 allowed ids count as
        // 101 because of the integrated extension.
        static string Id(int i) => new string('a', 30) + (char)('a' + i / 16) + (char)('a' + i % 16);
        var plan = Governance(new Store()).Prepare(new([.. Enumerable.Range(0, 100).Select(Id)], [.. Enumerable.Range(100, 100).Select(Id)], true), Target());
        Assert.Equal((101, 100), (plan.AllowCount, plan.BlockCount));
    }

    [Fact]
    public void An_administrator_policy_refuses_the_plan()
    {
        // An administrator policy makes the plan non-applicable, and Confirm then throws with the
        // same code.
        var governance = Governance(new Store { Administrator = true });
        var plan = governance.Prepare(Request, Target(), ExtensionGovernanceMode.ApplyCurrentUser);
        Assert.Equal(("administrator-policy-conflict", false), (plan.Code, plan.CanApply));
        Assert.Equal("administrator-policy-conflict", Assert.Throws<InvalidOperationException>(() => governance.Confirm(plan, true, true)).Message);
    }

    [Fact]
    public void An_expired_consent_writes_nothing()
    {
        var store = new Store(); var governance = Governance(store);
        var plan = governance.Prepare(Request, Target(), ExtensionGovernanceMode.ApplyCurrentUser);
        var consent = governance.Confirm(plan, true, true);
        // 31 seconds after confirming, Apply refuses the consent and writes nothing.
        _now = _now.AddSeconds(31);
        Assert.Equal("expired-or-used-consent", Assert.Throws<InvalidOperationException>(() => governance.Apply(plan, consent, (_, _) => true)).Message);
        Assert.Equal(0, store.Writes);
    }

    [Theory]
    [InlineData("other-key")]
    [InlineData("manifest-v2")]
    [InlineData("duplicate-field")]
    [InlineData("not-json")]
    public void VerifyTarget_refuses_a_manifest_that_is_not_the_integrated_extension(string defect)
    {
        var manifest = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "extension", "manifest.json"));
        var key = System.Text.RegularExpressions.Regex.Match(manifest, "\"key\": \"([^\"]+)\"").Groups[1].Value;
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        // Each defect gives a manifest that VerifyTarget must reject with the same message. The
        // defects are a freshly generated public key in place of the real key, manifest_version 2,
        // a repeated manifest_version field, or JSON cut short by its last two characters.
        manifest = defect switch
        {
            "other-key" => manifest.Replace(key, Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo())),
            "manifest-v2" => manifest.Replace("\"manifest_version\": 3", "\"manifest_version\": 2"),
            "duplicate-field" => manifest.Replace("\"manifest_version\": 3", "\"manifest_version\": 3, \"manifest_version\": 3"),
            _ => manifest[..^2]
        };
        Assert.Equal("invalid-extension-manifest", Assert.Throws<InvalidDataException>(() => ExtensionGovernance.VerifyTarget("chromium-upstream", "snapshot", Encoding.UTF8.GetBytes(manifest))).Message);
    }
}
