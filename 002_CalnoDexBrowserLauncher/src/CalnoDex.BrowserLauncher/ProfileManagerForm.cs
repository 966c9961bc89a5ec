using System.Windows.Forms;
using CalnoDex.BrowserCore;

namespace CalnoDex.BrowserLauncher;

// SKELETON: to be implemented.
internal sealed class ProfileManagerForm : Form
{
    internal ProfileManagerForm(string profileDirectory, string? lastProfileId, Func<LocalProfile, bool, CancellationToken, Task<bool>> open, bool offerPrivate) => throw new NotImplementedException();
    internal static bool ConfirmPrivate(IWin32Window? owner) => throw new NotImplementedException();
    internal void SetCoordinatorBusy(bool busy) => throw new NotImplementedException();
}
