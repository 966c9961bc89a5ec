using System.Windows.Forms;

namespace CalnoDex.BrowserLauncher;

// SKELETON: to be implemented.
internal static class Program
{
    [STAThread]
    private static int Main(string[] args) => throw new NotImplementedException();
    internal static void ShowError(string message, string title) => throw new NotImplementedException();
    internal static string SafeFailure(Exception exception) => throw new NotImplementedException();
}
