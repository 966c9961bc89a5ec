/*
 * Lists the stages at which a browser operation can fail: runtime configuration, verification and
 * inventories, profiles and themes, process start, and copying extensions during an update.
 */
namespace CalnoDex.BrowserCore;

/// <summary>Where a browser operation failed; <see cref="BrowserFailureDiagnostics.Code"/> names each stage.</summary>
public enum BrowserFailureStage
{
    RuntimeConfiguration,
    BundleVerification,
    EngineSelection,
    CachedEngineVerification,
    PackageManifest,
    PackageFiles,
    EngineInventory,
    ExtensionInventory,
    EngineExecutable,
    RuntimeAdaptation,
    SelectedEngineVerification,
    BundledToolsVerification,
    ProfileCatalog,
    ProfilePreparation,
    ThemeSource,
    ThemeCache,
    ProcessStart,
    UpdateExtensionCopy,
}
