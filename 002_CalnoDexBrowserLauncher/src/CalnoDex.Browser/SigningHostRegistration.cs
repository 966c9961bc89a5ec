using System.Windows.Forms;

namespace CalnoDex.BrowserLauncher;

// SKELETON: to be implemented.
internal static class SigningHostRegistration
{
    internal static void RegisterWithConfirmation(IWin32Window owner) => throw new NotImplementedException();
}
