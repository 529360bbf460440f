using System.Text.Json;

namespace LorraVan;

/// <summary>
/// Caché de verificación (.wellenix_verify_cache): ruta del manifiesto → tamaño, fecha de escritura UTC y
/// SHA-256, para no volver a calcular el hash de un fichero que no ha cambiado.
/// </summary>
internal sealed class VerifyCache
{
    private const string FileName = ".wellenix_verify_cache";

    private readonly Dictionary<string, VerifyCacheEntry> _entries;
    private bool _dirty;

    private VerifyCache(Dictionary<string, VerifyCacheEntry> entries) => _entries = entries;

    public static VerifyCache Load(string installDir)
    {
        var entries = new Dictionary<string, VerifyCacheEntry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var path = Path.Combine(installDir, FileName);
            if (File.Exists(path))
            {
                var stored = JsonSerializer.Deserialize<Dictionary<string, VerifyCacheEntry>>(File.ReadAllText(path));
                foreach (var kv in stored ?? [])
                {
                    if (kv.Value != null)
                        entries[kv.Key] = kv.Value;
                }
            }
        }
        catch
        {
            // An unreadable cache only costs a full hash of every file.
            entries.Clear();
        }

        return new VerifyCache(entries);
    }

    public void SaveIfDirty(string installDir)
    {
        if (!_dirty)
            return;
        try
        {
            File.WriteAllText(Path.Combine(installDir, FileName), JsonSerializer.Serialize(_entries));
            _dirty = false;
        }
        catch (Exception ex)
        {
            LauncherLog.Error("verify_cache", ex);
        }
    }

    /// <summary>True only when size, last write time and hash all agree with what was recorded.</summary>
    public bool TryFastMatch(string manifestPath, FileInfo info, string expectedSha) =>
        _entries.TryGetValue(manifestPath, out var cached) &&
        cached.Size == info.Length &&
        cached.LastWriteUtcTicks == info.LastWriteTimeUtc.Ticks &&
        string.Equals(cached.Sha256, expectedSha, StringComparison.OrdinalIgnoreCase);

    public void RecordMatch(string manifestPath, FileInfo info, string hash)
    {
        _entries[manifestPath] = new VerifyCacheEntry
        {
            Size = info.Length,
            LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks,
            Sha256 = hash
        };
        _dirty = true;
    }

    public void RecordVerifiedFile(string manifestPath, string localPath, string sha) =>
        RecordMatch(manifestPath, new FileInfo(localPath), sha);
}

internal sealed class VerifyCacheEntry
{
    public long Size { get; set; }
    public long LastWriteUtcTicks { get; set; }
    public string Sha256 { get; set; } = "";
}
