namespace LorraVan;

/// <summary>Configuración por defecto del cliente cuando aún no existe (nunca pisa la del jugador).</summary>
internal static class ClientDefaultConfigs
{
    /// <summary>The client's KEY value lines: a 1024x768 window at 32 bits.</summary>
    private const string DefaultMetin2Cfg =
        "WIDTH 1024\r\nHEIGHT 768\r\nBPP 32\r\nFREQUENCY 60\r\nWINDOWED 1\r\n";

    public static void EnsureMissing()
    {
        try
        {
            AuraAppData.EnsureRoot();
            var path = Path.Combine(AuraAppData.Root, "metin2.cfg");
            if (!File.Exists(path))
                File.WriteAllText(path, DefaultMetin2Cfg);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("client_config", ex);
        }
    }
}
