namespace LorraVan;

/// <summary>Un aviso de progreso de PatchEngine.RunAsync.</summary>
public sealed class PatchProgress
{
    public string Status { get; set; } = "";
    public int Percent { get; set; }
    public int FilePercent { get; set; }
    public string? CurrentFilePath { get; set; }
    public long CurrentFileBytesDone { get; set; }
    public long CurrentFileBytesTotal { get; set; }
    public int FileIndex { get; set; }
    public int FileCount { get; set; }
    public double BytesPerSecond { get; set; }

    /// <summary>Bytes per tier, index tier minus 1.</summary>
    public long[] TierBytesTotal { get; set => field = value ?? new long[3]; } = new long[3];

    public long[] TierBytesDone { get; set => field = value ?? new long[3]; } = new long[3];
    public bool Tier1Playable { get; set; }
    public bool Done { get; set; }
    public bool Success { get; set; }
}
