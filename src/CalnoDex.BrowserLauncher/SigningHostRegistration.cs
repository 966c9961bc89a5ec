using System.Text.Json;
using System.Windows.Forms;
using CalnoDex.BrowserCore;
using Microsoft.Win32;

namespace CalnoDex.BrowserLauncher;

internal static class SigningHostRegistration
{
    private const string HostExecutable = "signing-host/CalnoDex.SigningHost.exe";
    private const string RegistryKeyPath = @"Software\Chromium\NativeMessagingHosts\" + SigningReadiness.HostName;
    private const string ManifestFolder = "AccioGestBrowser/native-messaging";

    internal static void RegisterWithConfirmation(IWin32Window owner)
    {
        // Cancel is the default button, so nothing is written unless OK is chosen explicitly.
        if (MessageBox.Show(owner, "¿Habilitar la comunicación local entre la extensión integrada y el host de firma de este paquete?\n\nSe verificará el paquete, se escribirá un manifiesto en tus datos locales y una clave de usuario (HKCU) para Chromium. No se instalan certificados, no se cambia la confianza TLS y no se inicia AutoFirma.", "CalnoDex · Integración local", MessageBoxButtons.OKCancel, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
        var bundle = Path.GetFullPath(AppContext.BaseDirectory);
        var previousCursor = Cursor.Current;
        Cursor.Current = Cursors.WaitCursor;
        try
        {
            // Task.Run keeps the awaits off the UI synchronization context, so blocking on
            // GetResult cannot deadlock. The package is verified before its manifest is read.
            var inventory = Task.Run(async () =>
            {
                await BrowserInstallation.VerifyAsync(bundle);
                using var document = LocalPaths.ParseStrict(await File.ReadAllBytesAsync(LocalPaths.Within(bundle, "browser-manifest.json")));
                return document.RootElement.Deserialize<PackageManifest>(LocalPaths.JsonOptions);
            }).GetAwaiter().GetResult();
            // A null inventory, or one that does not list the host executable, stops registration.
            // The registry never points at a file that the verified inventory does not list.
            if (inventory?.Files.Any(file => file.Name == HostExecutable) != true)
                throw new InvalidDataException("El inventario del paquete no incluye el host de firma.");
            Register(LocalPaths.Within(bundle, HostExecutable));
        }
        finally { Cursor.Current = previousCursor; }
        MessageBox.Show(owner, "Integración local habilitada para este usuario. Cierra todas las ventanas de Chromium y vuelve a abrirlo para usar Firmar PDF. No se han modificado certificados ni la confianza TLS.", "CalnoDex · Integración local", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static void Register(string executable)
    {
        var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var manifest = LocalPaths.Within(localData, ManifestFolder + "/" + SigningReadiness.HostName + ".json");
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        // An existing default value that is not exactly this manifest path belongs to another
        // installation. This includes a non-string value. The path is compared case-insensitively,
        // without expanding environment names. Such a value is never overwritten.
        using (var existing = hive.OpenSubKey(RegistryKeyPath, false))
            if (existing?.GetValue("", null, RegistryValueOptions.DoNotExpandEnvironmentNames) is { } registered
                && !(registered is string path && string.Equals(path, manifest, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("El registro del host pertenece a otra instalación.");
        if (File.Exists(manifest))
        {
            // An oversized file is refused before parsing. An existing manifest is replaced only
            // when it already declares this same executable.
            if (new FileInfo(manifest).Length > SigningReadiness.MaxManifestBytes) throw new InvalidOperationException("El manifiesto del host pertenece a otra instalación.");
            using var current = LocalPaths.ParseStrict(File.ReadAllBytes(manifest));
            if (current.RootElement.ValueKind != JsonValueKind.Object || !current.RootElement.TryGetProperty("path", out var declared)
                || declared.ValueKind != JsonValueKind.String || !string.Equals(declared.GetString(), executable, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("El manifiesto del host pertenece a otra instalación.");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(manifest)!);
        manifest = LocalPaths.Within(localData, ManifestFolder + "/" + SigningReadiness.HostName + ".json");
        // The manifest is written to a uniquely named file beside the target and then moved over
        // it, so a half-written manifest is never in place. The finally deletes the temporary file
        // if the move did not happen.
        var temporary = LocalPaths.Within(localData, ManifestFolder + "/" + SigningReadiness.HostName + "-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(new
            {
                name = SigningReadiness.HostName,
                description = "Host local de coordinación de firma de CalnoDex Browser",
                path = executable,
                type = "stdio",
                allowed_origins = new[] { "chrome-extension://" + ExtensionLaunchContract.ExtensionId + "/" },
            }, LocalPaths.JsonOptions));
            File.Move(temporary, manifest, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        // The registry value is set only after the manifest file is in place, so it never names a
        // missing manifest.
        using var key = hive.CreateSubKey(RegistryKeyPath, true);
        key.SetValue("", manifest, RegistryValueKind.String);
    }
}
