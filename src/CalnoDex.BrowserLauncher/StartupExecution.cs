/*
 * Opens the browser for a parsed start. Settings mode is refused first. The current runtime
 * installation is then awaited through the supplied delegate, a profile is picked, and either the
 * requested URL or a normal or private window is launched. Cancellation is checked before and
 * after the installation await, and the profile is selected only once the installation is in hand.
 */
using CalnoDex.BrowserCore;

namespace CalnoDex.BrowserLauncher;

/// <summary>Opens the verified browser for a start of the launcher.</summary>
internal static class StartupExecution
{
    internal static async Task OpenBrowserAsync(
        StartupArguments arguments,
        Func<CancellationToken, Task<IRuntimeInstallation>> current,
        Func<LocalProfile> selectProfile,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (arguments.Mode == StartupMode.Settings) throw new InvalidOperationException("La configuración no abre el navegador.");
        var installation = await current(ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        var profile = selectProfile();
        // WindowsUrl mode must carry its Url and throws without one. Every other mode opens a
        // window that is incognito only for Private, and the third LaunchAsync argument is always
        // passed as false.
        if (arguments.Mode == StartupMode.WindowsUrl)
            await installation.LaunchUrlAsync(profile, arguments.Url ?? throw new InvalidDataException("Falta la dirección solicitada."), ct).ConfigureAwait(false);
        else
            await installation.LaunchAsync(profile, arguments.Mode == StartupMode.Private, false, ct).ConfigureAwait(false);
    }
}

/// <summary>
/// An empty catalog throws InvalidDataException instead of returning null, so a selectProfile
/// delegate built on Select either yields the first profile or fails.
/// </summary>
internal static class StartupProfileSelection
{
    /// <summary>A plain start opens the first profile of the local catalog.</summary>
    internal static LocalProfile Select(IReadOnlyList<LocalProfile> catalog) =>
        catalog.Count > 0 ? catalog[0] : throw new InvalidDataException("No hay perfiles locales.");
}
