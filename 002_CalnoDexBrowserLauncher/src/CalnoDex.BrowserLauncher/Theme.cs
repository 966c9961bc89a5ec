using System.Drawing;
using System.Windows.Forms;

namespace CalnoDex.BrowserLauncher;

// SKELETON: to be implemented.
internal static class Theme
{
    internal static readonly Color Ink = Color.Black, Lavender = Color.Lavender, Error = Color.DarkRed;
    internal static Label Label(string text, float size = 10F, bool bold = false) => throw new NotImplementedException();
    internal static Button Button(string text, bool primary = false) => throw new NotImplementedException();
    internal static TableLayoutPanel Card(string title, string description) => throw new NotImplementedException();
    internal static TableLayoutPanel Stack() => throw new NotImplementedException();
}

internal sealed class ActivityIndicator : Control { [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)] internal bool Running { get; set; } }
