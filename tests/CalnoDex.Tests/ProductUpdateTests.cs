/*
 * Tests product updates: SignedBundle writes four product files and a signed product-release.json
 * whose payload lists their SHA-256 inventory, ProductUpdateVerifier checks that envelope against
 * a policy, LocalProductBundle checks the bundle on disk, and ProductUpdater picks a release from
 * a feed. One 3072-bit RSA key signs everything, and each verifier pins a key id and that key's
 * public PEM. The refusal tests change one thing at a time: signature, channel, publish date or
 * key id.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalnoDex.BrowserCore;

namespace CalnoDex.Tests;

public sealed class ProductUpdateTests
{
    static readonly RSA Key = RSA.Create(3072);
    static readonly string Pem = Key.ExportSubjectPublicKeyInfoPem();
    /// <summary>
    /// Fork-flavor policy on the test channel; tests derive a pilot variant with a with expression.
    /// </summary>
    static readonly ProductUpdatePolicy TestPolicy = new(ProductUpdateVerifier.ForkFlavor, "test", "1.0.0.0", new Uri("https://updates.example/"));

    /// <summary>Lays out the product files in a bundle folder and returns the signed envelope over their inventory.</summary>
    static byte[] SignedBundle(string bundle, DateTimeOffset published, string keyId = "dev-test", string channel = "test")
    {
        var files = new (string Name, byte[] Bytes)[]
        {
            ("chromium/chrome.exe", TestBundle.WindowsX64Executable()), ("extension/manifest.json", "{}"u8.ToArray()),
            ("CalnoDex.Browser.exe", TestBundle.WindowsX64Executable()), ("signing-host/CalnoDex.SigningHost.exe", TestBundle.WindowsX64Executable()),
        };
        foreach (var (name, bytes) in files) TestBundle.Write(bundle, name, bytes);
        // Each inventory entry holds the lowercase hex SHA-256 and byte length of the bytes just
        // written to disk.
        var inventory = files.Select(f => new PackageFile(f.Name, Convert.ToHexStringLower(SHA256.HashData(f.Bytes)), f.Bytes.Length)).ToList();
        // The release is valid from published for seven days; one flag follows the channel, false
        // for test and true otherwise.
        var release = new ProductRelease(1, ProductUpdateVerifier.ForkFlavor, channel, 1, "1.2.0.0", "121.0.6100.0", "1234568",
            new string('b', 40), "1.0.0", "1.0.0.0", published, published.AddDays(7), "https://updates.example/calnodex-1.zip",
            new string('c', 64), 1000, inventory.Sum(f => f.Size), true, channel != "test", "unsigned", inventory);
        // The payload is serialized in camelCase and signed as exact bytes; the envelope carries
        // those same bytes base64-encoded beside the signature.
        var payload = JsonSerializer.SerializeToUtf8Bytes(release, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        var envelope = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1, keyId, algorithm = "RSA-PSS-SHA256", payload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String(Key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)),
        });
        File.WriteAllBytes(Path.Combine(bundle, "product-release.json"), envelope);
        return envelope;
    }

    [Fact]
    public async Task DevKeyReleaseVerifiesOnTestChannelAndGuardsTheBundle()
    {
        using var folder = new TestFolder();
        var bundle = folder.Combine("bundle");
        var verifier = new ProductUpdateVerifier("dev-test", Pem);
        var envelope = SignedBundle(bundle, DateTimeOffset.UtcNow.AddHours(-1));

        // Verify returns the decoded release, whose product version is compared here.
        Assert.Equal("1.2.0.0", verifier.Verify(envelope, TestPolicy, DateTimeOffset.UtcNow).ProductVersion);
        var package = await LocalProductBundle.CurrentAsync(bundle, TestPolicy, verifier, default);
        Assert.Equal(("calnodex-chromium-fork", bundle, "1.2.0.0", "1234568"), (package!.Flavor, package.Directory, package.Version, package.Revision));
        await package.Verify(default);

        // Overwriting the launcher with 256 zero bytes after the bundle was accepted makes a later
        // Verify on the same package throw.
        File.WriteAllBytes(Path.Combine(bundle, "CalnoDex.Browser.exe"), new byte[256]);
        await Assert.ThrowsAsync<InvalidDataException>(() => package.Verify(default));
    }

    [Theory]
    [InlineData("signature")]
    [InlineData("channel")]
    [InlineData("expired")]
    [InlineData("key-id")]
    public async Task RefusesRelease(string fault)
    {
        using var folder = new TestFolder();
        var bundle = folder.Combine("bundle");
        // expired publishes eight days and an hour ago, past the seven-day window; key-id signs
        // under dev-other while the verifier pins dev-test; channel builds a pilot release.
        var envelope = SignedBundle(bundle, DateTimeOffset.UtcNow.AddDays(fault == "expired" ? -8 : 0).AddHours(-1), fault == "key-id" ? "dev-other" : "dev-test",
            fault == "channel" ? "pilot" : "test");
        if (fault == "signature")
        {
            var tampered = JsonNode.Parse(envelope)!;
            // 384 zero bytes is the length of a 3072-bit RSA signature, so only the signature's
            // content is wrong.
            tampered["signature"] = Convert.ToBase64String(new byte[384]);
            File.WriteAllText(Path.Combine(bundle, "product-release.json"), tampered.ToJsonString());
        }
        var verifier = new ProductUpdateVerifier("dev-test", Pem);
        // Here the release and the policy both name pilot, yet a release signed under the dev-test
        // key id must still be refused.
        if (fault == "channel")
            Assert.Throws<InvalidDataException>(() => verifier.Verify(envelope, TestPolicy with { Channel = "pilot" }, DateTimeOffset.UtcNow));
        else
            await Assert.ThrowsAsync<InvalidDataException>(() => LocalProductBundle.CurrentAsync(bundle, TestPolicy, verifier, default));
    }

    /// <summary>
    /// Answers every request with status 200 and the same envelope.
    /// </summary>
    sealed class Feed(byte[] envelope) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(envelope), RequestMessage = request });
    }

    [Fact]
    public async Task AFeedWithNothingNewKeepsTheSelectedRelease()
    {
        using var folder = new TestFolder();
        var envelope = SignedBundle(folder.Combine("packages", "1"), DateTimeOffset.UtcNow.AddHours(-1), "prod-test", "pilot");
        // The selection already points at sequence 1 with high-water mark 1, the same sequence the
        // feed offers, so the updater keeps packages/1.
        File.WriteAllText(folder.Combine("selected.json"), """{"selectedSequence":1,"highWaterSequence":1}""");
        // The verifier pins prod-test, matching the key id the envelope was signed under.
        var updater = new ProductUpdater(TestPolicy with { Channel = "pilot" }, folder.Path, new ProductUpdateVerifier("prod-test", Pem));
        var installation = await updater.UpdateWithClientAsync(new HttpClient(new Feed(envelope)), new Uri("https://updates.example/feed.json"));
        Assert.Equal(folder.Combine("packages", "1"), installation.Directory);
    }

    [Fact]
    public async Task RollbackNeedsConsent()
    {
        using var folder = new TestFolder();
        // A rollback to sequence 1 without explicit consent throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new ProductUpdater(TestPolicy, folder.Path, new ProductUpdateVerifier("dev-test", Pem)).RollbackAsync(1, explicitUserConsent: false));
    }
}
