/*
 * Checks relative paths from a manifest before they are used under the install folder.
 * EnsureSafeRelative rejects empty, rooted, drive-qualified and "." or ".." segment paths by text
 * alone. ResolveUnderInstall applies it, builds the full path, and checks that it still lies
 * inside the install folder.
 */
namespace LorraVan;

/// <summary>Bloqueo anti traversal en rutas de manifiesto relativas.</summary>
internal static class InstallPaths
{
    public static void EnsureSafeRelative(string relative, string field)
    {
        if (string.IsNullOrWhiteSpace(relative))
            throw new InvalidOperationException("Ruta de manifiesto vacía (" + field + ").");
        // Rejecting any colon blocks drive letters such as "C:x" and alternate-stream names such
        // as "a.txt:s".
        if (relative.IndexOf(':') >= 0 || Path.IsPathRooted(relative))
            throw new InvalidOperationException("Ruta de manifiesto no permitida (" + field + ").");
        var norm = relative.Replace('/', '\\');
        if (norm.Length > 0 && (norm[0] == '/' || norm[0] == '\\'))
            throw new InvalidOperationException("Ruta de manifiesto no permitida (" + field + ").");
        // Empty segments from "a//b" are dropped and allowed; only whole "." or ".." segments
        // fail.
        foreach (var seg in norm.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (seg == "." || seg == "..")
                throw new InvalidOperationException("Ruta de manifiesto no permitida (" + field + ").");
        }
    }

    public static string ResolveUnderInstall(string installDir, string relative)
    {
        EnsureSafeRelative(relative, "path");
        var baseFull = Path.GetFullPath(installDir);
        var combined = Path.GetFullPath(Path.Combine(baseFull, relative.Replace('/', Path.DirectorySeparatorChar)));
        var baseWithSep = baseFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                          + Path.DirectorySeparatorChar;
        // Base "C:\Game" becomes "C:\Game\", so "C:\Game2\x" fails. The comparison ignores case,
        // and a path equal to the base itself also fails.
        if (!combined.StartsWith(baseWithSep, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Ruta de manifiesto fuera de la carpeta de instalación.");
        return combined;
    }
}
