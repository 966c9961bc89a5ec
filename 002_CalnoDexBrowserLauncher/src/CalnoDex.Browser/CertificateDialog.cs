using System.Windows.Forms;

namespace CalnoDex.BrowserLauncher;

// SKELETON: to be implemented.
internal sealed class CertificateDialog : Form
{
}
