/*
 * Installs a verified copy of a product bundle into a new per-version folder and points a small
 * selection file at it. InstallAsync verifies the source, copies its inventory and launcher files,
 * and verifies the copy before it replaces the selection JSON. CurrentAsync reads that JSON and
 * verifies the selected folder again, and LaunchInstalledLauncherAsync starts the launcher from
 * that folder. WithdrawAsync deletes only the selection file.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalnoDex.BrowserCore;

public sealed class OwnInstallation
{
    private const string SelectionFile = "own-installation.json", StageOwnerFile = ".stage-owner.json", LauncherFile = "CalnoDex.Browser.exe";
    private readonly string _directory;

    public static string DefaultDirectory => ProductUpdateLifecycle.DefaultInstallDirectory;

    public OwnInstallation() : this(DefaultDirectory) { }

    internal OwnInstallation(string directory) => _directory = Path.GetFullPath(directory);

    /// <summary>
    /// The persisted selection: schema 1, a folder relative to the install directory, and the
    /// launcher files with digests and sizes that every later verification must match.
    /// </summary>
    private sealed record Selection(int SchemaVersion, string Folder, List<PackageFile> LauncherFiles);

    public async Task<OwnInstalledPackage> InstallAsync(string sourceBundle, string? launcherVersion, bool explicitConsent, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Consent and version are checked before anything is read or created.
        RequireConsent(explicitConsent);
        if (!ProductUpdateVerifier.IsVersion(launcherVersion)) throw new InvalidDataException("Versión del lanzador no válida.");
        sourceBundle = Path.GetFullPath(sourceBundle);
        progress?.Report("Verificando el inventario de la distribución…");
        var source = await BrowserInstallation.VerifyAsync(sourceBundle, ct);
        var launcherFiles = await ReadLauncherFilesAsync(sourceBundle, ct);
        Directory.CreateDirectory(_directory);
        Directory.CreateDirectory(LocalPaths.Within(_directory, "versions"));
        var selection = new Selection(1, "versions/" + launcherVersion + "-" + Guid.NewGuid().ToString("N"), launcherFiles);
        var target = LocalPaths.Within(_directory, selection.Folder);
        Directory.CreateDirectory(target);
        // CreateNew makes creating this owner marker throw if the file already exists in the
        // folder.
        await using (var owner = new FileStream(LocalPaths.Within(target, StageOwnerFile), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            await owner.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new { schemaVersion = 1, owner = "calnodex-own-installation", createdUtc = DateTimeOffset.UtcNow }), ct);
        progress?.Report("Copiando a una nueva carpeta de versión…");
        foreach (var name in source.Files.Select(f => f.Name).Concat(launcherFiles.Select(f => f.Name)))
        {
            ct.ThrowIfCancellationRequested();
            var destination = LocalPaths.Within(target, name);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // File.Copy without overwrite throws if a destination already exists, for instance
            // when a name appears in both lists. The install then stops before any selection is
            // written.
            File.Copy(LocalPaths.Within(sourceBundle, name), destination);
        }
        progress?.Report("Verificando la copia antes de seleccionarla…");
        // This reads back the copied folder, so a copy that differs from what was hashed is caught
        // before it becomes the selection.
        var installed = await VerifyAsync(selection, ct);
        ct.ThrowIfCancellationRequested();
        var temporary = LocalPaths.Within(_directory, ".selection-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await output.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(selection, LocalPaths.JsonOptions), ct);
                // The file is flushed to disk before the move, so the selection file is not
                // replaced by an unwritten one. If any step fails, the finally deletes the
                // temporary file and the previous selection remains.
                output.Flush(true);
            }
            File.Move(temporary, LocalPaths.Within(_directory, SelectionFile), true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return installed;
    }

    public async Task<OwnInstalledPackage?> CurrentAsync(CancellationToken ct = default)
    {
        var path = LocalPaths.Within(_directory, SelectionFile);
        if (!File.Exists(path)) return null;
        // A selection file larger than 1,000,000 bytes is refused without parsing.
        if (new FileInfo(path).Length > 1_000_000) throw new InvalidDataException("Selección local no válida.");
        using var json = LocalPaths.ParseStrict(await File.ReadAllBytesAsync(path, ct));
        var selection = json.RootElement.Deserialize<Selection>(LocalPaths.JsonOptions);
        // Folder must be versions/ followed by four dot-separated numbers of up to six digits, a
        // hyphen and 32 lowercase hex digits, so segments such as .. are not accepted. The
        // launcher list must hold 1 to 1000 entries.
        if (selection is not { SchemaVersion: 1, Folder: not null, LauncherFiles.Count: > 0 and <= 1000 }
            || !Regex.IsMatch(selection.Folder, "\\Aversions/[0-9]{1,6}(\\.[0-9]{1,6}){3}-[a-f0-9]{32}\\z"))
            throw new InvalidDataException("Selección local no válida.");
        return await VerifyAsync(selection, ct);
    }

    public async Task LaunchInstalledLauncherAsync(bool explicitConsent, CancellationToken ct = default)
    {
        RequireConsent(explicitConsent);
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("El lanzador instalado es para Windows x64.");
        var current = await CurrentAsync(ct) ?? throw new InvalidOperationException("No existe selección local activa.");
        ct.ThrowIfCancellationRequested();
        // The Process object is disposed at once without waiting. Disposing it releases the handle
        // but does not end the launcher.
        using var process = Process.Start(new ProcessStartInfo(current.LauncherExecutable) { UseShellExecute = false, WorkingDirectory = current.Directory })
            ?? throw new InvalidOperationException("Windows no pudo iniciar el lanzador instalado.");
    }

    public Task<OwnWithdrawal> WithdrawAsync(bool explicitConsent, CancellationToken ct = default)
    {
        RequireConsent(explicitConsent);
        var path = LocalPaths.Within(_directory, SelectionFile);
        ct.ThrowIfCancellationRequested();
        var existed = File.Exists(path);
        // File.Delete does not throw for a missing file, so withdrawing twice succeeds; only the
        // message differs.
        File.Delete(path);
        return Task.FromResult(new OwnWithdrawal(_directory, (existed ? "Selección local retirada." : "No existía selección local activa.")
            + " Los perfiles, descargas y binarios en disco se conservan; no se cerraron ventanas ni se borraron datos."));
    }

    private static void RequireConsent(bool explicitConsent)
    {
        if (!explicitConsent) throw new InvalidOperationException("La instalación propia requiere consentimiento local explícito.");
    }

    private async Task<OwnInstalledPackage> VerifyAsync(Selection selection, CancellationToken ct)
    {
        var directory = LocalPaths.Within(_directory, selection.Folder);
        var installation = await BrowserInstallation.VerifyAsync(directory, ct);
        // The lists are compared in order with SequenceEqual. This works because
        // ReadLauncherFilesAsync sorts the same way on every read.
        if (!(await ReadLauncherFilesAsync(directory, ct)).SequenceEqual(selection.LauncherFiles))
            throw new InvalidDataException("Los archivos del lanzador instalado no coinciden con la copia verificada.");
        return new(directory, installation.Version, installation.Revision, LocalPaths.Within(directory, LauncherFile));
    }

    /// <summary>Every top-level file beside the inventory folders, bookkeeping excluded: manifest, configuration and launcher.</summary>
    private static async Task<List<PackageFile>> ReadLauncherFilesAsync(string directory, CancellationToken ct)
    {
        List<PackageFile> files = [];
        // Only top-level files are listed, in ordinal order, so repeated reads of an unchanged
        // folder produce the same sequence.
        foreach (var name in Directory.EnumerateFiles(directory).Select(Path.GetFileName).Order(StringComparer.Ordinal))
        {
            if (LocalProductBundle.LocalFiles.Contains(name!)) continue;
            await using var file = File.OpenRead(LocalPaths.Within(directory, name!));
            files.Add(new(name!, Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct)), file.Length));
        }
        // The launcher name is matched case-insensitively, and the file must then also pass
        // BrowserInstallation.ValidateExecutable.
        if (!files.Any(f => f.Name.Equals(LauncherFile, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Falta el lanzador " + LauncherFile + " en la raíz del paquete.");
        BrowserInstallation.ValidateExecutable(LocalPaths.Within(directory, LauncherFile));
        return files;
    }
}
