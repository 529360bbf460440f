/*
 * Startup checks that Main runs before the main window: a named global mutex for a single
 * instance, a scan of running processes for the game client under AuraAppData.Root, and removal of
 * leftovers from earlier self-updates next to the launcher. Cleanup deletes each leftover name
 * with short retries. It keeps an {exe}.new file when a running launcher process was loaded from
 * it, or when its size and SHA-256 match the patcher entry of manifest.json in the same folder.
 * Most file and process errors inside these methods are caught and treated as a negative answer.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace LorraVan;

/// <summary>Comprobaciones previas a arrancar el patcher (instancia única, juego en ejecución).</summary>
internal static class PatcherStartupGuard
{
    /// <summary>
    /// The Global\ prefix makes the name system-wide, so a copy started in another user session is
    /// refused too.
    /// </summary>
    private const string MutexName = @"Global\LorraVan";

    public static Mutex? TryAcquireSingleInstance()
    {
        var createdNew = false;
        Mutex? mutex = null;
        try
        {
            // createdNew is false when another process already made the mutex; that handle is
            // closed and null tells Main another launcher is open. A failure to create the mutex
            // also returns null.
            mutex = new Mutex(initiallyOwned: true, MutexName, out createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                return null;
            }

            // The caller keeps the owned mutex; Main holds it in a using block across
            // Application.Run.
            return mutex;
        }
        catch
        {
            mutex?.Dispose();
            return null;
        }
    }

    public static void WarnIfGameRunning()
    {
        // This is only a warning: startup goes on once the box is closed.
        if (!IsAuraGameProcessRunning())
            return;

        MessageBox.Show(
            "El cliente de juego de WelleNix parece estar abierto.\n\n" +
            "Cierra el juego antes de actualizar o reparar archivos para evitar errores.",
            "WelleNix",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Quita basura de actualizaciones anteriores. NO borra <c>{exe}.new</c> si es el staging listo
    /// para la última versión o lo está usando un proceso en ejecución (p. ej. la lanzadera anterior
    /// que sigue abierta) — borrarlo impide copiar y reabrir la versión nueva.
    /// </summary>
    public static void CleanupInstallDirArtifacts(string installDir, string exeFileName)
    {
        if (string.IsNullOrWhiteSpace(installDir) || string.IsNullOrWhiteSpace(exeFileName))
            return;

        // Binarios del patcher sobrevivientes a un self_replace all_retries_failed
        // (no retirable mientras el launcher viejo seguía bloqueándolos — ahora sí).
        FileReplace.DeleteUnlockedOldFiles(installDir);
        TryDeleteWithRetries(Path.Combine(installDir, "_patcher_update.bat"), attempts: 8);

        var baseName = Path.GetFileNameWithoutExtension(exeFileName);
        var ext = Path.GetExtension(exeFileName);
        // For "WelleNix.exe" these yield names such as "WelleNix.exe.old", "WelleNix.exe.new" and
        // "WelleNix.exe.new.part".
        foreach (var suffix in new[] { ".old", ".new", ".new.part", ".new.gz.part", ".part", ".gz.part" })
        {
            // Each candidate goes through the .new check first, and all other suffixes go straight
            // to deletion.
            TryDeleteArtifact(Path.Combine(installDir, baseName + ext + suffix));
            TryDeleteArtifact(Path.Combine(installDir, exeFileName + suffix));
        }
    }

    private static void TryDeleteArtifact(string path)
    {
        if (ShouldKeepNewStaging(path))
            return;
        TryDeleteWithRetries(path, attempts: 8);
    }

    /// <summary>
    /// <c>{exe}.new</c> listo para actualizar: o bien lo está usando un proceso vivo
    /// (la lanzadera de esta sesión), o existe y su SHA-256 coincide con el
    /// <c>manifest.json</c> cacheado (something pendiente de relanzar). Borrarlo en
    /// cualquiera de esos casos impediría la actualización que efectivamente ya bajó.
    /// </summary>
    private static bool ShouldKeepNewStaging(string path)
    {
        // Only a plain .new file can be kept. .new.part and the other suffixes never match here
        // and are always tried for deletion.
        if (!path.EndsWith(".new", StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            if (!File.Exists(path))
                return false;
        }
        catch
        {
            return false;
        }

        // The running-process check comes first, so a .new file in use is kept without reading the
        // manifest or hashing it.
        if (IsImageOfRunningProcess(path))
            return true;
        return ShaMatchesCachedPatcher(path);
    }

    private static bool IsImageOfRunningProcess(string path)
    {
        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch
        {
            return false;
        }

        // Each returned Process is disposed in finally, even after a match, so the inner loop runs
        // to the end before returning.
        foreach (var name in new[] { "WelleNix", "WelleNix.exe" })
        {
            Process[] procs;
            try
            {
                procs = Process.GetProcessesByName(name);
            }
            catch
            {
                continue;
            }

            var matched = false;
            foreach (var proc in procs)
            {
                try
                {
                    // Reading MainModule can throw for processes of other users or of another
                    // bitness; those processes are skipped.
                    var modulePath = proc.MainModule?.FileName;
                    if (!matched && modulePath != null &&
                        string.Equals(Path.GetFullPath(modulePath), full, StringComparison.OrdinalIgnoreCase))
                        matched = true;
                }
                catch
                {
                }
                finally
                {
                    proc.Dispose();
                }
            }
            if (matched)
                return true;
        }

        return false;
    }

    private static bool ShaMatchesCachedPatcher(string newPath)
    {
        var dir = Path.GetDirectoryName(newPath);
        if (string.IsNullOrEmpty(dir))
            return false;
        var manifestPath = Path.Combine(dir, "manifest.json");
        if (!File.Exists(manifestPath))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
            if (!doc.RootElement.TryGetProperty("patcher", out var patcher))
                return false;
            if (!patcher.TryGetProperty("sha256", out var shaEl))
                return false;
            var expectedSha = shaEl.GetString();
            if (string.IsNullOrWhiteSpace(expectedSha))
                return false;

            // Size is optional. When present and non-negative, a mismatch rejects the file before
            // the more costly hash is computed.
            if (patcher.TryGetProperty("size", out var sizeEl) &&
                sizeEl.TryGetInt64(out var expectedSize) &&
                expectedSize >= 0)
            {
                if (new FileInfo(newPath).Length != expectedSize)
                    return false;
            }

            // Hex digests are compared ignoring case, so "AB12…" and "ab12…" match.
            return string.Equals(
                PatchEngine.ComputeSha256(newPath),
                expectedSha,
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // An unreadable or malformed manifest means no match, so the .new file goes to
            // deletion.
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        TryDeleteWithRetries(path, attempts: 1);
    }

    private static void TryDeleteWithRetries(string path, int attempts = 8)
    {
        // Stops on the first success or once the file is gone. With 8 attempts there are at most
        // seven 150 ms pauses, about one second.
        for (var i = 0; i < attempts; i++)
        {
            try
            {
                if (!File.Exists(path))
                    break;
                File.Delete(path);
                break;
            }
            catch
            {
                if (i < attempts - 1)
                    Thread.Sleep(150);
            }
        }
    }

    internal static bool IsAuraGameProcessRunning()
    {
        var installDir = AuraAppData.Root;
        if (!Directory.Exists(installDir))
            return false;

        // A separator is appended after trimming, so a root of C:\Game matches C:\Game\bin\x.exe
        // but not C:\GameOld\x.exe.
        var normalizedPrefix = installDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                               Path.DirectorySeparatorChar;

        var found = false;
        // Every process is inspected and disposed; the loop does not stop at the first match.
        foreach (var proc in Process.GetProcesses())
        {
            try
            {
                var path = proc.MainModule?.FileName;
                if (path == null)
                    continue;
                if (!path.StartsWith(normalizedPrefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Only an executable with the client's file name under that root counts; other
                // programs in the folder are ignored.
                if (string.Equals(
                        Path.GetFileName(path),
                        "WelleNixClient.exe",
                        StringComparison.OrdinalIgnoreCase))
                    found = true;
            }
            catch
            {
            }
            finally
            {
                proc.Dispose();
            }
        }

        return found;
    }
}
