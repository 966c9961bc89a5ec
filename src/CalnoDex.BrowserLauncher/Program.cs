using System.Windows.Forms;
using CalnoDex.BrowserCore;

namespace CalnoDex.BrowserLauncher;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        StartupArguments arguments;
        try { arguments = StartupArguments.Parse(args); }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException)
        {
            ShowError(exception.Message, "Inicio no válido");
            // Exit code 2 marks arguments refused by Parse; only ArgumentException and
            // InvalidDataException are caught here, so any other startup failure escapes Main.
            return 2;
        }
        using var context = new BrowserApplicationContext(arguments);
        Application.Run(context);
        return context.ExitCode;
    }

    internal static void ShowError(string message, string title) =>
        MessageBox.Show(message, "CalnoDex · " + title, MessageBoxButtons.OK, MessageBoxIcon.Error);

    internal static string SafeFailure(Exception exception)
    {
        // Only a ProfileSafetyException message reaches the user word for word; every other
        // failure gets the fixed text, plus the diagnostic code when one exists.
        var message = exception is ProfileSafetyException
            ? exception.Message
            : "No se pudo completar la operación. Comprueba que la distribución esté completa y verificada, y vuelve a intentarlo. No se ha usado ningún navegador alternativo.";
        return BrowserFailureDiagnostics.Code(exception) is { Length: > 0 } code ? message + "\n\nCódigo de diagnóstico: " + code : message;
    }
}
