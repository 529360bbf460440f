/*
 * Writes the client's locale.cfg as one ASCII line: "10000", a Windows code page and the language
 * code. The language goes through LangResources.NormalizeCode, so it depends on which strings are
 * loaded. The file is written through a ".tmp" sibling and swapped in. Any failure is only logged.
 */
using System.Text;

namespace LorraVan;

internal static class GameLocaleCfg
{
    /// <summary>
    /// Codes missing from this table fall back to 1252.
    /// </summary>
    private static readonly Dictionary<string, int> CodePages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["es"] = 1252, ["en"] = 1252, ["de"] = 1252, ["it"] = 1252, ["pt"] = 1252,
        ["pl"] = 1250, ["hu"] = 1250, ["cs"] = 1250, ["tr"] = 1254, ["ro"] = 1250
    };

    public static void TryWrite(string installDir, string langCode)
    {
        try
        {
            // For example, "tr" loaded gives 1254 and content "10000 1254 tr". A code with no
            // loaded strings becomes "en", which gives 1252.
            var lang = LangResources.NormalizeCode(langCode);
            if (!CodePages.TryGetValue(lang, out var cp))
                cp = 1252;

            // Formato oficial metin2: <crypto_flags> <code_page> <lang>
            var cfgPath = Path.Combine(installDir, "locale.cfg");
            var content = $"10000 {cp} {lang}";
            var dir = Path.GetDirectoryName(cfgPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            var tmp = cfgPath + ".tmp";
            File.WriteAllText(tmp, content, Encoding.ASCII);
            // File.Replace needs an existing target and File.Move needs an absent one, hence the
            // branch.
            if (File.Exists(cfgPath))
                File.Replace(tmp, cfgPath, null);
            else
                File.Move(tmp, cfgPath);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("locale.cfg", ex);
        }
    }
}
