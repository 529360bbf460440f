/*
 * Owner-drawn button that picks one of up to four images by state, keyed "normal", "hover",
 * "pressed" and "disabled", and can draw a shadowed label on top. Mouse and enable events set a
 * private state field and invalidate; OnPaint only reads that state. Click is raised by OnMouseUp
 * alone, and only for a left press that began on the control and ends inside it.
 */
using System.Drawing.Drawing2D;

namespace LorraVan;

internal sealed class ImageButton : Control
{
    public string? LabelText { get; set; }
    public Font? LabelFont { get; set; }
    public Point LabelOffset { get; set; } = new(34, 6);
    public float LabelMaxWidth { get; set; }
    public Color LabelColorNormal { get; set; } = Color.FromArgb(233, 196, 106);
    public Color LabelColorHover { get; set; } = Color.FromArgb(255, 241, 184);
    public Color LabelColorDisabled { get; set; } = Color.FromArgb(122, 112, 106);

    private readonly Dictionary<string, Image> _images;
    private ImageButtonState _state = ImageButtonState.Normal;
    private bool _pressedInside;

    /// <summary>
    /// Replaces the images in place. The old ones are disposed, so the button owns what it holds,
    /// and the dictionary given to the constructor is the one that is cleared and refilled.
    /// </summary>
    public void SetImages(Dictionary<string, Image> images)
    {
        foreach (var img in _images.Values) img.Dispose();
        _images.Clear();
        foreach (var kvp in images) _images[kvp.Key] = kvp.Value;
        Invalidate();
    }

    public ImageButton(Dictionary<string, Image> images)
    {
        _images = images;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
        // OnMouseUp raises Click itself, so the base class must not raise a second one.
        SetStyle(ControlStyles.StandardClick, false);
        BackColor = Color.Transparent;
        // Size comes from the "normal" image; without one it falls back to 30×30.
        Size = images.TryGetValue("normal", out var img) ? img.Size : new Size(30, 30);
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        // A disabled button keeps its Disabled state instead of showing hover.
        if (!Enabled) return;
        _state = ImageButtonState.Hover;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _state = ImageButtonState.Normal;
        // Dropping the press flag here means a release that comes after a leave raises no Click.
        _pressedInside = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only a left press arms the click; other buttons still reach the base handler but change
        // nothing here.
        if (!Enabled || e.Button != MouseButtons.Left) return;
        _pressedInside = true;
        _state = ImageButtonState.Pressed;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!Enabled) return;
        // The flag is read and cleared before the checks, so each press yields at most one Click.
        var wasPressed = _pressedInside;
        _pressedInside = false;
        _state = ClientRectangle.Contains(e.Location)
            ? ImageButtonState.Hover
            : ImageButtonState.Normal;
        Invalidate();

        if (wasPressed && e.Button == MouseButtons.Left &&
            ClientRectangle.Contains(e.Location))
        {
            OnClick(EventArgs.Empty);
        }
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        // Re-enabling returns to Normal even with the cursor over the control; hover shows again
        // on the next enter.
        _state = Enabled ? ImageButtonState.Normal : ImageButtonState.Disabled;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var key = _state switch
        {
            ImageButtonState.Hover => "hover",
            ImageButtonState.Pressed => "pressed",
            ImageButtonState.Disabled => "disabled",
            _ => "normal",
        };
        // A missing state image falls back to "normal"; with neither, no image is drawn but the
        // label still is.
        if (!_images.TryGetValue(key, out var img))
            _images.TryGetValue("normal", out img);

        if (img != null)
            e.Graphics.DrawImage(img, 0, 0, Width, Height);

        if (!string.IsNullOrEmpty(LabelText) && LabelFont != null)
        {
            var labelColor = !Enabled ? LabelColorDisabled
                : (_state == ImageButtonState.Hover || _state == ImageButtonState.Pressed)
                    ? LabelColorHover
                    : LabelColorNormal;

            // The label box runs from LabelOffset to the right and bottom edges. A 200×40 button
            // with the default (34, 6) gives a 166×34 box, and the text is left-aligned and
            // centred vertically in it.
            var labelRect = new Rectangle(LabelOffset.X, LabelOffset.Y,
                Width - LabelOffset.X, Height - LabelOffset.Y);

            DesignAssets.DrawTextShadow(e.Graphics, LabelText, LabelFont, labelRect,
                labelColor, ContentAlignment.MiddleLeft,
                maxWidth: LabelMaxWidth);
        }
    }
}
