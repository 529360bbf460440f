/*
 * Holds the launcher's UI strings per language, read from lang/strings.json under a design folder.
 * Load fills a shared static table keyed case-insensitively by language code, and _current selects
 * the active entry. Get, SetLanguage and NormalizeCode only see languages after Load has run;
 * before that they fall back to English or empty strings. MapPatchStatus turns Spanish
 * patch-status texts into localized ones.
 */
using System.Text.Json;

namespace LorraVan;

/// <summary>
/// Every field defaults to empty except NewsNone. That default only shows when Get falls back to a
/// new instance, because Parse sets NewsNone to "" when the key is absent.
/// </summary>
internal sealed class LangStrings
{
    public string LangName { get; set; } = "";
    public string Play { get; set; } = "";
    public string News { get; set; } = "";
    public string ViewAll { get; set; } = "";
    public string Discord { get; set; } = "";
    public string Web { get; set; } = "";
    public string CurrentFile { get; set; } = "";
    public string TotalProgress { get; set; } = "";
    public string FilesFmt { get; set; } = "";
    public string SpeedFmt { get; set; } = "";
    public string SizeFmt { get; set; } = "";
    public string VersionFmt { get; set; } = "";
    public string ServerOnline { get; set; } = "";
    public string ServerOffline { get; set; } = "";
    public string StatusConnecting { get; set; } = "";
    public string StatusChecking { get; set; } = "";
    public string StatusDownloading { get; set; } = "";
    public string StatusReady { get; set; } = "";
    public string StatusPlayableContinue { get; set; } = "";
    public string StatusError { get; set; } = "";
    public string StatusSelfUpdate { get; set; } = "";
    public string TipSettings { get; set; } = "";
    public string TipMinimize { get; set; } = "";
    public string TipClose { get; set; } = "";
    public string TipLanguage { get; set; } = "";
    public string DateFmt { get; set; } = "";
    public string NewsNone { get; set; } = "Sin noticias";
}

internal static class LangResources
{
    /// <summary>
    /// Whitelist for strings.json entries and for the system-language check.
    /// </summary>
    public static readonly string[] LanguageCodes = ["es", "en", "de", "ro", "tr", "pt", "pl", "hu", "cs", "it"];
    private static readonly Dictionary<string, LangStrings> _all = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts as "es". Load changes it only when "es" is absent.
    /// </summary>
    private static string _current = "es";

    public static string CurrentCode => _current;
    public static LangStrings Current => Get(_current);

    public static void Load(string designRoot)
    {
        _all.Clear();
        var path = Path.Combine(designRoot, "lang", "strings.json");
        // When the file is missing, the table stays empty and _current keeps its old value.
        if (!File.Exists(path)) return;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        foreach (var lang in doc.RootElement.EnumerateObject())
        {
            // Unlisted names are skipped. Listed ones keep the JSON casing as the key, and lookups
            // still ignore case.
            if (!LanguageCodes.Contains(lang.Name, StringComparer.OrdinalIgnoreCase)) continue;
            // Parse uses GetProperty for most keys, so a missing required key throws and stops
            // Load, keeping only the languages parsed so far.
            _all[lang.Name] = Parse(lang.Value);
        }
        // Picks the first key the dictionary yields, regardless of the previous _current.
        if (!_all.ContainsKey("es") && _all.Count > 0)
            _current = _all.Keys.First();
    }

    /// <summary>
    /// Codes that are not loaded are ignored without error.
    /// </summary>
    public static void SetLanguage(string code)
    {
        if (_all.ContainsKey(code))
            _current = code;
    }

    /// <summary>
    /// Fallback order: the requested code, then "en", then a new empty LangStrings.
    /// </summary>
    public static LangStrings Get(string code) =>
        _all.TryGetValue(code, out var s) ? s : _all.GetValueOrDefault("en") ?? new LangStrings();

    /// <summary>Código soportado explícito; si no, inglés.</summary>
    public static string NormalizeCode(string code) =>
        !string.IsNullOrWhiteSpace(code) && _all.ContainsKey(code)
            ? code
            : "en";

    /// <summary>settings.json: si no hay idioma guardado, detecta por sistema o inglés.</summary>
    public static string ResolveStoredOrDetect(string stored)
    {
        // A stored code that is not loaded becomes "en".
        if (!string.IsNullOrWhiteSpace(stored))
            return NormalizeCode(stored);
        // The system language is returned when it is on the whitelist even if strings.json lacks
        // it; Get then falls back to "en".
        var sysTwo = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        if (LanguageCodes.Contains(sysTwo, StringComparer.OrdinalIgnoreCase))
            return sysTwo;
        return "en";
    }

    /// <summary>
    /// Only status_playable_continue and news_none are optional; every other key is required.
    /// </summary>
    private static LangStrings Parse(JsonElement el) => new()
    {
        LangName = el.GetProperty("lang_name").GetString() ?? "",
        Play = el.GetProperty("play").GetString() ?? "",
        News = el.GetProperty("news").GetString() ?? "",
        ViewAll = el.GetProperty("view_all").GetString() ?? "",
        Discord = el.GetProperty("discord").GetString() ?? "",
        Web = el.GetProperty("web").GetString() ?? "",
        CurrentFile = el.GetProperty("current_file").GetString() ?? "",
        TotalProgress = el.GetProperty("total_progress").GetString() ?? "",
        FilesFmt = el.GetProperty("files_fmt").GetString() ?? "",
        SpeedFmt = el.GetProperty("speed_fmt").GetString() ?? "",
        SizeFmt = el.GetProperty("size_fmt").GetString() ?? "",
        VersionFmt = el.GetProperty("version_fmt").GetString() ?? "",
        ServerOnline = el.GetProperty("server_online").GetString() ?? "",
        ServerOffline = el.GetProperty("server_offline").GetString() ?? "",
        StatusConnecting = el.GetProperty("status_connecting").GetString() ?? "",
        StatusChecking = el.GetProperty("status_checking").GetString() ?? "",
        StatusDownloading = el.GetProperty("status_downloading").GetString() ?? "",
        StatusReady = el.GetProperty("status_ready").GetString() ?? "",
        StatusPlayableContinue = el.TryGetProperty("status_playable_continue", out var pc)
            ? pc.GetString() ?? ""
            : "",
        StatusError = el.GetProperty("status_error").GetString() ?? "",
        StatusSelfUpdate = el.GetProperty("status_self_update").GetString() ?? "",
        TipSettings = el.GetProperty("tip_settings").GetString() ?? "",
        TipMinimize = el.GetProperty("tip_minimize").GetString() ?? "",
        TipClose = el.GetProperty("tip_close").GetString() ?? "",
        TipLanguage = el.GetProperty("tip_language").GetString() ?? "",
        DateFmt = el.GetProperty("date_fmt").GetString() ?? "",
        NewsNone = el.TryGetProperty("news_none", out var nn) ? nn.GetString() ?? "" : ""
    };

    /// <summary>
    /// Replaces "{key}" placeholders one entry at a time, for example "{done}/{total}" with done=3
    /// and total=10 gives "3/10". A value containing another placeholder may be replaced by a later
    /// pass.
    /// </summary>
    public static string Format(string template, IReadOnlyDictionary<string, string> values)
    {
        var s = template;
        foreach (var kv in values)
            s = s.Replace("{" + kv.Key + "}", kv.Value);
        return s;
    }

    /// <summary>
    /// Order matters: specific phrases are tested before the generic "Descargando" prefix and the
    /// "Error" substring. A text matching nothing is returned unchanged.
    /// </summary>
    public static string MapPatchStatus(string status)
    {
        var l = Current;
        // Only this phrase must match exactly and with the same case; the others are
        // case-insensitive substrings.
        if (string.Equals(status, "Comprobando archivos", StringComparison.Ordinal) ||
            status.Contains("Comprobando actualizacion", StringComparison.OrdinalIgnoreCase) ||
            status.Contains("Comprobando actualización", StringComparison.OrdinalIgnoreCase))
            return l.StatusChecking;

        // Only branch that keeps the raw text when the translation is blank. Other branches may
        // return "".
        if (status.Contains("Descargando nuevo patcher", StringComparison.OrdinalIgnoreCase))
            return string.IsNullOrWhiteSpace(l.StatusDownloading) ? status : l.StatusDownloading;

        if (status.Contains("Actualizando launcher", StringComparison.OrdinalIgnoreCase) ||
            status.Contains("Patcher actualizado", StringComparison.OrdinalIgnoreCase))
            return l.StatusSelfUpdate;

        if (status.Contains("Cliente actualizado", StringComparison.OrdinalIgnoreCase))
            return l.StatusReady;

        // Maps to an optional string, which is "" when status_playable_continue was missing.
        if (status.Contains("Tier1 listo", StringComparison.OrdinalIgnoreCase))
            return l.StatusPlayableContinue;

        if (status.StartsWith("Descargando", StringComparison.OrdinalIgnoreCase))
            return l.StatusDownloading;

        // Checked last, so "Descargando ... error" maps to downloading.
        if (status.Contains("Error", StringComparison.OrdinalIgnoreCase))
            return l.StatusError;

        return status;
    }
}
