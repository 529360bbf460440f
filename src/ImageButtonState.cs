namespace LorraVan;

internal enum ImageButtonState
{
    Normal,
    Hover,
    Pressed,
    Disabled,
}
