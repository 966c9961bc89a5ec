/*
 * Checks an uninstall request and turns it into a plan, and declares records for update policy,
 * uninstall plans and release metadata. PlanUninstall normalizes both paths, enforces
 * profile-deletion consent, rejects overlapping or root directories, and runs a link check on
 * every ancestor before returning the plan.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace CalnoDex.BrowserCore;

public static class ProductUpdateLifecycle
{
    public static string DefaultInstallDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalnoDex", "BrowserProduct");

    public static ProductUninstallPlan PlanUninstall(string productCacheDirectory, string profileDirectory,
        bool deleteProfiles = false, bool explicitProfileDeletionConsent = false)
    {
        // Trimming the trailing separator lets Nested append exactly one separator, so "C:\A\" and
        // "C:\A" compare the same.
        var product = Path.GetFullPath(productCacheDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var profile = Path.GetFullPath(profileDirectory).TrimEnd(Path.DirectorySeparatorChar);
        // Deleting profiles needs both flags; consent given without deleteProfiles has no effect.
        if (deleteProfiles && explicitProfileDeletionConsent is not true) throw new InvalidOperationException("Borrar perfiles exige consentimiento separado.");
        // Example: product "C:\Data\Product" and profile "C:\Data\Product\Profiles" fail, because
        // the profile starts with "C:\Data\Product\".
        if (Nested(product, profile) || Nested(profile, product) || product == Path.GetPathRoot(product) ||
            profile == Path.GetPathRoot(profile)) throw new InvalidDataException("Los perfiles y los archivos desinstalables deben estar en raíces separadas.");
        NoLinks(product);
        NoLinks(profile);
        return new ProductUninstallPlan(product, profile, deleteProfiles);

        // The appended separator stops "C:\App" from matching "C:\AppData"; comparison ignores
        // case.
        static bool Nested(string outer, string inner) => outer.Equals(inner, StringComparison.OrdinalIgnoreCase) ||
            outer.StartsWith(inner + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        static void NoLinks(string value)
        {
            // Walks from the directory up through each parent to the root.
            for (var directory = new DirectoryInfo(value); directory is not null; directory = directory.Parent)
                LocalPaths.RejectLink(directory.FullName);
        }
    }
}

public sealed record ProductUpdatePolicy(string BuildFlavor, string Channel, string LauncherVersion, Uri Origin) { }
/// <summary>
/// PlanUninstall builds this only after all its checks pass.
/// </summary>
public sealed record ProductUninstallPlan(string ProductCacheDirectory, string ProfileDirectory, bool DeleteProfiles) { }

public sealed record ProductRelease(int SchemaVersion, string BuildFlavor, string Channel, long ReleaseSequence,
    string ProductVersion, string ChromiumVersion, string ChromiumPosition, string SourceRevision,
    string PatchsetVersion, string MinLauncherVersion, DateTimeOffset PublishedUtc, DateTimeOffset ExpiresUtc,
    string ArchiveUrl, string ArchiveSha256, long ArchiveSize, long ExpandedSize, bool WindowsBuilt,
    bool WindowsValidated, string AuthenticodeStatus, List<PackageFile> Files);
