/*
 * Reports whether the afirma URL scheme is registered on Windows. It looks for
 * SOFTWARE\Classes\afirma in the current-user and local-machine hives, in both the 64-bit and
 * 32-bit views. The key counts only if it has a "URL Protocol" value of string or
 * expandable-string type. The first matching location returns Registered. Access errors in the
 * other locations turn a miss into Unavailable instead of NotRegistered.
 */
using Microsoft.Win32;

namespace CalnoDex.BrowserCore;

public static class AutoFirmaDetection
{
    /// <summary>Conservatively checks the scheme registration: protocol + URL Protocol.</summary>
    public static AutoFirmaProtocolStatus Probe()
    {
        if (!OperatingSystem.IsWindows()) return AutoFirmaProtocolStatus.UnsupportedPlatform;
        return ProbeWindows();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static AutoFirmaProtocolStatus ProbeWindows()
    {
        // Set when any hive/view combination could not be read, so a miss cannot be reported as a
        // definite NotRegistered.
        var incomplete = false;
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            foreach (var viewValue in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, viewValue);
                    using var protocol = baseKey.OpenSubKey(@"SOFTWARE\Classes\afirma");
                    // The value-name check ignores case, but the value kind is then read by exact
                    // name; a key holding only a differently cased name that the registry cannot
                    // resolve falls into the IOException handler.
                    var registered = protocol is not null &&
                        protocol.GetValueNames().Contains("URL Protocol", StringComparer.OrdinalIgnoreCase);
                    if (registered)
                    {
                        registered = protocol!.GetValueKind("URL Protocol") is RegistryValueKind.String or RegistryValueKind.ExpandString;
                    }
                    if (registered) return AutoFirmaProtocolStatus.Registered;
                }
                catch (UnauthorizedAccessException) { incomplete = true; }
                catch (System.Security.SecurityException) { incomplete = true; }
                catch (System.IO.IOException) { incomplete = true; }
            }
        }
        // Four locations are probed; one failed probe plus no match yields Unavailable, while four
        // clean misses yield NotRegistered.
        return incomplete ? AutoFirmaProtocolStatus.Unavailable : AutoFirmaProtocolStatus.NotRegistered;
    }
}
