/*
 * Checks signed fleet markers against an expected product identity and time, and turns
 * release-status JSON and package inventories into checked values. VerifyAsync wraps the
 * synchronous Verify, which extracts the signed payload, requires its fields and identity to match
 * the request and bounds its validity window. ParseReleaseStatus compares identity fields and
 * reads seven flags, and ComputeInventoryFingerprint hashes a name-sorted inventory.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalnoDex.BrowserCore;

public sealed partial class FleetPinnedMarkerVerifier
{
    public Task<bool> VerifyAsync(FleetMarkerRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        bool valid;
        // Any failure other than cancellation, such as a bad signature or malformed JSON, is
        // reported as false instead of thrown. Cancellation is checked before and after, so a
        // cancelled token never yields a result.
        try { valid = Verify(request); }
        catch (Exception e) when (e is not OperationCanceledException) { valid = false; }
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(valid);
    }

    private bool Verify(FleetMarkerRequest request)
    {
        // Null requests, kinds outside _allowedKinds, and envelopes that are empty or larger than
        // FleetReadiness.MaxMarkerBytes are rejected before any signature work.
        if (request is null || !_allowedKinds.Contains(request.Kind) || request.Envelope.Length is 0 or > FleetReadiness.MaxMarkerBytes) return false;
        var payload = ProductUpdateVerifier.SignedPayload(request.Envelope.ToArray(), _keyId, _publicKeyPem);
        using var document = LocalPaths.ParseStrict(payload); var p = document.RootElement;
        var rollback = request.Kind == FleetMarkerKind.RollbackReadiness;
        string[] fields = ["kind", "productVersion", "chromiumVersion", "revision", "sourceRevision", "buildFlavor", "channel", "packageSha256", "releaseSequence", "issuedUtc", "expiresUtc"];
        // Rollback markers carry two extra fields, targetSequence and targetPackageSha256, which
        // are compared with request.Rollback below.
        ProductUpdateVerifier.ExactFields(p, rollback ? [.. fields, "targetSequence", "targetPackageSha256"] : fields);
        string? S(string name) => p.GetProperty(name).ValueKind == JsonValueKind.Null ? null : p.GetProperty(name).GetString();
        var identity = new FleetProductIdentity(S("productVersion")!, S("chromiumVersion")!, S("revision")!, S("sourceRevision")!, S("buildFlavor")!, S("channel")!, S("packageSha256")!, p.GetProperty("releaseSequence").GetInt64());
        DateTimeOffset issued = p.GetProperty("issuedUtc").GetDateTimeOffset(), expires = p.GetProperty("expiresUtc").GetDateTimeOffset();
        // The kind must match by enum name. The issue time may be at most five minutes after Now,
        // and the marker must be unexpired with a window of at most 30 days. For example, a marker
        // issued at 10:00 passes when checked at 09:57 and fails when checked at 09:54.
        return S("kind") == request.Kind.ToString() && identity == request.Identity &&
               issued <= request.Now.AddMinutes(5) && expires > request.Now && expires > issued && expires - issued <= TimeSpan.FromDays(30) &&
               (!rollback || request.Rollback is { } target && p.GetProperty("targetSequence").GetInt64() == target.TargetSequence && S("targetPackageSha256") == target.TargetPackageSha256);
    }
}

public static partial class FleetReadiness
{
    internal static FleetReleaseDeclaration ParseReleaseStatus(byte[] bytes, FleetProductIdentity identity)
    {
        Bounded(bytes ?? [], MaxReleaseStatusBytes);
        try
        {
            using var document = LocalPaths.ParseStrict(bytes); var root = document.RootElement;
            ProductUpdateVerifier.ExactFields(root, "productVersion", "revision", "buildFlavor", "channel", "packageSha256", "windowsBuilt", "windowsValidated", "productionPublicKeyConfigured", "distributionManifestSigned", "authenticodeDeclaredVerified", "pilotApproved", "published");
            string S(string name) => root.GetProperty(name).GetString()!;
            bool B(string name) => root.GetProperty(name).GetBoolean();
            // Only five identity fields are compared here; chromiumVersion, sourceRevision and
            // releaseSequence are not part of a release status. This exception is not caught by
            // the filter below, so it keeps its own message.
            if (S("productVersion") != identity.ProductVersion || S("revision") != identity.Revision || S("buildFlavor") != identity.BuildFlavor || S("channel") != identity.Channel || S("packageSha256") != identity.PackageSha256)
                throw new InvalidDataException("release_status_identity_mismatch");
            return new(B("windowsBuilt"), B("windowsValidated"), B("productionPublicKeyConfigured"), B("distributionManifestSigned"), B("authenticodeDeclaredVerified"), B("pilotApproved"), B("published"));
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { throw new InvalidDataException("release_status_invalid"); }
    }

    public static string ComputeInventoryFingerprint(IEnumerable<PackageFile> files, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); string? previous = null;
        // Sorting by ordinal name makes the fingerprint independent of input order and puts
        // duplicate names next to each other, where the comparison with previous rejects them.
        foreach (var file in files.OrderBy(f => f?.Name, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Control characters are refused, which excludes tab and newline, so each hashed line
            // of name, tab, digest, tab, size and newline stands for exactly one entry.
            if (file?.Name is null || file.Name.Any(char.IsControl) || file.Name == previous || !IsDigest(file.Sha256) || file.Size < 0) throw new InvalidDataException("fleet_inventory_invalid");
            hash.AppendData(Encoding.UTF8.GetBytes($"{file.Name}\t{file.Sha256}\t{file.Size}\n")); previous = file.Name;
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
}
