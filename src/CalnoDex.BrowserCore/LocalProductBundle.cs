/*
 * Locates and verifies a locally installed product bundle, only for the chromium-fork build flavor
 * on the test channel. It reads product-release.json from the bundle, checks it with
 * ProductUpdateVerifier, and checks the bundle's files against the release while skipping
 * LocalFiles. It then wraps the result in a RuntimePackage. That package's callback reruns the
 * whole verification and throws if the directory, the archive hash or the manifest bytes differ
 * from the first pass, so the bundle can be rechecked just before opening. It returns null for
 * other policies or when the manifest file does not exist.
 */
using System.Security.Cryptography;

namespace CalnoDex.BrowserCore;

internal static class LocalProductBundle
{
    internal const string ReleaseFile = "product-release.json";
    /// <summary>Product-owned bookkeeping is intentionally excluded from payload verification.</summary>
    internal static readonly IReadOnlySet<string> LocalFiles =
        new HashSet<string>(["own-installation.json", ".stage-owner.json"], StringComparer.Ordinal);

    internal static async Task<RuntimePackage?> CurrentAsync(
        string bundle, ProductUpdatePolicy policy, ProductUpdateVerifier verifier, CancellationToken ct)
    {
        // Any other flavor or channel returns null without touching the disk.
        if (policy.BuildFlavor != "calnodex-chromium-fork" ||
            policy.Channel != "test")
        {
            return null;
        }
        // Normalised once here; the same string is stored in both Verified records, which the
        // callback compares.
        bundle = Path.GetFullPath(bundle);
        BrowserRuntimeConfiguration.NoLinkAncestors(bundle);
        var path = LocalPaths.Within(bundle, ReleaseFile);
        BrowserUpdater.RejectDanglingLink(path);
        // The path checks above run before this existence test, so a missing manifest yields null
        // only after they pass.
        if (!File.Exists(path)) return null;
        var first = await VerifyAsync(bundle, policy, verifier, ct).ConfigureAwait(false);
        return new RuntimePackage(
            "calnodex-chromium-fork",
            first.Directory,
            first.Release.ProductVersion,
            first.Release.ChromiumPosition,
            async token =>
            {
                token.ThrowIfCancellationRequested();
                var current = await VerifyAsync(bundle, policy, verifier, token).ConfigureAwait(false);
                if (current.Directory != first.Directory ||
                    current.Release.ArchiveSha256 != first.Release.ArchiveSha256 ||
                    current.EnvelopeSha256 != first.EnvelopeSha256)
                {
                    throw new InvalidDataException("El producto local cambió. Vuelve a comprobar antes de abrir.");
                }
            });
    }

    private static async Task<Verified> VerifyAsync(string bundle, ProductUpdatePolicy policy, ProductUpdateVerifier verifier, CancellationToken ct)
    {
        // Path checks are repeated on every call because the callback reruns this later, when the
        // directory tree may have changed.
        BrowserRuntimeConfiguration.NoLinkAncestors(bundle);
        var path = LocalPaths.Within(bundle, ReleaseFile);
        BrowserUpdater.RejectDanglingLink(path);
        LocalPaths.RejectLink(path);
        byte[] envelope;
        await using (var stream = File.OpenRead(path))
        {
            // An empty manifest or one over MaxManifestBytes is rejected before the buffer is
            // allocated; the buffer is sized exactly to the stream length.
            if (stream.Length < 1 || stream.Length > ProductUpdateVerifier.MaxManifestBytes)
                throw new InvalidDataException("Manifiesto de producto no válido.");
            envelope = new byte[stream.Length];
            await stream.ReadExactlyAsync(envelope, ct).ConfigureAwait(false);
        }
        // Each pass verifies against the current UTC time with cached set to false, so a later
        // recheck can fail on time-based checks that earlier passed.
        var release = verifier.Verify(envelope, policy, DateTimeOffset.UtcNow, cached: false);
        // A release sequence below 1 is rejected even when the verifier accepted the envelope.
        if (release.ReleaseSequence < 1) throw new InvalidDataException("Secuencia de release no válida.");
        await ProductUpdater.VerifyFilesAsync(bundle, release, ct, LocalFiles).ConfigureAwait(false);
        // Hashes the raw manifest bytes, so the callback detects any byte change, even one that
        // leaves the parsed release the same.
        return new Verified(bundle, release, Convert.ToHexStringLower(SHA256.HashData(envelope)));
    }

    private sealed record Verified(string Directory, ProductRelease Release, string EnvelopeSha256);
}
