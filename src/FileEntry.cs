using System.Text.Json.Serialization;

namespace LorraVan;

/// <summary>Un fichero del manifiesto: ruta relativa a la instalación, tamaño y SHA-256 sin comprimir.</summary>
public sealed class FileEntry
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    /// <summary>Where the gzip body is served when it is not Path + ".gz".</summary>
    [JsonPropertyName("downloadPath")]
    public string? DownloadPath { get; set; }

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("tier")]
    public int Tier { get; set; }

    /// <summary>"gzip" or absent (served plain).</summary>
    [JsonPropertyName("encoding")]
    public string? Encoding { get; set; }

    [JsonPropertyName("compressedSize")]
    public long CompressedSize { get; set; }
}
