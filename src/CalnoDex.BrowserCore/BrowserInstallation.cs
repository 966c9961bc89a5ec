/*
 * Checks an unpacked Chromium package against its JSON manifest and starts it with a chosen local
 * profile. VerifyAsync checks the manifest fields, the size and SHA-256 of each listed file, that
 * no unlisted file sits under the engine or extension folders, and that the engine is an x64
 * Windows executable. When a check fails, it tags the exception with the stage it had reached.
 * Both launch methods repeat that verification before each start, get the profile folder from
 * ProfileStore and pass the arguments from BuildArguments to the new process.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalnoDex.BrowserCore;

public sealed class BrowserInstallation
{
    public const string SigningUrl = "https://portal.example/firmar";
	public const string WorkspacesUrl = "https://portal.example/tramites";
    private readonly string _directory;
    private readonly PackageManifest _manifest;
    public string Version => _manifest.Version;
    public string Revision => _manifest.Revision;
	internal string InstallationDirectory => _directory;
	internal IReadOnlyList<PackageFile> Files => _manifest.Files.AsReadOnly();
    private BrowserInstallation(string directory, PackageManifest manifest) { _directory = directory; _manifest = manifest; }

    public static async Task<BrowserInstallation> VerifyAsync(string directory, CancellationToken ct = default)
    {
		// stage is moved forward before each phase so the closing catch records where the failure
		// happened; for example, a hash mismatch is tagged PackageFiles.
		var stage = BrowserFailureStage.PackageManifest;
		try
		{
		var manifestPath = LocalPaths.Within(directory, "browser-manifest.json");
        if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > 2_000_000) throw new InvalidDataException("Falta el manifiesto completo del navegador.");
        using var json = LocalPaths.ParseStrict(await File.ReadAllBytesAsync(manifestPath, ct));
        var manifest = json.RootElement.Deserialize<PackageManifest>(LocalPaths.JsonOptions) ?? throw new InvalidDataException("Manifiesto no válido.");

        ValidateManifest(manifest);
		stage = BrowserFailureStage.PackageFiles;
        // Names are compared case-insensitively, so "Chromium/Chrome.exe" after
        // "chromium/chrome.exe" counts as a duplicate.
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            if (!known.Add(entry.Name)) throw new InvalidDataException("Archivo duplicado en el manifiesto.");
            var path = LocalPaths.Within(directory, entry.Name);
            // The size is checked first, so a file of the wrong length is rejected without hashing
            // it.
            if (!File.Exists(path) || new FileInfo(path).Length != entry.Size) throw new InvalidDataException("Archivo ausente o tamaño alterado: " + entry.Name);
            await using var file = File.OpenRead(path);
            var actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct));
            // Both hashes are decoded to bytes and compared with FixedTimeEquals. ValidateManifest
            // has already required the expected hash to be 64 lowercase hex characters.
            if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(entry.Sha256), Convert.FromHexString(actual))) throw new InvalidDataException("Integridad no válida: " + entry.Name);
        }
        if (!known.Contains("chromium/chrome.exe") || !known.Contains("extension/manifest.json")) throw new InvalidDataException("Paquete incompleto.");
        // No aceptar descargas, extensiones añadidas o hardlinks escondidos fuera del manifiesto.
		stage = BrowserFailureStage.EngineInventory;
		// Relative paths are rebuilt with forward slashes to match manifest names. Files that
		// EngineRuntimeData accepts as dictionary files may exist here without a manifest entry,
		// while the extension folder below allows none.
		foreach (var file in EnumerateWithoutLinks(LocalPaths.Within(directory, "chromium"))) { var relative = Path.GetRelativePath(directory, file).Replace('\\', '/'); if (!known.Contains(relative) && !EngineRuntimeData.IsDictionaryFile(relative)) throw new InvalidDataException("Archivo no registrado en el motor: " + relative); }
		stage = BrowserFailureStage.ExtensionInventory;
		foreach (var file in EnumerateWithoutLinks(LocalPaths.Within(directory, "extension"))) if (!known.Contains(Path.GetRelativePath(directory,file).Replace('\\','/'))) throw new InvalidDataException("Extensión alterada.");
		stage = BrowserFailureStage.EngineExecutable;
		ValidateExecutable(LocalPaths.Within(directory, "chromium/chrome.exe"));
        // Keeps the full path, so later launches do not depend on the current directory.
        return new BrowserInstallation(Path.GetFullPath(directory), manifest);
		}
		catch (Exception error) { BrowserFailureDiagnostics.Record(error, stage); throw; }
    }

    public static void ValidateManifest(PackageManifest manifest)
    {
		// Validar también la ruta concreta y la estructura mínima esperada del archivo descargado del motor oficial.
        var exactSource = manifest.SourceUrl is not null && Uri.TryCreate(manifest.SourceUrl, UriKind.Absolute, out var sourceUri) && sourceUri.Scheme == "https" && sourceUri.Port == 443 && sourceUri.UserInfo.Length == 0 && sourceUri.Query.Length == 0 && sourceUri.Fragment.Length == 0 && sourceUri.Host == "storage.googleapis.com" && sourceUri.AbsolutePath == "/chromium-browser-snapshots/Win_x64/" + manifest.Revision + "/chrome-win.zip";
        // Version must be four dot-separated numbers, revision 5 to 10 digits, and the file count
        // 2 to 6,000. The source must be exactly the https snapshot URL for that revision;
        // revision 1234567 matches only
        // /chromium-browser-snapshots/Win_x64/1234567/chrome-win.zip.
        if (manifest.Version is null || !Regex.IsMatch(manifest.Version, "\\A[0-9]+\\.[0-9]+\\.[0-9]+\\.[0-9]+\\z") || manifest.Revision is null || !Regex.IsMatch(manifest.Revision, "\\A[0-9]{5,10}\\z") || manifest.ArchiveSha256 is null || !Regex.IsMatch(manifest.ArchiveSha256, "\\A[a-f0-9]{64}\\z") || !exactSource || manifest.Files is null || manifest.Files.Count < 2 || manifest.Files.Count > 6_000) throw new InvalidDataException("Origen o versión del motor no válidos.");
        foreach (var file in manifest.Files) { if (file.Size < 0 || file.Size > 1_000_000_000 || file.Sha256 is null || !Regex.IsMatch(file.Sha256, "\\A[a-f0-9]{64}\\z")) throw new InvalidDataException("Metadatos de archivo no válidos."); }
    }
    /// <summary>
    /// Walks the tree depth-first, yielding a folder's files before its subfolders. Because it is
    /// lazy, each link check runs only when enumeration reaches that entry, and it aborts the
    /// caller's loop partway through.
    /// </summary>
    private static IEnumerable<string> EnumerateWithoutLinks(string directory)
    {
        LocalPaths.RejectLink(directory);
        foreach (var file in Directory.EnumerateFiles(directory)) { LocalPaths.RejectLink(file); yield return file; }
        foreach (var child in Directory.EnumerateDirectories(directory)) foreach (var file in EnumerateWithoutLinks(child)) yield return file;
    }
    public static void ValidateExecutable(string path)
    {
        using var file = File.OpenRead(path);
        using var reader = new BinaryReader(file);
        // Requires the DOS "MZ" signature; files under 128 bytes are refused outright.
        if (reader.BaseStream.Length < 128 || reader.ReadUInt16() != 0x5A4D) throw new InvalidDataException("El motor no es un ejecutable Windows.");
        // The 32-bit value at 0x3C is the PE header offset. It must lie past the 64-byte DOS
        // header and leave 6 bytes for the signature and machine field.
        reader.BaseStream.Position = 0x3C; int offset = reader.ReadInt32(); if (offset < 0x40 || offset > reader.BaseStream.Length - 6) throw new InvalidDataException("Cabecera PE no válida.");
        // Requires the "PE\0\0" signature followed by machine type 0x8664, which is AMD64.
        reader.BaseStream.Position = offset; if (reader.ReadUInt32() != 0x00004550 || reader.ReadUInt16() != 0x8664) throw new InvalidDataException("El motor no es Windows x64.");
    }
	public static IReadOnlyList<string> BuildArguments(string profileDirectory, string extensionDirectory, bool incognito, bool openWorkspaces)
	{
		var args=new List<string>{"--user-data-dir=" + Path.GetFullPath(profileDirectory), "--no-first-run", "--new-window"}; if(incognito) args.Add("--incognito");else args.Add(ExtensionLaunchContract.LoadDirectoryArgument(extensionDirectory)); args.Add(incognito?"chrome://newtab/":ExtensionLaunchContract.NewLaunchPageUrl()); if(openWorkspaces&&!incognito)args.Add(WorkspacesUrl); return args.AsReadOnly();
	}

	public async Task LaunchAsync(LocalProfile profile, bool incognito, bool openWorkspaces = false, CancellationToken ct = default)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("El navegador incluido es para Windows x64.");
        // Verification is repeated on each launch, so files changed after construction are caught
        // before the engine runs.
        await VerifyAsync(_directory, ct);
		// The extension is loaded only outside incognito, so its folder is checked only then.
		if(!incognito)ExtensionLaunchContract.ValidateDirectory(LocalPaths.Within(_directory,"extension"));
        var profileDirectory = new ProfileStore(ProfileStore.DefaultDirectory).DirectoryFor(profile);
        Directory.CreateDirectory(profileDirectory); LocalPaths.RejectLink(profileDirectory);
        // ArgumentList passes each argument separately, so paths with spaces need no manual
        // quoting.
        var info=new ProcessStartInfo(LocalPaths.Within(_directory,"chromium/chrome.exe")){UseShellExecute=false,WorkingDirectory=_directory}; foreach(var a in BuildArguments(profileDirectory,LocalPaths.Within(_directory,"extension"),incognito,openWorkspaces))info.ArgumentList.Add(a);
        ct.ThrowIfCancellationRequested();
		// Disposing the Process only releases the handle; the browser keeps running and this
		// method does not wait for it.
		using var process = Process.Start(info) ?? throw new InvalidOperationException("Windows no pudo iniciar Chromium.");
    }
	// Abrir la firma en perfiles normales, no en ventanas privadas ni rutas sin extensión verificada.
	public async Task LaunchSigningAsync(LocalProfile profile, CancellationToken ct = default)
	{
		if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("La integración de firma es para Windows x64.");
		// Unlike LaunchAsync, this checks the extension folder every time, because signing never
		// runs incognito.
		await VerifyAsync(_directory,ct);ExtensionLaunchContract.ValidateDirectory(LocalPaths.Within(_directory,"extension"));
		var profileDirectory=new ProfileStore(ProfileStore.DefaultDirectory).DirectoryFor(profile);
		Directory.CreateDirectory(profileDirectory);LocalPaths.RejectLink(profileDirectory);
		var info=new ProcessStartInfo(LocalPaths.Within(_directory,"chromium/chrome.exe")){UseShellExecute=false,WorkingDirectory=_directory};
		// Omitir la página inicial y abrir directamente la firma.
		foreach(var a in BuildArguments(profileDirectory,LocalPaths.Within(_directory,"extension"),false,false).Where(static a=>!ExtensionLaunchContract.IsInitialPageArgument(a)))info.ArgumentList.Add(a);
		info.ArgumentList.Add(SigningUrl);
		ct.ThrowIfCancellationRequested();
		using var process=Process.Start(info)??throw new InvalidOperationException("Windows no pudo abrir la pantalla de firma.");
	}
}
