namespace LorraVan;

/// <summary>
/// Qué ficheros del manifiesto están verificados, por tier. Las descargas en paralelo lo llaman a la vez.
/// </summary>
internal sealed class PatchFileState
{
    private readonly object _lock = new();
    private readonly List<FileEntry> _files;
    private readonly HashSet<string> _verified = new(StringComparer.OrdinalIgnoreCase);
    private readonly long[] _tierTotals;

    public PatchFileState(PatchManifest manifest, string installDir, string selfName, long[] tierTotals)
    {
        // The running launcher is not part of the client, as in ComputeTierTotals.
        _files = manifest.Files
            .Where(e => !string.Equals(e.Path, selfName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        _tierTotals = tierTotals;
    }

    public void SetFileMatch(FileEntry entry, bool ok)
    {
        lock (_lock)
        {
            if (ok)
                _verified.Add(entry.Path);
            else
                _verified.Remove(entry.Path);
        }
    }

    public void MarkVerified(FileEntry entry) => SetFileMatch(entry, true);

    /// <summary>A tier with no files is complete.</summary>
    public bool IsTierComplete(int tier)
    {
        lock (_lock)
        {
            return _files
                .Where(e => PatchEngine.NormalizeTier(e.Tier) == PatchEngine.NormalizeTier(tier))
                .All(e => _verified.Contains(e.Path));
        }
    }

    public long[] SnapshotTierDone(FileEntry? inProgress, long inProgressBytes) =>
        SnapshotTierDoneInflight(inProgress == null ? [] : [(inProgress, inProgressBytes)]);

    /// <summary>Verified files' sizes per tier, plus the partial bytes of files not yet verified.</summary>
    public long[] SnapshotTierDoneInflight(IEnumerable<(FileEntry Entry, long Value)> inflight)
    {
        var done = new long[3];
        lock (_lock)
        {
            foreach (var entry in _files)
            {
                if (_verified.Contains(entry.Path))
                    done[PatchEngine.NormalizeTier(entry.Tier) - 1] += entry.Size;
            }

            foreach (var (entry, value) in inflight)
            {
                if (!_verified.Contains(entry.Path))
                    done[PatchEngine.NormalizeTier(entry.Tier) - 1] += value;
            }
        }

        for (var i = 0; i < done.Length && i < _tierTotals.Length; i++)
            done[i] = Math.Min(done[i], _tierTotals[i]);
        return done;
    }
}
