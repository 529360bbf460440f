namespace LorraVan;

/// <summary>
/// Carpeta del launcher, que también es la del cliente: launcher.log, settings.json y los ficheros del juego.
/// </summary>
internal static class AuraAppData
{
    /// <summary>The launcher's own folder; the tests point it at a folder of their own.</summary>
    public static string Root { get; internal set; } = AppContext.BaseDirectory;

    public static string SettingsPath => Path.Combine(Root, "settings.json");

    public static void EnsureRoot() => Directory.CreateDirectory(Root);
}
