using System.Text.Json.Serialization;

namespace LorraVan;

/// <summary>manifest.json del servidor de parches (nombres camelCase).</summary>
public sealed class PatchManifest
{
    [JsonPropertyName("_meta")]
    public PatchManifestMeta? Meta { get; set; }

    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set => field = value ?? ""; } = "";

    [JsonPropertyName("patcher")]
    public FileEntry? Patcher { get; set; }

    [JsonPropertyName("files")]
    public List<FileEntry> Files { get; set => field = value ?? []; } = [];

    /// <summary>_meta.patch_tag, or empty when the manifest has none.</summary>
    [JsonIgnore]
    public string VersionTag => Meta?.PatchTag ?? "";
}

public sealed class PatchManifestMeta
{
    [JsonPropertyName("patch_tag")]
    public string? PatchTag { get; set; }
}
