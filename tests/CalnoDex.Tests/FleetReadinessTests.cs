/*
 * Tests fleet readiness collection, where a fork identity is checked against three RSA-PSS signed
 * markers (Windows acceptance, pilot approval, rollback readiness), a JSON release status and a
 * fixed local probe. The resulting report must land on PilotOnly, Blocked or ExperimentalOnly.
 * Marker builds a signed envelope and can inject one named defect, and CollectFork wires the
 * markers, release status, probe and pinned verifier into one call, so each test varies a single
 * input. Every marker is signed by one static 3072-bit key, and the verifier gets only its public
 * half as PEM under key id fleet-test.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalnoDex.BrowserCore;

namespace CalnoDex.Tests;

public sealed class FleetReadinessTests
{
    /// <summary>
    /// Generated once per test run and shared by every test; markers are signed with its private
    /// half while the verifier is given only its SubjectPublicKeyInfo PEM.
    /// </summary>
    private static readonly RSA Key = RSA.Create(3072);
    /// <summary>
    /// Three distinct 64-character values of SHA-256 hex length used as package, rollback target
    /// and policy hashes; a release status built from Target therefore names a different package
    /// than Fork.
    /// </summary>
    private static readonly string Package = new('a', 64), Target = new('b', 64), Policy = new('c', 64);
    /// <summary>
    /// Release sequence 5 lines up with the probe's rollback selection (5, 5, 4) and with the
    /// rollback marker's targetSequence 4.
    /// </summary>
    private static readonly FleetProductIdentity Fork = new("1.2.0", "120.0.6099.0", "1234567", new string('d', 40), "calnodex-chromium-fork", "pilot", Package, 5);

    /// <summary>
    /// Echoes the expected identity back on a Windows x64 host with all three checks Verified, the
    /// policy applied with hash Policy, and a rollback selection pointing at sequence 4 with
    /// Target's hash, so only markers and release status change between tests.
    /// </summary>
    private sealed class Probe : IFleetLocalProbe
    {
        public Task<FleetLocalSnapshot> ReadAsync(FleetProductIdentity expectedIdentity, CancellationToken cancellationToken) =>
            Task.FromResult(new FleetLocalSnapshot(expectedIdentity, 1, FleetHost.WindowsX64, FleetCheck.Verified, FleetCheck.Verified, FleetCheck.Verified,
                FleetPolicyObservation.Applied, Policy, new FleetRollbackSelection(5, 5, 4, Target, true)));
    }

    /// <summary>
    /// Signs the JSON payload with RSA-PSS over SHA-256 and base64-encodes payload and signature
    /// into a schema-1 envelope. An empty defect gives a valid marker; other-kind relabels it as
    /// WindowsAcceptance, other-identity sets channel stable, expired ends validity a minute ago,
    /// other-target names sequence 3, and tampered alters the payload after signing.
    /// </summary>
    private static byte[] Marker(FleetMarkerKind kind, string defect = "")
    {
        // The validity window is relative to now, issued an hour ago and expiring in a day, so a
        // valid marker is current whenever the test runs.
        var now = DateTimeOffset.UtcNow;
        var payload = new Dictionary<string, object?>
        {
            ["kind"] = (defect == "other-kind" ? FleetMarkerKind.WindowsAcceptance : kind).ToString(), ["productVersion"] = Fork.ProductVersion,
            ["chromiumVersion"] = Fork.ChromiumVersion, ["revision"] = Fork.Revision, ["sourceRevision"] = Fork.SourceRevision, ["buildFlavor"] = Fork.BuildFlavor,
            ["channel"] = defect == "other-identity" ? "stable" : Fork.Channel, ["packageSha256"] = Fork.PackageSha256, ["releaseSequence"] = Fork.ReleaseSequence,
            ["issuedUtc"] = now.AddHours(-1), ["expiresUtc"] = defect == "expired" ? now.AddMinutes(-1) : now.AddDays(1)
        };
        // Only rollback markers carry a target; 4 matches the probe's rollback selection, while
        // the other-target defect's 3 does not.
        if (kind == FleetMarkerKind.RollbackReadiness) { payload["targetSequence"] = defect == "other-target" ? 3 : 4; payload["targetPackageSha256"] = Target; }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        var signature = Key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        // Flipping one bit after signing keeps the payload length unchanged but makes the bytes
        // differ from what was signed.
        if (defect == "tampered") bytes[^2] ^= 1;
        return JsonSerializer.SerializeToUtf8Bytes(new { schemaVersion = 1, keyId = "fleet-test", algorithm = "RSA-PSS-SHA256", payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(signature) });
    }

    /// <summary>
    /// Declares every release gate passed and the release unpublished; only packageSha256 varies,
    /// so passing Target instead of Package gives a status for another package.
    /// </summary>
    private static byte[] ReleaseStatus(string packageSha256) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        productVersion = Fork.ProductVersion, revision = Fork.Revision, buildFlavor = Fork.BuildFlavor, channel = Fork.Channel, packageSha256,
        windowsBuilt = true, windowsValidated = true, productionPublicKeyConfigured = true, distributionManifestSigned = true,
        authenticodeDeclaredVerified = true, pilotApproved = true, published = false
    });

    /// <summary>
    /// Builds a fork request with policy expectation (true, true, Policy), a valid acceptance
    /// marker and pilot and rollback markers carrying the chosen defects; the verifier pins key id
    /// fleet-test and accepts every marker kind.
    /// </summary>
    private static Task<FleetReadinessReport> CollectFork(string releaseSha, string pilotDefect = "", string rollbackDefect = "") =>
        FleetReadiness.CollectAsync(new FleetReadinessRequest(Fork, new FleetPolicyExpectation(true, true, Policy), ReleaseStatus(releaseSha),
                Marker(FleetMarkerKind.WindowsAcceptance), Marker(FleetMarkerKind.PilotApproval, pilotDefect), Marker(FleetMarkerKind.RollbackReadiness, rollbackDefect)),
            new Probe(), new FleetPinnedMarkerVerifier("fleet-test", Key.ExportSubjectPublicKeyInfoPem(), Enum.GetValues<FleetMarkerKind>()));

    [Fact]
    public async Task The_upstream_bundle_is_experimental_and_exports_only_with_consent()
    {
        // The test bundle's manifest file list feeds ComputeInventoryFingerprint, whose result
        // becomes this identity's package hash.
        using var folder = new TestFolder(); TestBundle.Create(folder.Path);
        var manifest = JsonSerializer.Deserialize<PackageManifest>(File.ReadAllBytes(folder.Combine("browser-manifest.json")), LocalPaths.JsonOptions)!;
        // An upstream snapshot identity with a null source revision and no release sequence; the
        // request below carries no markers, release status, probe or verifier.
        var identity = new FleetProductIdentity("1.0.0", TestBundle.Version, TestBundle.Revision, null!, "chromium-upstream", "snapshot", FleetReadiness.ComputeInventoryFingerprint(manifest.Files));
        var report = await FleetReadiness.CollectAsync(new FleetReadinessRequest(identity, new FleetPolicyExpectation(false, false, null!)));
        Assert.Equal(FleetEligibility.ExperimentalOnly, report.Eligibility);
        Assert.Contains("upstream_snapshot_not_promotable", report.Blockers);
        // Exporting with the first flag false is refused with InvalidOperationException; with it
        // true the JSON carries the eligibility as its enum name.
        Assert.Throws<InvalidOperationException>(() => FleetReadiness.Export(report, false, true));
        using var export = JsonDocument.Parse(FleetReadiness.Export(report, true, true));
        Assert.Equal("ExperimentalOnly", export.RootElement.GetProperty("eligibility").GetString());
    }

    [Fact]
    public void The_inventory_fingerprint_ignores_order_and_refuses_duplicates()
    {
        PackageFile a = new("chromium/chrome.exe", Package, 10), b = new("extension/manifest.json", Target, 20);
        // Swapping the entry order yields the same fingerprint, while a second entry for the same
        // path, even with another size, throws InvalidDataException.
        Assert.Equal(FleetReadiness.ComputeInventoryFingerprint([a, b]), FleetReadiness.ComputeInventoryFingerprint([b, a]));
        Assert.Throws<InvalidDataException>(() => FleetReadiness.ComputeInventoryFingerprint([a, b, a with { Size = 11 }]));
    }

    [Fact]
    public async Task A_verified_fork_with_signed_markers_is_pilot_only()
    {
        // With every marker valid and the release status naming Package the report has no
        // blockers, yet eligibility still stops at PilotOnly.
        var report = await CollectFork(Package);
        Assert.Empty(report.Blockers);
        Assert.Equal(FleetEligibility.PilotOnly, report.Eligibility);
        Assert.True(report.DeclaredRelease.PilotApproved);
        Assert.True(report.RollbackAvailable);
    }

    [Theory]
    [InlineData("tampered", "")]
    [InlineData("expired", "")]
    [InlineData("other-kind", "")]
    [InlineData("other-identity", "")]
    [InlineData("", "other-target")]
    public async Task A_marker_that_does_not_speak_for_this_release_is_rejected(string pilotDefect, string rollbackDefect)
    {
        var report = await CollectFork(Package, pilotDefect, rollbackDefect);
        Assert.Equal(FleetEligibility.Blocked, report.Eligibility);
        // The marker carrying the defect is the one reported Rejected: the rollback state for
        // other-target, the pilot approval state for every other case.
        Assert.Equal(FleetMarkerState.Rejected, pilotDefect == "" ? report.Rollback : report.PilotApproval);
    }

    [Fact]
    public async Task A_release_status_for_another_package_is_a_blocker()
    {
        // Target does not match Fork's package hash, so the report drops the declared release and
        // lists exactly one blocker, and parsing the same bytes directly throws with the mismatch
        // code as message.
        var report = await CollectFork(Target);
        Assert.Null(report.DeclaredRelease);
        Assert.Equal(["release_status_invalid"], report.Blockers);
        Assert.Equal("release_status_identity_mismatch", Assert.Throws<InvalidDataException>(() => FleetReadiness.ParseReleaseStatus(ReleaseStatus(Target), Fork)).Message);
    }
}
