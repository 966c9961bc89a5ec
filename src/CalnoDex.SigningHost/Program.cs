/*
 * Runs the host process: it checks the platform, the arguments and the user's rights, then serves
 * framed requests from standard input against one SigningLease. Each request is dispatched by
 * method to the lease, and the result is written back with the request's id. The exit code is 2
 * when startup checks reject the run, 0 when input ends cleanly, and 1 on any exception, including
 * a malformed frame. When the process exits, the lease is disposed, which releases the lock but
 * leaves any operation record on disk.
 */
using System.Security.Principal;

namespace CalnoDex.SigningHost;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // The first argument must name the extension whose id is computed from the key in the
            // bundled manifest.
            if (!OperatingSystem.IsWindows() || !TrustedExtension.ValidArguments(args, TrustedExtension.ReadBundledId()))
                return 2;
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            // Refuses to serve when the process runs with administrator rights.
            if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return 2;
            string? local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(local)) return 2;
            using var lease = new SigningLease(Path.Combine(local, "CalnoDexBrowser", "signing"));
            using Stream input = Console.OpenStandardInput();
            using Stream output = Console.OpenStandardOutput();
            while (true)
            {
                byte[]? payload = NativeProtocol.ReadFrame(input);
                if (payload is null) return 0;
                // A request that fails to parse throws, ends the loop and exits with code 1,
                // without sending a reply.
                NativeRequest request = NativeProtocol.Parse(payload);
                LeaseResult result = request.Method switch
                {
                    "status" => lease.Status(),
                    "acquire" => lease.Acquire(request.OperationId!.Value),
                    "release" => lease.Release(request.OperationId!.Value),
                    "uncertain" => lease.MarkUncertain(request.OperationId!.Value),
                    "recover" => lease.Recover(request.OperationId!.Value, ConfirmClosed),
                    _ => throw new InvalidDataException()
                };
                NativeProtocol.WriteResponse(output, request.RequestId, result);
            }
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Shows a Yes/No warning dialog whose default button is No. It returns true only when the user
    /// explicitly chooses Yes, confirming that the native signing operation is closed.
    /// </summary>
    private static bool ConfirmClosed() => MessageBox.Show(
        "Existe una operación de firma pendiente.\n\nAntes de continuar debes cerrar AutoFirma o cancelar su operación desde la aplicación nativa. Cancelar o agotar la espera de la web NO cancela AutoFirma.\n\n¿Confirmas que has cerrado AutoFirma o cancelado realmente la operación nativa?",
        "CalnoDex · Recuperar firma pendiente",
        MessageBoxButtons.YesNo,
        MessageBoxIcon.Warning,
        MessageBoxDefaultButton.Button2) == DialogResult.Yes;
}
