/*
 * Appends entries to launcher.log under AuraAppData.Root and keeps the file starting with a UTF-8
 * BOM. Each entry has a local timestamp with the context, the body, and a blank line. Any
 * exception while writing is swallowed. A file that exists without a BOM is rewritten with one
 * before the entry is added.
 */
using System.Text;

namespace LorraVan;

/// <summary>
/// Log UTF-8 con BOM para launcher.log.
/// </summary>
internal static class LauncherLog
{
    private static readonly Encoding Utf8Bom = new UTF8Encoding(true);

    /// <summary>
    /// Recomputed on every write. The folder is not created here, so if it is missing the write
    /// fails silently.
    /// </summary>
    private static string LogPath => Path.Combine(AuraAppData.Root, "launcher.log");

    public static void Error(string context, Exception ex) => Write(context, ex.ToString());

    public static void Error(string context, string message) => Write(context, message);

    public static void Info(string context, string message) => Write(context, message);

    private static void Write(string context, string body)
    {
        try
        {
            // For example "[2000-01-01 10:00:00] locale.cfg", then the exception text, then a
            // blank line.
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context}{Environment.NewLine}{body}{Environment.NewLine}{Environment.NewLine}";
            AppendUtf8Bom(LogPath, line);
        }
        catch
        {
            /* nunca romper el launcher por logging */
        }
    }

    private static void AppendUtf8Bom(string path, string line)
    {
        var preamble = Utf8Bom.GetPreamble();
        if (!File.Exists(path))
        {
            File.WriteAllText(path, line, Utf8Bom);
            return;
        }

        bool hasBom = false;
        // Opened with ReadWrite sharing so another open handle to the log does not block the
        // check.
        using (var probe = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            if (probe.Length >= preamble.Length)
            {
                var head = new byte[preamble.Length];
                if (probe.Read(head, 0, head.Length) == preamble.Length)
                    hasBom = head.AsSpan().SequenceEqual(preamble);
            }
        }

        if (hasBom)
        {
            // The file already starts with a BOM, so the entry simply goes at the end.
            File.AppendAllText(path, line, Utf8Bom);
            return;
        }

        // Rewrites the whole file as BOM, then the old bytes, then the entry. A 500-byte file
        // becomes 3 + 500 + the entry's byte count. GetBytes adds no preamble.
        var existing = File.ReadAllBytes(path);
        var payload = Utf8Bom.GetBytes(line);
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        fs.Write(preamble);
        fs.Write(existing);
        fs.Write(payload);
    }
}
