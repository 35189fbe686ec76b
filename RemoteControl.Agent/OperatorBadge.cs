using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RemoteControl.Agent;

/// <summary>Round header badge: the number of operators watching, grey while nobody is.</summary>
internal sealed class OperatorBadge : Control
{
    private int _viewers;

    public OperatorBadge()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public int Viewers
    {
        get => _viewers;
        set { _viewers = Math.Max(0, value); Invalidate(); }
    }

    public string Description => _viewers switch
    {
        0 => "Derzeit sieht kein Betreuer Ihren Bildschirm.",
        1 => "Ein Betreuer sieht Ihren Bildschirm.",
        _ => $"{_viewers} Betreuer sehen Ihren Bildschirm."
    };

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var fill = new SolidBrush(_viewers > 0 ? Color.FromArgb(46, 160, 67) : Color.FromArgb(190, 198, 208));
        e.Graphics.FillEllipse(fill, 0, 0, Width - 1, Height - 1);
        TextRenderer.DrawText(e.Graphics, _viewers.ToString(), Font, ClientRectangle, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
