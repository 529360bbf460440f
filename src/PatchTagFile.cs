using System.IO;

namespace LorraVan;

/// <summary>
/// Etiqueta de versión del cliente junto a <c>WelleNixClient.exe</c>.
/// Tiene prioridad sobre <c>client\version.ini</c> al decidir la ruta pequeña/completa.
/// </summary>
internal static class PatchTagFile
{
    public const string FileName = ".wellenix_patch_tag";
    private const string AppDataFolderName = "WelleNix";

    /// <summary>Hasta 16 hex de prefijo de manifest <c>_meta.patch_tag</c>; null si falta o está vacío.</summary>
    public static string? Read(string installDir)
    {
        if (string.IsNullOrWhiteSpace(installDir))
            return null;
        var path = Path.Combine(installDir, FileName);
        try
        {
            if (!File.Exists(path))
                return null;
            // Only the first line counts and either CR or LF ends it, so "abc\r\nxyz" reads as
            // "abc".
            var text = File.ReadAllText(path).Split('\n', '\r')[0].Trim();
            if (text.Length == 0)
                return null;
            // Cut to 16 characters to match Write, so a 40-character tag reads back as its first
            // 16.
            return text.Length > 16 ? text[..16] : text;
        }
        catch
        {
            return null;
        }
    }

    public static void Write(string installDir, string versionTag)
    {
        if (string.IsNullOrWhiteSpace(versionTag))
            return;
        var hex = versionTag.Trim();
        if (hex.Length > 16)
            hex = hex[..16];
        // The trailing newline is harmless because Read keeps only the first line.
        var body = hex + Environment.NewLine;

        if (!string.IsNullOrWhiteSpace(installDir))
        {
            var path = Path.Combine(installDir, FileName);
            // A failure in the install directory is logged. The AppData copy below is silent and
            // best-effort.
            if (!TryWrite(path, body, out var lastError))
                LauncherLog.Error("patch_tag", $"No se pudo escribir {path}: {lastError}");
        }

        try
        {
            // A second copy goes under LocalApplicationData\WelleNix whether or not the install
            // directory write succeeded.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _ = TryWrite(
                Path.Combine(appData, AppDataFolderName, FileName),
                body,
                out _);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Escritura con reintentos y limpieza de atributos (Hidden/ReadOnly). Devuelve si se pudo
    /// escribir o no y expone la última excepción para registrarla.
    /// </summary>
    private static bool TryWrite(string path, string body, out Exception? lastError)
    {
        lastError = null;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                if (File.Exists(path))
                {
                    try
                    {
                        var existingAttrs = File.GetAttributes(path);
                        // These attributes are cleared first because File.WriteAllText fails with
                        // access denied on a hidden or read-only file.
                        var toClear = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System;
                        if ((existingAttrs & toClear) != 0)
                            File.SetAttributes(path, existingAttrs & ~toClear);
                    }
                    catch
                    {
                    }
                }

                File.WriteAllText(path, body);

                try
                {
                    var newAttrs = File.GetAttributes(path);
                    // Hidden is cleared again after writing, so the tag ends up visible.
                    if ((newAttrs & FileAttributes.Hidden) != 0)
                        File.SetAttributes(path, newAttrs & ~FileAttributes.Hidden);
                }
                catch
                {
                }

                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lastError = ex;
                // Three attempts 50 ms apart. Only IO and access errors are retried, and anything
                // else propagates.
                if (attempt < 2)
                    Thread.Sleep(50);
            }
        }

        return false;
    }
}
