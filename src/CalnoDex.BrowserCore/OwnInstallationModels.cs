/*
 * Sealed positional records hold an installed package's directory, version, revision and launcher
 * executable, a directory withdrawal with a message, and a coded diagnostic.
 */
namespace CalnoDex.BrowserCore;

public sealed record OwnInstalledPackage(
    string Directory,
    string Version,
    string Revision,
    string LauncherExecutable
);

public sealed record OwnWithdrawal(string Directory, string Message);

/// <summary>
/// Win32Error is nullable, so a diagnostic can carry no operating-system error number.
/// </summary>
public sealed record OwnInstallationDiagnostic(
    string Code,
    string Phase,
    int? Win32Error,
    string Message
);
