/*
 * Prepares and starts the game client with a one-time launch token. PrepareLaunch makes a random
 * 32-character token and writes a gate file named after it, holding the token and an expiry time
 * 120 seconds ahead; it returns the token, and the caller passes it to StartGameProcess as the
 * launch argument. The gate file is written to a temporary file in the same folder, hashed, and
 * committed through FileReplace.CommitVerified. I/O and access failures are logged under
 * "launch_gate" and rethrown as InvalidOperationException.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace LorraVan;

/// <summary>
/// Launcher oficial: WelleNixClient.exe + token efímero para la gate DLL en el cliente.
/// Archivo de gate: launch_gate_{token} en la carpeta del cliente.
/// </summary>
internal static class GameLaunchGate
{
    /// <summary>
    /// WelleNixClient.exe is checked for existence only; its contents are not verified here.
    /// </summary>
    private const string ClientExeName = "WelleNixClient.exe";
    /// <summary>
    /// Lifetime added to the current UTC time to get the expiry written into the gate file. For
    /// example, now = 1000 gives 1120.
    /// </summary>
    private const int TokenLifetimeSeconds = 120;
    private const int LaunchTokenLength = 32;
    /// <summary>
    /// There are 64 symbols, and 256 is exactly 4 × 64, so the byte-modulo mapping in
    /// GenerateLaunchToken picks each symbol with equal probability. None of the symbols is a space
    /// or a quote.
    /// </summary>
    private const string LaunchTokenAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789_-";

    public const string ClientMissingMessage =
        "No se encuentra WelleNixClient.exe en la carpeta del juego. Repara/actualiza el juego desde el launcher.";

    /// <summary>Resuelve y valida WelleNixClient.exe (sin renombrar).</summary>
    public static string ResolveClientExePath(string installDir)
    {
        // Only checks that the file exists. It then clears ReadOnly, Hidden and System attributes
        // on a best-effort basis, so a failure there does not stop the launch.
        var clientPath = Path.Combine(installDir, ClientExeName);
        if (!File.Exists(clientPath))
            throw new InvalidOperationException(ClientMissingMessage);
        EnsureNormalFileAttributes(clientPath);
        return clientPath;
    }

    /// <summary>Genera token y escribe la gate. Devuelve el token para pasar al cliente.</summary>
    public static string PrepareLaunch(string installDir)
    {
        var token = GenerateLaunchToken();
        // The token is part of the file name, so each launch writes a separate gate file. Files
        // from earlier launches are not removed here.
        var gatePath = Path.Combine(installDir, "launch_gate_" + token);
        var expiresAt = DateTimeOffset.UtcNow.AddSeconds(TokenLifetimeSeconds).ToUnixTimeSeconds();
        // Two LF-terminated lines: the token, then the expiry as Unix seconds. They are written as
        // UTF-8 without a BOM (see WriteTextRobust).
        var content = token + "\n" + expiresAt + "\n";
        WriteTextRobust(gatePath, content);
        EnsureNormalFileAttributes(gatePath);
        return token;
    }

    /// <summary>Token aleatorio URL-safe para nombre de gate y argumento de lanzamiento.</summary>
    private static string GenerateLaunchToken()
    {
        // One random byte per output character; the 32 bytes come from the cryptographic RNG.
        Span<byte> raw = stackalloc byte[LaunchTokenLength];
        RandomNumberGenerator.Fill(raw);
        var chars = new char[LaunchTokenLength];
        for (var i = 0; i < LaunchTokenLength; i++)
            chars[i] = LaunchTokenAlphabet[raw[i] % LaunchTokenAlphabet.Length];
        return new string(chars);
    }

    public static Process? StartGameProcess(string installDir, string gameExePath, string launchToken)
    {
        // Not quoted, because the token alphabet has no spaces or quotes, so this stays a single
        // argument.
        var launchArg = "--aura-launch=" + launchToken;
        var psi = new ProcessStartInfo
        {
            FileName = gameExePath,
            Arguments = launchArg,
            WorkingDirectory = installDir,
            UseShellExecute = true
        };
        // Process.Start can return null when the shell does not start a new process, so callers
        // must handle null.
        return Process.Start(psi);
    }

    private static void WriteTextRobust(string path, string content) =>
        WriteRobust(path, stream =>
        {
            // leaveOpen keeps the FileStream open when the writer is disposed; disposing flushes
            // the text, and WriteRobust's using block closes the stream.
            using var sw = new StreamWriter(stream, new UTF8Encoding(false), bufferSize: 1024, leaveOpen: true);
            sw.Write(content);
        });

    private static void WriteRobust(string path, Action<Stream> writeBody)
    {
        var dir = Path.GetDirectoryName(path)
                  ?? throw new InvalidOperationException("Ruta de archivo no válida.");
        Directory.CreateDirectory(dir);
        // Clears the attributes on the destination first, because a read-only or hidden target
        // could block the commit.
        ClearWriteBlockingAttributes(path);

        // Produces a hidden-style name such as ".launch_gate_X.<32 hex>.tmp". Keeping it in the
        // same folder puts it on the same volume as the target.
        var tempName = "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var tempPath = Path.Combine(dir, tempName);

        try
        {
            // CreateNew fails instead of overwriting if the name somehow exists. Closing this
            // block before hashing ensures every byte is on disk.
            using (var fs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                writeBody(fs);

            // Hash of the finished temp file, which CommitVerified receives together with the
            // paths.
            var hash = PatchEngine.ComputeSha256(tempPath);
            FileReplace.CommitVerified(tempPath, path, hash);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Only I/O and access errors are wrapped and logged. Any other exception propagates
            // unchanged, and the finally block still runs.
            TryDeleteQuiet(tempPath);
            var wrapped = new InvalidOperationException(FileReplace.DescribeReplaceFailure(path, ex), ex);
            LauncherLog.Error("launch_gate", wrapped);
            throw wrapped;
        }
        finally
        {
            // Removes the temp file if the commit left it behind or an unwrapped exception
            // occurred.
            if (File.Exists(tempPath))
                TryDeleteQuiet(tempPath);
        }
    }

    /// <summary>
    /// Strips only ReadOnly, Hidden and System, keeping other attributes. All errors are swallowed,
    /// so later steps handle any real problem.
    /// </summary>
    private static void ClearWriteBlockingAttributes(string path)
    {
        try
        {
            if (!File.Exists(path))
                return;
            var attr = File.GetAttributes(path);
            var blockers = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System;
            if ((attr & blockers) != 0)
                File.SetAttributes(path, attr & ~blockers);
        }
        catch
        {
            /* best-effort */
        }
    }

    /// <summary>
    /// Deletion failures are ignored so that cleanup never hides the original exception.
    /// </summary>
    private static void TryDeleteQuiet(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>Gate y cliente: atributos normales para escritura/ejecución.</summary>
    private static void EnsureNormalFileAttributes(string path) =>
        ClearWriteBlockingAttributes(path);
}
