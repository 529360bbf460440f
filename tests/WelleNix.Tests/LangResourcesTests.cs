/*
 * Checks the string tables loaded from DesignAssets.Root. Every listed language code must come
 * back unchanged from NormalizeCode and must fill every LangStrings property, and the Spanish
 * status messages the patch engine emits must map onto the localized status texts.
 */
namespace LorraVan.Tests;

public class LangResourcesTests
{
    [Fact]
    public void The_shipped_strings_load_all_ten_languages_with_every_key_and_placeholder()
    {
        LangResources.Load(DesignAssets.Root);

        foreach (var code in LangResources.LanguageCodes)
        {
            // Each listed code must already be in the form NormalizeCode returns.
            Assert.Equal(code, LangResources.NormalizeCode(code));
            var strings = LangResources.Get(code);
            // Reflection covers every LangStrings property, so a property added later fails here
            // until each language fills it; the cast throws if a property is not a string.
            foreach (var property in typeof(LangStrings).GetProperties())
                Assert.False(string.IsNullOrWhiteSpace((string)property.GetValue(strings)!), code + "." + property.Name);
            Assert.Contains("{done}", strings.FilesFmt);
            Assert.Contains("{total}", strings.SizeFmt);
            Assert.Contains("{speed}", strings.SpeedFmt);
            Assert.Contains("{version}", strings.VersionFmt);
            // Formatting with DateFmt throws FormatException for an unusable pattern, so this
            // checks only that the pattern formats; the result is discarded.
            _ = new DateTime(2026, 12, 1).ToString(strings.DateFmt);
        }
    }

    [Fact]
    public void Every_status_the_patch_engine_reports_maps_to_its_text()
    {
        LangResources.Load(DesignAssets.Root);
        LangResources.SetLanguage("en");
        var l = LangResources.Current;

        // Statuses arrive in Spanish; this first one and PatchEngine.StatusVerifyingFiles both map
        // to the checking text.
        Assert.Equal(l.StatusChecking, LangResources.MapPatchStatus("Comprobando actualizacion del patcher..."));
        Assert.Equal(l.StatusChecking, LangResources.MapPatchStatus(PatchEngine.StatusVerifyingFiles));
        Assert.Equal(l.StatusDownloading, LangResources.MapPatchStatus("Descargando nuevo patcher..."));
        Assert.Equal(l.StatusSelfUpdate, LangResources.MapPatchStatus("Actualizando launcher..."));
        Assert.Equal(l.StatusReady, LangResources.MapPatchStatus("Cliente actualizado."));
        Assert.Equal(l.StatusPlayableContinue, LangResources.MapPatchStatus("Tier1 listo"));
        // A download status that carries its own counter and path must still map to the
        // downloading text.
        Assert.Equal(l.StatusDownloading, LangResources.MapPatchStatus("Descargando (1/4): pack/root"));
        Assert.Equal(l.StatusError, LangResources.MapPatchStatus("Error"));
        // A status with no mapping comes back unchanged.
        Assert.Equal("Instalando cliente completo (descarga inicial)...",
            LangResources.MapPatchStatus("Instalando cliente completo (descarga inicial)..."));
    }
}
