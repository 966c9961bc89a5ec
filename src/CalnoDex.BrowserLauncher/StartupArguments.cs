/*
 * Parses the launcher's command line into a start mode with an optional URL, and formats the
 * launcher's assembly version. Parse accepts only four argument shapes and throws
 * ArgumentException for any other, so callers can switch on Mode without more checks.
 */
using System.Reflection;
using CalnoDex.BrowserCore;

namespace CalnoDex.BrowserLauncher;

internal enum StartupMode { Normal, Private, Settings, WindowsUrl }

/// <summary>How the launcher was started: no argument, one flag, or the URL that Windows hands over.</summary>
internal sealed record StartupArguments(StartupMode Mode, string? Url)
{
    internal const string PrivateFlag = "--private";
    internal const string SettingsFlag = "--settings";

    /// <summary>
    /// List patterns match the whole array, so a combination such as "--private --settings" or a
    /// lone "--windows-url" falls through to the throw. The URL form is accepted only when
    /// WindowsIntegrationPlan.ReadWindowsUrlArgument returns non-null for the same args.
    /// </summary>
    internal static StartupArguments Parse(string[] args) => args switch
    {
        [] => new(StartupMode.Normal, null),
        [PrivateFlag] => new(StartupMode.Private, null),
        [SettingsFlag] => new(StartupMode.Settings, null),
        ["--windows-url", var url] when WindowsIntegrationPlan.ReadWindowsUrlArgument(args) is not null => new(StartupMode.WindowsUrl, url),
        _ => throw new ArgumentException("Argumentos de inicio no admitidos. Usa --private, --settings o --windows-url <dirección>.")
    };

    internal static string LauncherVersion(Assembly assembly)
    {
        // A null version becomes an InvalidDataException rather than a blank string. ToString(4)
        // gives all four parts, for example 1.0.0.0.
        var version = assembly.GetName().Version ?? throw new InvalidDataException("Versión del lanzador no disponible.");
        return version.ToString(4);
    }
}
