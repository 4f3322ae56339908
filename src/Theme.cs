using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>The launcher's dark colours, shared by the window and its settings fields.</summary>
static class Theme
{
    internal static readonly Color Back = Color.FromArgb(16, 13, 10);
    internal static readonly Color Field = Color.FromArgb(36, 31, 25);
    internal static readonly Color Text = Color.FromArgb(232, 216, 188);

    internal static void Apply(Form form)
    {
        // The window draws its own close and minimize buttons and sets its own Region, so Windows
        // draws no border or caption.
        form.FormBorderStyle = FormBorderStyle.None;
        form.BackColor = Back;
        form.ForeColor = Text;
    }

    internal static ComboBox Combo(int x, int y, int width)
    {
        return new ComboBox { Location = new Point(x, y), Width = width, DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat, BackColor = Field, ForeColor = Text };
    }
}

/// <summary>A check box whose box is a small ruby gem, lit when checked.</summary>
sealed class RubyCheckBox : CheckBox
{
    bool hover, pressed;

    internal RubyCheckBox()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); pressed = true; Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); pressed = false; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent == null ? BackColor : Parent.BackColor);
        // The gem is a square the height of the control, at its left edge; the text follows it.
        RubyChrome.Draw(e.Graphics, Height, Height, Checked ? 100 : 0, Enabled, hover, pressed, false);
        Rectangle text = new Rectangle(Height + 6, 0, Math.Max(0, Width - Height - 6), Height);
        TextRenderer.DrawText(e.Graphics, Text, Font, text, Enabled ? ForeColor : SystemColors.GrayText,
            TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
    }
}
