using System.Globalization;
using System.Text;

namespace CalnoDex.BrowserCore;

/// <summary>Textos públicos y operaciones sobre los perfiles locales del navegador.</summary>
public static class ProfilePresentation
{
    public const int MaximumProfiles = 20;
    public const string AccountNotice = "Un perfil local no acredita una empresa ni concede permisos ERP. La cuenta y los accesos se verifican en CalnoDex.";
    public const string SessionNotice = "Cada perfil usa su propia carpeta de navegación en este equipo. No se importan datos de Chrome o Edge; el nombre no es una frontera de seguridad empresarial.";
    public const string PrivateNotice = "Se abrirá una sesión privada nueva con un directorio independiente, sin reutilizar las cookies del perfil ni cargar las herramientas CalnoDex. No implica anonimato. Las descargas y los directorios locales pueden permanecer; no se borran automáticamente.";

    /// <summary>Normaliza y valida el nombre de un perfil y su unicidad.</summary>
    public static string ValidateName(string name, IEnumerable<LocalProfile> existing)
    {
        ArgumentNullException.ThrowIfNull(existing);
        string value = CanonicalName(name);
        if (existing.Any(p => CanonicalName(p.Name).Equals(value, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Ya existe un perfil con ese nombre. Elige otro.");
        return value;
    }

    private static string CanonicalName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 60 || name.Any(char.IsControl) || name.Any(c => char.GetUnicodeCategory(c) == UnicodeCategory.Format))
            throw new InvalidDataException("Escribe un nombre válido, de 1 a 60 caracteres, sin controles de texto.");
        try
        {
            string value = name.Trim().Normalize(NormalizationForm.FormC);
            if (value.Length is < 1 or > 60) throw new InvalidDataException("El nombre debe tener de 1 a 60 caracteres.");
            return value;
        }
        catch (ArgumentException)
        {
            throw new InvalidDataException("El nombre contiene texto Unicode no válido.");
        }
    }

    /// <summary>Lee y valida el catálogo local de perfiles.</summary>
    public static IReadOnlyList<LocalProfile> ReadCatalog(string runtimeProfileDirectory) =>
        BrowserFailureDiagnostics.At(BrowserFailureStage.ProfileCatalog,
            () => ReadCatalogCore(runtimeProfileDirectory));

    private static IReadOnlyList<LocalProfile> ReadCatalogCore(string runtimeProfileDirectory)
    {
        // Ancestor pins are held until the method returns. The discard variable still keeps the
        // using scope, so they are disposed only after validation finishes.
        using var _ = PinCatalogAncestors(runtimeProfileDirectory);
        string directory = ProfileSafety.CanonicalLocalPath(runtimeProfileDirectory, allowMissingFinal: true);
        // The attribute result is not used. The call matters only for any exception it raises on
        // profiles.json before ProfileStore reads it.
        ProfileSafety.Attributes(Path.Combine(directory, "profiles.json"));
        IReadOnlyList<LocalProfile> catalog = new ProfileStore(directory).Read();
        // Both sets ignore case, so "Ventas" and "VENTAS" count as duplicates, as do identifiers
        // differing only in case.
        HashSet<string> identifiers = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (LocalProfile p in catalog)
        {
            // One bad entry rejects the whole catalog. Nothing is skipped or repaired.
            if (p is null) throw new InvalidDataException("Catálogo de perfiles no válido.");
            ProfileStore.Validate(p);
            // Duplicates are compared on canonical names, so stored " Ventas" and "ventas"
            // collide. Because || short-circuits, the name is registered only when the identifier
            // is new.
            if (!identifiers.Add(p.Id) || !names.Add(CanonicalName(p.Name)))
                throw new InvalidDataException("El catálogo contiene perfiles duplicados. No se modifica automáticamente.");
        }
        return catalog;
    }

    /// <summary>Crea un perfil local tras una acción explícita del usuario.</summary>
    public static LocalProfile Create(
        string runtimeProfileDirectory,
        string name,
        bool explicitLocalConsent,
        CancellationToken ct = default)
    {
        // Cancellation is honoured before any disk access or locking.
        ct.ThrowIfCancellationRequested();
        if (!explicitLocalConsent)
            throw new InvalidOperationException("Crear el perfil requiere una acción local explícita.");
        // These pins stay held for the whole creation, across both catalog reads and the store
        // write.
        using var catalogPins = PinCatalogAncestors(runtimeProfileDirectory);
        string directory = ProfileSafety.CanonicalLocalPath(runtimeProfileDirectory, allowMissingFinal: true);
        IReadOnlyList<LocalProfile> existing = ReadCatalog(directory);
        // The name is validated before the count check, so a duplicate name is reported even when
        // the limit is also reached.
        string canonicalName = ValidateName(name, existing);
        // With 20 profiles already present, creation is refused. With 19 it proceeds to the
        // twentieth.
        if (existing.Count >= MaximumProfiles)
            throw new InvalidOperationException("Máximo de 20 perfiles locales.");
        ct.ThrowIfCancellationRequested();
        // The directory may only exist from here on, so it is added to the pins taken earlier
        // before nested pinning runs against it.
        Directory.CreateDirectory(directory); catalogPins.Pin(directory);
        using var directoryPins = PinCatalogAncestors(directory);
        string gateCandidate = Path.Combine(directory, ".calnodex-startup.lock");
        // The lock path is inspected before it is resolved through LocalPaths.Within and opened,
        // and inspected again after opening.
        ProfileSafety.Attributes(gateCandidate);
        string gate = LocalPaths.Within(directory, ".calnodex-startup.lock");
        using FileStream startupLock = OpenCatalogGate(gate);
        ProfileSafety.Attributes(gate);
        // The gate file is only a lock and must stay empty. Any content is treated as an invalid
        // startup lock.
        if (startupLock.Length != 0) throw new ProfileSafetyException(ProfileSafetyCode.InvalidStartupLock);
        // The catalog is read again while the exclusive gate is held. Another creator may have
        // added profiles between the first read and acquiring the lock, so the name is checked
        // again against that fresh catalog.
        IReadOnlyList<LocalProfile> catalog = ReadCatalog(directory);
        canonicalName = ValidateName(canonicalName, catalog);
        ct.ThrowIfCancellationRequested();
        // The write happens while startupLock is still open. The lock is released only when the
        // method returns.
        return new ProfileStore(directory).Create(canonicalName);
    }

    private static FileStream OpenCatalogGate(string path)
    {
        try
        {
            // FileShare.None makes the gate exclusive. A second concurrent opener gets an
            // IOException and fails immediately as StartupBusy, with no waiting or retry.
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            throw new ProfileSafetyException(ProfileSafetyCode.StartupBusy);
        }
    }

    /// <summary>
    /// Pins every existing node on the path, from the root down to the directory itself. For
    /// example, C:\a\b pushes C:\a\b, C:\a, C:\ in that order, and the stack then yields them as
    /// C:\, C:\a, C:\a\b.
    /// </summary>
    private static ProfileSafety.SafetyPins PinCatalogAncestors(string directory)
    {
        string full = ProfileSafety.CanonicalLocalPath(directory, allowMissingFinal: true);
        var pins = new ProfileSafety.SafetyPins(!OperatingSystem.IsWindows());
        try
        {
            var chain = new Stack<string>();
            for (string? node = full; node != null; node = Path.GetDirectoryName(node))
                chain.Push(node);
            foreach (string node in chain)
            {
                // Only nodes whose attributes come back non-null are checked and pinned. An
                // existing non-directory anywhere on the path aborts with NotDirectory.
                if (ProfileSafety.Attributes(node) is { } attributes)
                {
                    if ((attributes & FileAttributes.Directory) == 0)
                        throw new ProfileSafetyException(ProfileSafetyCode.NotDirectory);
                    pins.Pin(node);
                }
            }
            return pins;
        }
        catch
        {
            // On any failure the pins taken so far are released before rethrowing, so the caller
            // never receives a half-built set.
            pins.Dispose();
            throw;
        }
    }

    /// <summary>Vuelve a leer el catálogo y revalida que la identidad siga existiendo.</summary>
    public static LocalProfile RequireSelection(string runtimeProfileDirectory, LocalProfile selected)
    {
        ArgumentNullException.ThrowIfNull(selected);
        ProfileStore.Validate(selected);
        // Returns the catalog's instance rather than the caller's, matched with LocalProfile's ==
        // operator. If nothing matches, it throws ProfileNotSelected.
        return ReadCatalog(runtimeProfileDirectory).FirstOrDefault(p => p == selected) ?? throw new ProfileSafetyException(ProfileSafetyCode.ProfileNotSelected);
    }

    /// <summary>Revalida el perfil seleccionado y lo abre en la instalación actual del navegador.</summary>
    public static async Task OpenAsync(
        string runtimeProfileDirectory,
        LocalProfile selected,
        bool incognito,
        bool explicitLocalConsent,
        Func<CancellationToken, Task<IRuntimeInstallation>> current,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The consent check comes before the null check on current, so a missing consent is
        // reported first.
        if (!explicitLocalConsent) throw new InvalidOperationException("Abrir una sesión requiere una acción local explícita.");
        ArgumentNullException.ThrowIfNull(current);
        // The selection is checked before resolving the installation, so an unknown profile fails
        // without that asynchronous work.
        RequireSelection(runtimeProfileDirectory, selected);
        IRuntimeInstallation installation = await current(ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        // The selection is checked again after the await, because the catalog may change while the
        // installation is resolved. Launch uses this freshly read instance.
        LocalProfile revalidated = RequireSelection(runtimeProfileDirectory, selected);
        ct.ThrowIfCancellationRequested();
        // Workspaces are never opened from this path, whether or not incognito is set.
        await installation.LaunchAsync(revalidated, incognito, openWorkspaces: false, ct).ConfigureAwait(false);
    }
}

/// <summary>
/// CanPrepare is true only in the PreflightPassed state. Message is derived from Code, so the text
/// always follows the code it reports.
/// </summary>
public sealed record ProfileSafetyReport(ProfileSafetyState State, ProfileSafetyCode Code, int InspectedEntries)
{
    public int SchemaVersion => 1;
    public bool CanPrepare => State == ProfileSafetyState.PreflightPassed;
    public string Message => ProfileSafetyException.MessageFor(Code);
}

public sealed record ProfileSafetyRequest(
    string RootDirectory,
    LocalProfile SelectedProfile,
    ProfileLaunchMode Mode);

public sealed class ProfileSafetyException : InvalidOperationException
{
    public ProfileSafetyCode Code { get; }
    /// <summary>
    /// The numeric Code stays available to callers, while the base message is the user-facing text
    /// from MessageFor.
    /// </summary>
    public ProfileSafetyException(ProfileSafetyCode code) : base(MessageFor(code)) { Code = code; }
    public override string ToString() => $"ProfileSafetyException: {Message} ({Code})";

    /// <summary>
    /// Several codes share one message: the four invalidation codes, and the enumeration and
    /// deadline limits. Any code without its own arm falls to the generic blocking message.
    /// </summary>
    internal static string MessageFor(ProfileSafetyCode code) => code switch
    {
        ProfileSafetyCode.PreflightPassed => "Preflight local superado; aún no se ha preparado ni iniciado Chromium.",
        ProfileSafetyCode.Prepared => "Preparación local disponible; debe revalidarse inmediatamente antes del arranque.",
        ProfileSafetyCode.Cancelled => "Preparación cancelada; no se ha iniciado ni cerrado ningún navegador.",
        ProfileSafetyCode.UnsupportedPlatform => "La seguridad de arranque requiere Windows; las pruebas Linux no acreditan aceptación Windows.",
        ProfileSafetyCode.LinkOrReparsePoint => "Ruta redirigida: no se permiten enlaces ni puntos de reanálisis.",
        ProfileSafetyCode.SharedDirectory => "Carpeta compartida o permisos de terceros: arranque bloqueado.",
        ProfileSafetyCode.ProfileInUse => "Perfil ocupado por un bloqueo local. Cierra sus ventanas y vuelve a comprobar.",
        ProfileSafetyCode.UnverifiedBrowserLock => "Existe un marcador de bloqueo de Chromium no acreditado. No se borra ni se fuerza su recuperación.",
        ProfileSafetyCode.StartupBusy => "Otra preparación local mantiene el bloqueo de arranque. No se espera ni se mata el proceso.",
        ProfileSafetyCode.PrivateConflict => "El modo privado no carga herramientas ni abre expedientes y usa un directorio independiente.",
        ProfileSafetyCode.PrivateSessionLimit => "Límite de sesiones privadas locales retenidas. Revisión manual necesaria; no se borran directorios automáticamente.",
        ProfileSafetyCode.StateChanged or ProfileSafetyCode.LeaseExpired or ProfileSafetyCode.LeaseConsumed or ProfileSafetyCode.LeaseDisposed => "Preparación invalidada: es necesaria una nueva acción y comprobación local.",
        ProfileSafetyCode.EnumerationLimit or ProfileSafetyCode.DeadlineExceeded => "Inspección incompleta por límite de tiempo o entradas. Arranque bloqueado.",
        _ => "No se ha podido acreditar la seguridad del perfil local. Arranque bloqueado; no se han borrado datos."
    };
}
