/*
 * Draws a progress bar from two images. The empty image fills the control, then the full image,
 * scaled to the same size, is clipped to a left-hand strip whose width follows Percent. Percent is
 * clamped to 0–100 and repaints on each set.
 */
namespace LorraVan;

/// <summary>Barra tipo microondas: fondo vacío + primer plano recortado por porcentaje.</summary>
internal sealed class ClipProgressBar : Control
{
    private Image? _empty;
    private Image? _full;
    private int _percent;

    public ClipProgressBar(Image? empty, Image? full)
    {
        _empty = empty;
        _full = full;
        SetStyle(
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.UserPaint |
            ControlStyles.OptimizedDoubleBuffer,
            true);
        if (_empty != null)
            Size = _empty.Size;
    }

    public int Percent
    {
        get => _percent;
        set
        {
            _percent = Math.Clamp(value, 0, 100);
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (_empty != null)
            g.DrawImage(_empty, 0, 0, Width, Height);
        if (_full == null || _percent <= 0)
            return;

        // A width of 200 at 37% gives 74, so only the left 74 pixels of the full image show; a
        // 50-pixel control at 1% rounds to 0 and draws nothing.
        var fillW = (int)(Width * _percent / 100.0);
        if (fillW <= 0)
            return;
        g.SetClip(new Rectangle(0, 0, fillW, Height));
        g.DrawImage(_full, 0, 0, Width, Height);
        g.ResetClip();
    }
}
