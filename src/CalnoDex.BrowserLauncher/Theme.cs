/*
 * Builds the launcher's WinForms look: shared colors, factory methods for labels, buttons, white
 * cards and single-column auto-sizing stacks, and a thin animated activity bar. Card is built from
 * Stack and Label, so changes to those two methods change every card. Labels wrap by following
 * their parent's width. ActivityIndicator repaints from a timer only while Running is true.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CalnoDex.BrowserLauncher;

internal static class Theme
{
    internal static readonly Color Ink = Color.FromArgb(28, 27, 46), Lavender = Color.FromArgb(242, 240, 250), Error = Color.FromArgb(176, 32, 40);
    internal static readonly Color Accent = Color.FromArgb(84, 62, 184), Muted = Color.FromArgb(92, 90, 112);

    internal static Label Label(string text, float size = 10F, bool bold = false)
    {
        var label = new Label { Text = text, AutoSize = true, ForeColor = Ink, Margin = new Padding(0, 3, 0, 3), Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular) };
        // Fit caps the label's width at the parent's client width minus the parent's horizontal
        // padding and the label's horizontal margin. A height of 0 means no limit, so AutoSize
        // wraps the text instead of widening the label. Example: client width 400 with padding
        // 20+20 and no margin gives 360. Fit skips non-positive widths and writes only when the
        // value changes, which avoids extra layout passes.
        void Fit(object? sender, EventArgs args)
        {
            if (label.Parent is not { } parent) return;
            var width = parent.ClientSize.Width - parent.Padding.Horizontal - label.Margin.Horizontal;
            if (width > 0 && label.MaximumSize.Width != width) label.MaximumSize = new Size(width, 0);
        }
        // The resize handler is attached when a parent is assigned, and Fit runs at once so the
        // first layout already wraps.
        label.ParentChanged += (sender, args) =>
        {
            if (label.Parent is null) return;
            label.Parent.SizeChanged += Fit;
            Fit(sender, args);
        };
        return label;
    }

    internal static Button Button(string text, bool primary = false)
    {
        var button = new Button
        {
            Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Padding = new Padding(12, 5, 12, 5), Margin = new Padding(0, 6, 10, 6),
            BackColor = primary ? Accent : Color.White, ForeColor = primary ? Color.White : Ink, Font = new Font("Segoe UI", 10F, primary ? FontStyle.Bold : FontStyle.Regular),
            UseVisualStyleBackColor = false,
        };
        button.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(196, 190, 226);
        button.FlatAppearance.BorderSize = 1;
        return button;
    }

    internal static TableLayoutPanel Card(string title, string description)
    {
        var card = Stack();
        card.BackColor = Color.White;
        card.Padding = new Padding(20, 16, 20, 16);
        card.Margin = new Padding(0, 0, 0, 14);
        card.Controls.Add(Label(title, 12F, true));
        // An empty description adds no detail label, so the card then holds only its title.
        if (description.Length > 0)
        {
            var detail = Label(description, 9.5F);
            detail.ForeColor = Muted;
            detail.Margin = new Padding(0, 2, 0, 8);
            card.Controls.Add(detail);
        }
        return card;
    }

    internal static TableLayoutPanel Stack()
    {
        // One 100% column with GrowAndShrink makes the panel exactly as tall as its rows, while
        // Dock Top stretches it to the parent's width.
        var stack = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, Margin = new Padding(0) };
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return stack;
    }
}

/// <summary>
/// An indeterminate progress bar: a block one third of the control's width slides to the right and
/// wraps around, moved by a 40 ms timer.
/// </summary>
internal sealed class ActivityIndicator : Control
{
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 40 };
    private int _offset;

    internal ActivityIndicator()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(222, 216, 245);
        Height = 5;
        // Each tick moves the block 6 pixels and wraps at Width plus a third of Width, so the
        // block fully leaves the right edge before it restarts. Math.Max keeps the modulus at
        // least 1 when Width is 0. Example: with Width 300, offsets wrap at 400.
        _timer.Tick += (_, _) => { _offset = (_offset + 6) % Math.Max(1, Width + Width / 3); Invalidate(); };
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool Running
    {
        get => _timer.Enabled;
        // Starting or stopping resets the offset and repaints, so a stopped bar shows only its
        // background color.
        set { _timer.Enabled = value; _offset = 0; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!Running) return;
        using var brush = new SolidBrush(Theme.Accent);
        // The block is drawn starting one block width left of the offset, so at offset 0 it sits
        // just off the left edge and then slides in.
        e.Graphics.FillRectangle(brush, _offset - Width / 3, 0, Width / 3, Height);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is a component, not a child control, so the control disposes it here.
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
