namespace LorraVan;

/// <summary>
/// Ajustes del patcher: valores por defecto embebidos más settings.json del usuario, con los nombres de C#.
/// </summary>
public sealed class PatcherSettings
{
    public string ManifestUrl { get; set; } = "";
    public string GameExe { get; set; } = "";
    public string? DiscordUrl { get; set; }
    public string Language { get; set; } = "";
    public bool MinimizeToTrayWhilePatching { get; set; }
}
