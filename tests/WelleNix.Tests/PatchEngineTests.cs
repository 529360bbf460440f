/*
 * Runs the patcher end to end against StubPatchHost, which serves a content folder over HTTP,
 * holds an install folder and logs the file requests it receives. Each test builds its own host,
 * drives PatchEngine, FileReplace or PatcherStartupGuard, and then checks the files on disk, the
 * progress reports and the request log. TakeFileRequests drains that log, so tests call it after
 * their setup runs and later assertions see only the run under test. User settings live at
 * AuraAppData.SettingsPath, outside the host folder.
 */
using System.Text.Json;

namespace LorraVan.Tests;

public class PatchEngineTests
{
    [Fact]
    public void Settings_come_from_defaults_then_the_user_file_moved_from_the_install_folder_and_save_round_trips()
    {
        using var host = new StubPatchHost();
        // Removing any user file left over from another run makes LoadSettings fall back to pure
        // defaults here.
        File.Delete(AuraAppData.SettingsPath);

        var defaults = PatchEngine.LoadSettings(host.Install);
        Assert.Equal("https://patch.gameserver.example/patch/manifest.json", defaults.ManifestUrl);
        Assert.Equal("WelleNixClient.exe", defaults.GameExe);

        // Only valid fields overlay: a blank Language and a non-boolean flag are ignored, an empty GameExe is not.
        var legacy = Path.Combine(host.Install, "patcher.settings.json");
        // GameExe is an empty string and is kept, Language is only whitespace and is dropped, and
        // the flag is the string "yes" rather than a JSON boolean, so it keeps its default of
        // false.
        File.WriteAllText(legacy,
            "{\"ManifestUrl\":\"" + host.ManifestUrl + "\",\"GameExe\":\"\",\"Language\":\" \",\"MinimizeToTrayWhilePatching\":\"yes\"}");
        var loaded = PatchEngine.LoadSettings(host.Install);
        // The legacy file is gone and the user file exists, so loading moved the settings rather
        // than only reading them.
        Assert.False(File.Exists(legacy));
        Assert.True(File.Exists(AuraAppData.SettingsPath));
        Assert.Equal(host.ManifestUrl, loaded.ManifestUrl);
        Assert.Equal("", loaded.GameExe);
        Assert.Equal("", loaded.Language);
        Assert.False(loaded.MinimizeToTrayWhilePatching);
        // DiscordUrl was absent from the legacy file, so the default survives the overlay.
        Assert.Equal("https://gameserver.example/discord", loaded.DiscordUrl);

        loaded.Language = "de";
        loaded.MinimizeToTrayWhilePatching = true;
        // The legacy file no longer exists, so the reload below can only read what SaveSettings
        // wrote to the user path.
        PatchEngine.SaveSettings(host.Install, loaded);
        var saved = PatchEngine.LoadSettings(host.Install);
        Assert.Equal("de", saved.Language);
        Assert.True(saved.MinimizeToTrayWhilePatching);
        Assert.Equal(host.ManifestUrl, saved.ManifestUrl);
    }

    [Fact]
    public async Task Fresh_install_downloads_every_file_plain_and_gzip_and_ends_done_with_the_patch_tag()
    {
        using var host = new StubPatchHost();

        var reports = host.Run();

        foreach (var file in Directory.GetFiles(Path.Combine(host.Content, "client"), "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(host.InstalledFile(file.Substring(host.Content.Length + 8))));
        var requests = host.TakeFileRequests();
        // root.gz shows a gzip-packed entry was fetched and readme.txt a plain one.
        Assert.Contains("GET /patch/pack/root.gz", requests);
        Assert.Contains("GET /patch/readme.txt", requests);

        var tier1 = reports.FindIndex(r => r.Status == "Tier1 listo");
        var last = reports[reports.Count - 1];
        // The range 0 to Count-2 fails both when the report is missing (-1) and when it is the
        // final one, so "Tier1 listo" must come before completion.
        Assert.InRange(tier1, 0, reports.Count - 2);
        Assert.Equal(reports[tier1].TierBytesTotal[0], reports[tier1].TierBytesDone[0]);
        Assert.True(reports[tier1].Tier1Playable);
        Assert.True(last.Done && last.Success);
        Assert.Equal(100, last.Percent);
        // The tag written to the install folder must match the served manifest's VersionTag.
        var manifest = await PatchEngine.FetchManifestAsync(host.ManifestUrl, CancellationToken.None);
        Assert.Equal(manifest.VersionTag, PatchTagFile.Read(host.Install));
    }

    [Fact]
    public void Second_run_trusts_the_verify_cache_and_repair_all_restores_a_file_changed_in_place()
    {
        using var host = new StubPatchHost();
        host.Run();
        host.TakeFileRequests();

        // A write time Mono can set exactly (it keeps microseconds), learnt by the cache on the next run.
        var readme = host.InstalledFile("readme.txt");
        var stamp = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The new stamp differs from the one the cache recorded, so the next run rechecks readme,
        // finds it intact, makes no request and learns this time.
        File.SetLastWriteTimeUtc(readme, stamp);
        host.Run();
        Assert.Empty(host.TakeFileRequests());

        // Same size and write time: only a hash could tell, and the cache spares it.
        var bytes = File.ReadAllBytes(readme);
        // Flipping one bit keeps the size, so only the content differs.
        bytes[0] ^= 0x20;
        File.WriteAllBytes(readme, bytes);
        // Restoring the stamp makes both size and write time equal the cache entry.
        File.SetLastWriteTimeUtc(readme, stamp);

        var second = host.Run();
        Assert.Empty(host.TakeFileRequests());
        // The run reports success even though the file now differs from the served copy.
        Assert.Equal("Cliente actualizado.", second[second.Count - 1].Status);
        Assert.NotEqual(File.ReadAllBytes(host.ClientFile("readme.txt")), File.ReadAllBytes(readme));

        // A forced repair ignores the cache, so the hash mismatch refetches readme alone.
        host.Run(forceRepairAll: true);
        Assert.Equal(["GET /patch/readme.txt"], host.TakeFileRequests());
        Assert.Equal(File.ReadAllBytes(host.ClientFile("readme.txt")), File.ReadAllBytes(readme));
    }

    [Fact]
    public void A_changed_file_is_downloaded_again_and_a_partial_download_resumes_with_a_range_request()
    {
        using var host = new StubPatchHost();
        host.Run();
        host.TakeFileRequests();

        // Appending changes the size, so locale.eix is fetched again in full.
        File.AppendAllText(host.InstalledFile("pack/locale.eix"), "changed");
        var readme = File.ReadAllBytes(host.ClientFile("readme.txt"));
        File.Delete(host.InstalledFile("readme.txt"));
        // A ten-byte .part makes the resumed request ask for bytes=10- instead of the whole file.
        File.WriteAllBytes(host.InstalledFile("readme.txt.part"), readme.Take(10).ToArray());

        host.Run();

        var requests = host.TakeFileRequests();
        // The two downloads may finish in either order, so the log is sorted ordinally before
        // comparing.
        Assert.Equal(["GET /patch/pack/locale.eix", "GET /patch/readme.txt bytes=10-"], requests.OrderBy(r => r, StringComparer.Ordinal));
        Assert.Equal(readme, File.ReadAllBytes(host.InstalledFile("readme.txt")));
        Assert.Equal(File.ReadAllBytes(host.ClientFile("pack/locale.eix")), File.ReadAllBytes(host.InstalledFile("pack/locale.eix")));
        Assert.False(File.Exists(host.InstalledFile("readme.txt.part")));
    }

    [Fact]
    public void A_manifest_path_that_climbs_out_of_the_install_folder_fails_before_any_file_is_written()
    {
        using var host = new StubPatchHost();
        // The host serves news.json as it is, so it stands in for a hostile manifest here.
        var entry = new { path = "ok.txt", size = 3, sha256 = "00", tier = 1 };
        // Two parent steps from pack leave the install folder.
        var escape = new { path = "pack/../../escape.txt", size = 3, sha256 = "00", tier = 1 };
        File.WriteAllText(Path.Combine(host.Content, "news.json"), JsonSerializer.Serialize(new { files = new[] { entry, escape } }));
        var settings = PatchEngine.LoadSettings(host.Install);
        settings.ManifestUrl = host.ManifestUrl.Replace("manifest.json", "news.json");

        // GetResult rethrows the exception itself rather than an AggregateException, so
        // Assert.Throws sees InvalidOperationException.
        var error = Assert.Throws<InvalidOperationException>(() =>
            PatchEngine.RunAsync(host.Install, settings, new Progress<PatchProgress>(), CancellationToken.None).GetAwaiter().GetResult());

        Assert.Contains("no permitida", error.Message);
        // ok.txt is listed before the bad path yet never written, so every path is checked before
        // any download.
        Assert.False(File.Exists(host.InstalledFile("ok.txt")));
        Assert.False(File.Exists(Path.Combine(host.Install, "..", "escape.txt")));
        Assert.Empty(host.TakeFileRequests());
    }

    [Fact]
    public void Commit_puts_a_locked_destination_back_when_the_new_file_cannot_take_its_place()
    {
        using var host = new StubPatchHost();
        var dest = host.InstalledFile("pack.bin");
        File.WriteAllText(dest, "original");

        // No .part file exists, so the new file cannot move in; the expected hash is the
        // destination's own.
        var error = Assert.Throws<IOException>(() =>
            FileReplace.CommitVerified(dest + ".part", dest, PatchEngine.ComputeSha256(dest)));

        Assert.Equal(FileReplace.BuildLockedMessage(dest), error.Message);
        Assert.Equal("original", File.ReadAllText(dest));
        // Only the destination remains, with no .part copy beside it.
        Assert.Equal([dest], Directory.GetFiles(host.Install, "*.bin*"));
        // The aside copy that FileReplace makes matches .*.old, and none is left.
        Assert.Empty(Directory.GetFiles(host.Install, ".*.old"));
    }

    [Fact]
    public void Startup_cleanup_deletes_update_leftovers_but_keeps_a_staged_launcher_matching_the_cached_manifest()
    {
        using var host = new StubPatchHost();
        var dir = host.Install;
        var staged = Path.Combine(dir, "WelleNix.exe.new");
        File.WriteAllText(staged, "new launcher");
        File.WriteAllText(Path.Combine(dir, "pack.bin"), "old pack");
        // RenameAsideOrThrow returns the aside path, which the cleanup must delete.
        var aside = FileReplace.RenameAsideOrThrow(Path.Combine(dir, "pack.bin"));
        string[] leftovers = ["WelleNix.exe.old", "WelleNix.exe.new.part", "WelleNix.exe.gz.part", "_patcher_update.bat"];
        foreach (var name in leftovers)
            File.WriteAllText(Path.Combine(dir, name), "x");
        // The cached manifest records the staged launcher's hash, so cleanup keeps it.
        WriteCachedManifest(dir, PatchEngine.ComputeSha256(staged));

        PatcherStartupGuard.CleanupInstallDirArtifacts(dir, "WelleNix.exe");

        Assert.True(File.Exists(staged));
        Assert.False(File.Exists(aside));
        Assert.All(leftovers, name => Assert.False(File.Exists(Path.Combine(dir, name)), name));

        // A hash that differs from the staged file's makes the staged launcher a leftover.
        WriteCachedManifest(dir, new string('0', 64));
        PatcherStartupGuard.CleanupInstallDirArtifacts(dir, "WelleNix.exe");
        Assert.False(File.Exists(staged));
    }

    /// <summary>
    /// The manifest holds only a patcher entry; size 12 is the length of "new launcher".
    /// </summary>
    private static void WriteCachedManifest(string dir, string patcherSha) =>
        File.WriteAllText(Path.Combine(dir, "manifest.json"),
            "{\"patcher\":{\"path\":\"WelleNix.exe\",\"size\":12,\"sha256\":\"" + patcherSha + "\"}}");
}
