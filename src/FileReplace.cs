namespace LorraVan;

/// <summary>
/// Pone en su sitio un fichero ya descargado y verificado, aunque el destino esté bloqueado (juego, antivirus).
/// </summary>
internal static class FileReplace
{
    private const int CommitAttempts = 5;
    private const int CommitRetryDelayMs = 200;

    /// <summary>
    /// Replaces dest with the temp file (a move when dest does not exist yet), retrying IO and access errors.
    /// A dest that stays locked is renamed aside and the move is tried once more; if that fails too, the
    /// original is put back. Then dest must hash to expectedSha256.
    /// </summary>
    public static void CommitVerified(string tempPath, string destPath, string expectedSha256)
    {
        Exception? lastError = null;
        for (var attempt = 0; attempt < CommitAttempts; attempt++)
        {
            try
            {
                if (File.Exists(destPath))
                    File.Replace(tempPath, destPath, null);
                else
                    File.Move(tempPath, destPath);
                lastError = null;
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lastError = ex;
                if (attempt < CommitAttempts - 1)
                    Thread.Sleep(CommitRetryDelayMs);
            }
        }

        if (lastError != null)
        {
            string? aside = null;
            try
            {
                if (File.Exists(destPath))
                    aside = RenameAsideOrThrow(destPath);
                File.Move(tempPath, destPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (aside != null && !File.Exists(destPath))
                {
                    try
                    {
                        File.Move(aside, destPath);
                    }
                    catch (Exception restoreEx)
                    {
                        LauncherLog.Error("file_replace", restoreEx);
                    }
                }

                throw new IOException(BuildLockedMessage(destPath), ex);
            }
        }

        EnsureSha256(destPath, expectedSha256);
    }

    public static void EnsureSha256(string path, string expected)
    {
        var actual = PatchEngine.ComputeSha256(path);
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"El archivo {Path.GetFileName(path)} no coincide con el esperado tras copiarlo (SHA-256 {actual}).");
    }

    /// <summary>
    /// Renames the file to .{name}.{guid}.old in its own folder, which frees its name even while another
    /// process holds it open, and returns the new path. DeleteUnlockedOldFiles removes it later.
    /// </summary>
    public static string RenameAsideOrThrow(string path)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))
                  ?? throw new InvalidOperationException("Ruta de archivo no válida.");
        var aside = Path.Combine(dir, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".old");
        try
        {
            File.Move(path, aside);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new IOException(DescribeReplaceFailure(path, ex), ex);
        }

        return aside;
    }

    /// <summary>Deletes the .*.old files RenameAsideOrThrow left in dir; ones still locked stay for next time.</summary>
    public static void DeleteUnlockedOldFiles(string dir)
    {
        try
        {
            if (!Directory.Exists(dir))
                return;
            foreach (var path in Directory.GetFiles(dir, ".*.old"))
            {
                try
                {
                    File.Delete(path);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    public static string DescribeReplaceFailure(string path, Exception ex) =>
        $"No se pudo reemplazar {Path.GetFileName(path)}: {ex.Message}\n\n" +
        "Puede que otro programa lo tenga abierto (el juego o un antivirus). Ciérralo e inténtalo de nuevo.";

    public static string BuildLockedMessage(string path) =>
        $"No se pudo escribir {Path.GetFileName(path)}: el archivo está en uso.\n\n" +
        "Puede que otro programa lo tenga abierto (el juego o un antivirus). Ciérralo e inténtalo de nuevo.";
}
