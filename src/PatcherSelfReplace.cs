/*
 * Runs a second, short-lived launcher process that swaps a new executable over the installed one.
 * Main calls TryParseReplaceArgs first. On a match, RunReplaceWorker waits for the parent process
 * id to exit, copies its own running image (the staging file) over the target with retries and
 * checks the copy by SHA-256. It then starts the target and schedules deletion of the staging
 * file. A failure is logged and shown in a message box, and the worker ends without relaunching.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace LorraVan;

/// <summary>Sustituye el .exe instalado cuando no puede moverse en caliente (bloqueo / AV).</summary>
internal static class PatcherSelfReplace
{
    /// <summary>
    /// The parent gets up to two minutes to exit; after that the copy is attempted anyway.
    /// </summary>
    private const int WaitPidTimeoutMs = 120_000;
    /// <summary>
    /// 40 attempts with 250 ms between them give about ten seconds of waiting before the
    /// rename-aside fallback.
    /// </summary>
    private const int MoveRetryCount = 40;
    private const int MoveRetryDelayMs = 250;

    public static bool TryParseReplaceArgs(string[] args, out int parentPid, out string targetExePath)
    {
        parentPid = 0;
        targetExePath = "";
        // The switch is accepted as the first argument, or as the second when something comes
        // before it, for example "--replace 1234 C:\Game\app.exe" or "x --replace 1234
        // C:\Game\app.exe". Extra trailing arguments are ignored.
        if (args.Length >= 3 && IsReplaceSwitch(args[0]))
            return TryReadPidAndPath(args[1], args[2], out parentPid, out targetExePath);
        if (args.Length >= 4 && IsReplaceSwitch(args[1]))
            return TryReadPidAndPath(args[2], args[3], out parentPid, out targetExePath);
        return false;
    }

    /// <summary>Proceso temporal: espera a que termine el launcher, copia el staging sobre el exe y relanza.</summary>
    public static void RunReplaceWorker(int parentPid, string targetExePath)
    {
        try
        {
            WaitForProcessExit(parentPid);

            // The worker is itself the staging executable, so its own path is what gets copied
            // over the target.
            var stagingPath = Environment.ProcessPath
                              ?? throw new InvalidOperationException(
                                  "Ruta del ejecutable de sustitución desconocida.");

            ReplaceWithRetries(stagingPath, targetExePath);
            StartLauncher(targetExePath);
            ScheduleDeleteAfterExit(stagingPath);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("self_replace", ex);
            try
            {
                MessageBox.Show(
                    ex.Message,
                    "WelleNix",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            catch
            {
            }
        }
    }

    private static bool IsReplaceSwitch(string value)
        => string.Equals(value, "--replace", StringComparison.OrdinalIgnoreCase);

    private static bool TryReadPidAndPath(
        string pidText,
        string pathText,
        out int parentPid,
        out string targetExePath)
    {
        targetExePath = "";
        // A non-numeric, zero or negative id rejects the whole argument set, and so does a blank
        // path after unquoting.
        if (!int.TryParse(pidText, out parentPid) || parentPid <= 0)
            return false;
        targetExePath = Unquote(pathText);
        return !string.IsNullOrWhiteSpace(targetExePath);
    }

    private static string Unquote(string value)
    {
        var trimmed = value.Trim();
        // Strips one pair of surrounding double quotes, so "\"C:\Game\WelleNix.exe\"" becomes the
        // bare path. A lone quote is left as it is.
        if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"')
            return trimmed[1..^1];
        return trimmed;
    }

    private static void WaitForProcessExit(int pid)
    {
        try
        {
            // GetProcessById throws ArgumentException when no such process exists, meaning the
            // parent has already exited, so the wait ends at once.
            using var proc = Process.GetProcessById(pid);
            // HasExited is polled because Mono's WaitForExit returns at once for a process it did not start.
            var waited = Stopwatch.StartNew();
            while (!proc.HasExited && waited.ElapsedMilliseconds < WaitPidTimeoutMs)
                Thread.Sleep(100);
        }
        catch (ArgumentException)
        {
        }
    }

    private static void ReplaceWithRetries(string stagingPath, string targetExePath)
    {
        // Both paths are made absolute so that the copy and the later hash check act on the same
        // files whatever the working directory is.
        var target = Path.GetFullPath(targetExePath);
        var staging = Path.GetFullPath(stagingPath);

        if (!File.Exists(staging))
            throw new FileNotFoundException("Falta el ejecutable nuevo.", staging);

        var dir = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        Exception? lastError = null;
        for (var attempt = 0; attempt < MoveRetryCount; attempt++)
        {
            try
            {
                // The overwrite keeps the target's name. A target still held open raises
                // IOException or UnauthorizedAccessException and is retried.
                File.Copy(staging, target, overwrite: true);
                lastError = null;
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lastError = ex;
                if (attempt < MoveRetryCount - 1)
                    Thread.Sleep(MoveRetryDelayMs);
            }
        }

        string? aside = null;
        try
        {
            // This runs only when every retry failed. The target is renamed aside and one last
            // copy goes to the freed name, and this copy is not retried.
            if (lastError != null)
            {
                if (File.Exists(target))
                    aside = FileReplace.RenameAsideOrThrow(target);
                File.Copy(staging, target, overwrite: true);
            }

            // Both the retried copy and the fallback copy are checked against the staging file's
            // SHA-256 through FileReplace.EnsureSha256.
            var expectedSha = PatchEngine.ComputeSha256(staging);
            FileReplace.EnsureSha256(target, expectedSha);
        }
        catch (Exception ex)
        {
            // The original is put back only when it was renamed aside; a failure on the retried
            // path leaves the target as the copy left it.
            if (aside != null)
                RestoreAside(aside, target);
            // IO and access errors are rewrapped with FileReplace's description of the target.
            // Other exceptions, such as the missing-staging one, pass through unchanged.
            if (ex is IOException or UnauthorizedAccessException)
                throw new IOException(
                    FileReplace.DescribeReplaceFailure(target, ex),
                    ex);
            throw;
        }
    }

    private static void RestoreAside(string aside, string targetFull)
    {
        try
        {
            if (!File.Exists(aside))
                return;
            // The failed copy has to be removed before the original can move back. If it can't be
            // deleted, the aside file stays where it is and the error is logged.
            if (File.Exists(targetFull))
            {
                try
                {
                    File.Delete(targetFull);
                }
                catch (Exception ex)
                {
                    LauncherLog.Error("self_replace", ex);
                    return;
                }
            }

            if (!File.Exists(targetFull))
                File.Move(aside, targetFull);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("self_replace", ex);
        }
    }

    private static void StartLauncher(string targetExePath)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(targetExePath))
                  ?? AppContext.BaseDirectory;
        var psi = new ProcessStartInfo
        {
            FileName = targetExePath,
            WorkingDirectory = dir,
            UseShellExecute = false,
        };
        // A null result is turned into an exception, so RunReplaceWorker reports it and the
        // staging file is not scheduled for deletion.
        if (Process.Start(psi) == null)
            throw new InvalidOperationException("No se pudo volver a abrir el launcher.");
    }

    private static void ScheduleDeleteAfterExit(string stagingPath)
    {
        try
        {
            var staging = Path.GetFullPath(stagingPath);
            // Only files named like staging outputs are deleted, so running the worker from the
            // installed executable never schedules that file's removal.
            if (!staging.EndsWith(".new", StringComparison.OrdinalIgnoreCase) &&
                !staging.EndsWith(".new.part", StringComparison.OrdinalIgnoreCase))
                return;

            // Espera breve a que el patcher original cierre; ping no usa consola visible.
            var cmd = $"/c ping 127.0.0.1 -n 4 >nul & del /f /q \"{staging.Replace("\"", "")}\"";
            // Four pings to localhost take about three seconds, which gives this worker time to
            // exit before del runs. Quotes are stripped from the path so it stays one quoted
            // argument.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = cmd,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
        }
        catch
        {
        }
    }
}
