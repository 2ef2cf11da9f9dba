/// <summary>
/// Tab control that paints its own headers as filled, bordered boxes with bold centred text, the
/// selected one in a blue accent with white text. Owner-draw mode sends each header through
/// OnDrawItem, and the selection, focus and DPI overrides invalidate the control so headers repaint
/// when those states change.
/// </summary>
internal sealed class StyledTabControl : System.Windows.Forms.TabControl
{
    public StyledTabControl()
    {
        Name = "MainMenu";
        Dock = System.Windows.Forms.DockStyle.Fill;
        DrawMode = System.Windows.Forms.TabDrawMode.OwnerDrawFixed;
        Multiline = true;
        SizeMode = System.Windows.Forms.TabSizeMode.Normal;
        Padding = new System.Drawing.Point(20, 9);
        // With Normal sizing, tab widths follow text and Padding; only the 40-pixel height is
        // fixed here, and OnDpiChangedAfterParent rescales it.
        ItemSize = new System.Drawing.Size(0, 40);
        HotTrack = true;
    }

    protected override void OnDrawItem(System.Windows.Forms.DrawItemEventArgs a)
    {
        if (a.Index < 0 || a.Index >= TabPages.Count) return;

        bool selected = a.Index == SelectedIndex;
        System.Drawing.Rectangle r = GetTabRect(a.Index);
        // The 2-pixel inset leaves a gap between neighbouring boxes; text and focus cue are placed
        // inside this rectangle.
        r.Inflate(-2, -2);
        System.Drawing.Color accent = System.Drawing.Color.FromArgb(32, 86, 169);

        using System.Drawing.SolidBrush fill = new(selected ? accent : System.Drawing.Color.FromArgb(222, 233, 248));
        using System.Drawing.Pen border = new(selected ? accent : System.Drawing.Color.FromArgb(150, 174, 207));
        
        a.Graphics.FillRectangle(fill, r);
        a.Graphics.DrawRectangle(border, r);
        
        using System.Drawing.Font font = new(Font.FontFamily, Font.Size + 0.5f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
        // NoPrefix keeps an ampersand in a tab title from becoming a mnemonic underline.
        System.Windows.Forms.TextRenderer.DrawText(a.Graphics, TabPages[a.Index].Text, font, r, selected ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(24, 52, 91), System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.EndEllipsis);

        // Focus cue appears only on the selected tab while focused and cues are enabled.
        if (selected && Focused && ShowFocusCues)
        {
            System.Drawing.Rectangle focus = r;
            focus.Inflate(-4, -4);
            System.Windows.Forms.ControlPaint.DrawFocusRectangle(a.Graphics, focus, System.Drawing.Color.White, accent);
        }
    }

    protected override void OnSelectedIndexChanged(System.EventArgs a)
    {
        base.OnSelectedIndexChanged(a);
        Invalidate();
    }

    protected override void OnGotFocus(System.EventArgs a)
    {
        base.OnGotFocus(a);
        Invalidate();
    }

    protected override void OnLostFocus(System.EventArgs a)
    {
        base.OnLostFocus(a);
        Invalidate();
    }

    protected override void OnDpiChangedAfterParent(System.EventArgs a)
    {
        base.OnDpiChangedAfterParent(a);
        // Rescales the 96-DPI height, e.g. 144 DPI gives 40*144/96 = 60 pixels.
        ItemSize = new System.Drawing.Size(0, (int)System.Math.Round(40 * DeviceDpi / 96d));
        Invalidate();
    }
}
