/*
 * Attaches a short trail of failure stages to an exception as it propagates, and renders that
 * trail as a code such as "package-manifest > bundle". The At and AtAsync wrappers run an action,
 * record their stage on any exception and rethrow the same object. Each enclosing wrapper
 * therefore adds its stage to one shared trail, which Code reads back later.
 */
using System.Runtime.CompilerServices;

namespace CalnoDex.BrowserCore;

public static class BrowserFailureDiagnostics
{
    /// <summary>
    /// Keyed by exception identity without keeping the exception alive; each list is locked while
    /// it is read or changed.
    /// </summary>
    private static readonly ConditionalWeakTable<Exception, List<BrowserFailureStage>> Traces = new();

    internal static void Record(Exception error, BrowserFailureStage stage)
    {
        var trace = Traces.GetOrCreateValue(error);
        // New stages go to the front, so the outermost stage comes first. A repeat of the current
        // front stage is dropped, and the trail stops growing at 16 entries. Example: a
        // ProcessStart failure rethrown through a ProfilePreparation wrapper gives
        // [ProfilePreparation, ProcessStart].
        lock (trace)
            if (trace.Count < 16 && (trace.Count == 0 || trace[0] != stage))
                trace.Insert(0, stage);
    }

    internal static T At<T>(BrowserFailureStage stage, Func<T> action)
    {
        try { return action(); }
        catch (Exception error) { Record(error, stage); throw; }
    }
    internal static async Task<T> AtAsync<T>(BrowserFailureStage stage, Func<Task<T>> action)
    {
        try { return await action().ConfigureAwait(false); }
        catch (Exception error) { Record(error, stage); throw; }
    }

    internal static async Task AtAsync(BrowserFailureStage stage, Func<Task> action)
    {
        try { await action().ConfigureAwait(false); }
        catch (Exception error) { Record(error, stage); throw; }
    }

    public static string? Code(Exception error)
    {
        // Returns null for an exception that never had a stage recorded, and that includes a new
        // exception wrapping one that did.
        if (!Traces.TryGetValue(error, out var trace)) return null;
        lock (trace) return string.Join(" > ", trace.Select(static s => s switch
        {
            BrowserFailureStage.RuntimeConfiguration => "runtime-config",
            BrowserFailureStage.BundleVerification => "bundle",
            BrowserFailureStage.EngineSelection => "engine-selection",
            BrowserFailureStage.CachedEngineVerification => "cached-engine",
            BrowserFailureStage.PackageManifest => "package-manifest",
            BrowserFailureStage.PackageFiles => "package-files",
            BrowserFailureStage.EngineInventory => "engine-inventory",
            BrowserFailureStage.ExtensionInventory => "extension-inventory",
            BrowserFailureStage.EngineExecutable => "engine-executable",
            BrowserFailureStage.RuntimeAdaptation => "runtime-adaptation",
            BrowserFailureStage.SelectedEngineVerification => "selected-engine",
            BrowserFailureStage.BundledToolsVerification => "bundled-tools",
            BrowserFailureStage.ProfileCatalog => "profile-catalog",
            BrowserFailureStage.ProfilePreparation => "profile-preparation",
            BrowserFailureStage.ThemeSource => "theme-source",
            BrowserFailureStage.ThemeCache => "theme-cache",
            BrowserFailureStage.ProcessStart => "process-start",
            BrowserFailureStage.UpdateExtensionCopy => "update-extension-copy",
            _ => "unknown-stage",
        }));
    }
}
