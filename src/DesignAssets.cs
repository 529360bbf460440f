namespace LorraVan;

/// <summary>Arte y textos de design/ junto al exe.</summary>
internal static class DesignAssets
{
    private static readonly string[] ButtonStates = ["normal", "hover", "pressed", "disabled"];

    public static string Root => Path.Combine(AppContext.BaseDirectory, "design");

    /// <summary>design/{name}.png as an in-memory copy, so the file stays free; null when it is missing.</summary>
    public static Image? Load(string name)
    {
        var path = Path.Combine(Root, name + ".png");
        if (!File.Exists(path))
            return null;
        using var file = Image.FromFile(path);
        return new Bitmap(file);
    }

    /// <summary>{name}_normal.png and whichever of _hover, _pressed and _disabled exist, keyed by state.</summary>
    public static Dictionary<string, Image> LoadButton(string name)
    {
        var images = new Dictionary<string, Image>();
        foreach (var state in ButtonStates)
        {
            var img = Load(name + "_" + state);
            if (img != null)
                images[state] = img;
        }

        return images;
    }

    /// <summary>
    /// Draws text over a dark one-pixel shadow. A maxWidth above 0 narrows the box to it and ends the text
    /// with an ellipsis where it does not fit.
    /// </summary>
    public static void DrawTextShadow(Graphics g, string text, Font font, Rectangle rect, Color color,
        ContentAlignment align, float maxWidth = 0)
    {
        var box = new RectangleF(rect.X, rect.Y, maxWidth > 0 ? Math.Min(rect.Width, maxWidth) : rect.Width, rect.Height);
        using var format = new StringFormat(StringFormatFlags.NoWrap)
        {
            Trimming = maxWidth > 0 ? StringTrimming.EllipsisCharacter : StringTrimming.None,
            Alignment = align switch
            {
                ContentAlignment.TopCenter or ContentAlignment.MiddleCenter or ContentAlignment.BottomCenter => StringAlignment.Center,
                ContentAlignment.TopRight or ContentAlignment.MiddleRight or ContentAlignment.BottomRight => StringAlignment.Far,
                _ => StringAlignment.Near,
            },
            LineAlignment = align switch
            {
                ContentAlignment.TopLeft or ContentAlignment.TopCenter or ContentAlignment.TopRight => StringAlignment.Near,
                ContentAlignment.BottomLeft or ContentAlignment.BottomCenter or ContentAlignment.BottomRight => StringAlignment.Far,
                _ => StringAlignment.Center,
            },
        };
        using var shadow = new SolidBrush(Color.FromArgb(200, 0, 0, 0));
        using var brush = new SolidBrush(color);
        var shadowBox = box;
        shadowBox.Offset(1, 1);
        g.DrawString(text, font, shadow, shadowBox, format);
        g.DrawString(text, font, brush, box, format);
    }
}
