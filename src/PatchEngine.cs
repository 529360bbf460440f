/*
 * Brings a client install in line with a JSON manifest fetched over HTTP. Settings come from
 * embedded defaults with a user file laid over them. RunAsync then fetches and checks the
 * manifest, picks a download base by probing the CDN, and may replace the running launcher before
 * scanning local files. ScanAndVerifyAsync hashes each file, giving a PatchFileState and the
 * entries to fetch, which then download three at a time. Each file lands in a ".part" file (gzip
 * entries go through ".gz.part" first) and is hashed before FileReplace.CommitVerified puts it in
 * place. Progress goes out through IProgress<PatchProgress> with per-tier byte totals, and a
 * VerifyCache remembers verified files.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorraVan;

/// <summary>
/// Every member is static, so the shared HttpClient, constants and preserve list are process-wide.
/// </summary>
public static class PatchEngine
{
    /// <summary>
    /// Manifest resource name read by LoadEmbeddedDefaultSettings; if the resource is absent the
    /// defaults are a freshly constructed PatcherSettings.
    /// </summary>
    private const string EmbeddedSettingsResource = "embed/patcher.settings.json";

    /// <summary>Minimum interval between aggregate progress events during download (UI updates stay smooth).</summary>
    private const double ProgressMinIntervalSec = 0.25;

    /// <summary>Verify runs hashing on worker threads; merge progress at most ~10 Hz so the UI can keep up.</summary>
    private const double VerifyProgressMinIntervalSec = 0.1;

    /// <summary>Parallel TCP streams; bandwidth-bound in practice, helps manifests with many smaller files (pack/big).</summary>
    private const int DownloadConcurrency = 3;
    /// <summary>
    /// Preferred download base; ResolveBaseUrlAsync uses it only when a probe of its manifest.json
    /// answers with success, and ManifestUrlPointsToCdn compares derived bases against this prefix.
    /// </summary>
    public const string CdnBaseUrl = "https://patch.gameserver.example/patch/";
    /// <summary>
    /// Used as the download base when the CDN probe fails, and as the host of the retry
    /// manifest.json when a CDN manifest fetch throws.
    /// </summary>
    public const string FallbackBaseUrl = "https://gameserver.example/patch/";
    /// <summary>
    /// One instance serves manifest, news and file requests; the long timeout leaves room for large
    /// downloads on a single request.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(30)
    };

    /// <summary>
    /// Applied twice in ProbeCdnAsync: as the probe client's own timeout and as the delay on a
    /// token linked to the caller's.
    /// </summary>
    private static readonly TimeSpan CdnProbeTimeout = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Status text for every progress report raised during the verification scan, public so other
    /// code can compare against it.
    /// </summary>
    public const string StatusVerifyingFiles = "Comprobando archivos";

    /// <summary>
    /// Buffer size for both the compressed input stream and the inflated output file in
    /// DecompressGzipToPartAsync, and the size of the pooled copy buffer.
    /// </summary>
    private const int GzipIoBufferSize = 256 * 1024;

    /// <summary>
    /// TryIoWithRetry makes up to 10 attempts; the delay doubles after each failure and is capped
    /// at IoRetryMaxDelayMs, so the nine sleeps are 200, 400, 800, 1600 and then five of 3000 ms,
    /// about 18 seconds in all before it gives up.
    /// </summary>
    private const int IoRetryAttempts = 10;
    private const int IoRetryInitialDelayMs = 200;
    private const int IoRetryMaxDelayMs = 3000;

    /// <summary>
    /// Files that may already exist on the client and must not be overwritten/deleted by the launcher.
    /// </summary>
    private static readonly HashSet<string> PreserveExistingUserFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "metin2.cfg",
        "mouse.cfg",
        "locale.cfg",
        "wa_ac.py"
    };

    /// <summary>
    /// Buffer for writing HTTP response bodies into ".part" files.
    /// </summary>
    private const int IoBufferSize = 256 * 1024;
    /// <summary>
    /// Read buffer for SHA-256 hashing; a pooled array of at least this size is rented per hash.
    /// </summary>
    private const int Sha256IoBufferSize = 256 * 1024;

    /// <summary>
    /// Embedded defaults form the base, and keys found in the user JSON replace them one by one. A
    /// settings file left in the install directory is moved into the app-data location first. Any
    /// read or parse failure of the user file is swallowed, leaving the defaults as they are.
    /// </summary>
    public static PatcherSettings LoadSettings(string installDir)
    {
        var merged = LoadEmbeddedDefaultSettings();

        AuraAppData.EnsureRoot();
        var userSettingsPath = AuraAppData.SettingsPath;

        // The move from the install directory only runs when no app-data settings file exists yet,
        // so an existing app-data file always takes precedence.
        if (!File.Exists(userSettingsPath))
        {
            var legacyPath = Path.Combine(installDir, "patcher.settings.json");
            if (File.Exists(legacyPath))
            {
                try
                {
                    // Copy first, then delete. If the copy succeeded but the delete threw, the
                    // catch still switches to the install-directory file for this run.
                    File.Copy(legacyPath, userSettingsPath, overwrite: true);
                    File.Delete(legacyPath);
                }
                catch
                {
                    // When the move fails, that file is read in place instead, so its values still
                    // apply.
                    userSettingsPath = legacyPath;
                }
            }
        }

        if (!File.Exists(userSettingsPath))
        {
            return merged;
        }

        try
        {
            // Laid over the defaults rather than deserialized whole, so keys missing from the user
            // file keep their embedded values; malformed JSON lands in the empty catch.
            using var doc = JsonDocument.Parse(File.ReadAllText(userSettingsPath));
            ApplySettingsOverlay(merged, doc.RootElement);
        }
        catch
        {
        }

        return merged;
    }

    /// <summary>
    /// A missing resource and a JSON document that deserializes to null both yield a default
    /// PatcherSettings.
    /// </summary>
    private static PatcherSettings LoadEmbeddedDefaultSettings()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(EmbeddedSettingsResource);
        if (stream == null)
        {
            return new PatcherSettings();
        }

        using var reader = new StreamReader(stream);
        return JsonSerializer.Deserialize<PatcherSettings>(reader.ReadToEnd()) ?? new PatcherSettings();
    }

    /// <summary>
    /// Copies only recognised keys with acceptable kinds. ManifestUrl and Language need a non-blank
    /// string. GameExe takes any string, including empty. DiscordUrl is cleared by an explicit JSON
    /// null. MinimizeToTrayWhilePatching needs a JSON boolean. Anything else leaves the current
    /// value.
    /// </summary>
    private static void ApplySettingsOverlay(PatcherSettings settings, JsonElement root)
    {
        if (root.TryGetProperty(nameof(PatcherSettings.ManifestUrl), out var manifestUrl) &&
            manifestUrl.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(manifestUrl.GetString()))
        {
            settings.ManifestUrl = manifestUrl.GetString()!;
        }

        if (root.TryGetProperty(nameof(PatcherSettings.GameExe), out var gameExe) &&
            gameExe.ValueKind == JsonValueKind.String)
        {
            // Unlike ManifestUrl, an empty string is accepted here and overwrites the default.
            settings.GameExe = gameExe.GetString() ?? "";
        }

        if (root.TryGetProperty(nameof(PatcherSettings.DiscordUrl), out var discordUrl))
        {
            // JSON null clears the value; any other kind goes to GetString, which throws for
            // non-string kinds, and that exception ends up in LoadSettings' catch.
            settings.DiscordUrl = discordUrl.ValueKind == JsonValueKind.Null
                ? null
                : discordUrl.GetString();
        }

        if (root.TryGetProperty(nameof(PatcherSettings.Language), out var language) &&
            language.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(language.GetString()))
        {
            settings.Language = language.GetString()!;
        }

        if (root.TryGetProperty(nameof(PatcherSettings.MinimizeToTrayWhilePatching), out var minimizeToTray) &&
            minimizeToTray.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            settings.MinimizeToTrayWhilePatching = minimizeToTray.GetBoolean();
        }
    }

    /// <summary>
    /// Serializes the whole object, indented, to the app-data settings path, replacing any previous
    /// file; installDir plays no part in where it is written.
    /// </summary>
    public static void SaveSettings(string installDir, PatcherSettings settings)
    {
        AuraAppData.EnsureRoot();
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(AuraAppData.SettingsPath, json);
    }

    /// <summary>
    /// HTTP failures propagate from GetStringAsync. A body that deserializes to null, or a manifest
    /// whose Files list is empty, raises InvalidOperationException so callers never get an unusable
    /// manifest.
    /// </summary>
    public static async Task<PatchManifest> FetchManifestAsync(string url, CancellationToken ct)
    {
        var text = await Http.GetStringAsync(url, ct);
        var manifest = JsonSerializer.Deserialize<PatchManifest>(text);
        if (manifest == null)
        {
            throw new InvalidOperationException("Manifiesto invalido");
        }

        if (manifest.Files.Count == 0)
        {
            throw new InvalidOperationException("Manifiesto sin ficheros");
        }

        return manifest;
    }

    public static async Task RunAsync(
        string installDir,
        PatcherSettings settings,
        IProgress<PatchProgress> progress,
        CancellationToken ct,
        bool forceRepairAll = false)
    {
        // Runs before any network work, so missing default config files are written even when the
        // patch later fails.
        ClientDefaultConfigs.EnsureMissing();

        progress.Report(new PatchProgress { Status = "Comprobando actualizacion del patcher...", Percent = 0 });
        var manifest = await FetchManifestWithAuraFallbackAsync(settings.ManifestUrl, ct);
        // Paths are checked before anything resolves them against installDir; an unsafe path
        // throws here and no file is touched.
        ValidateManifestPaths(manifest);
        // Needs the manifest because its BaseUrl can decide the download host when the manifest
        // URL is not on one of the known hosts.
        var baseUrl = await ResolvePatchSessionBaseUrlAsync(settings.ManifestUrl, manifest, ct);

        // Only changes the status text. NeedsBootstrapInstall hashes files without the cache, and
        // the real work list still comes from ScanAndVerifyAsync below.
        if (NeedsBootstrapInstall(installDir, settings, manifest))
        {
            progress.Report(new PatchProgress { Status = "Instalando cliente completo (descarga inicial)...", Percent = 0 });
        }

        // File name of the running executable, with a fixed fallback when ProcessPath is null;
        // files with this name are left out of tier totals, the scan and the downloads.
        var selfName = Path.GetFileName(Environment.ProcessPath ?? "WelleNix.exe");

        // Self-update runs only when no switch disables it, the manifest carries a Patcher entry,
        // and that entry's path equals this executable's file name, compared case-insensitively.
        if (!IsSelfUpdateDisabled() &&
            manifest.Patcher != null &&
            string.Equals(manifest.Patcher.Path, selfName, StringComparison.OrdinalIgnoreCase))
        {
            var selfPath = Environment.ProcessPath ?? Path.Combine(installDir, selfName);
            // Compares size and SHA-256 of the running executable with the Patcher entry; any
            // difference triggers the update path.
            if (!LocalFileMatches(selfPath, manifest.Patcher))
            {
                LauncherLog.Info("self_update", "mismatch sha_manifest=" + manifest.Patcher.Sha256);
                progress.Report(new PatchProgress { Status = "Descargando nuevo patcher...", Percent = 2 });
                // Downloads the new launcher next to the current one and starts it with the
                // replace arguments; it throws if that process exits within half a second.
                await SelfUpdateAsync(baseUrl, manifest.Patcher, selfPath, ct);
                progress.Report(new PatchProgress
                {
                    Status = "Actualizando launcher...",
                    Percent = 100,
                    Done = true,
                    Success = true
                });
                try
                {
                    // Pause so the final "done" report can reach the UI before the process ends;
                    // CancellationToken.None means a cancel cannot shorten it.
                    await Task.Delay(1200, CancellationToken.None);
                }
                catch
                {
                }

                // Ending the process lets the started launcher swap the executable; the return
                // after it is never reached.
                Environment.Exit(0);
                return;
            }

            LauncherLog.Info("self_update", "match sha=" + manifest.Patcher.Sha256);
        }

        // Totals come from the manifest and not from the scan, so every tier's total is fixed
        // before any file is checked.
        var tierTotals = ComputeTierTotals(manifest, selfName);
        var verifyCache = VerifyCache.Load(installDir);
        var (state, toUpdate) = await ScanAndVerifyAsync(manifest, installDir, selfName, tierTotals, forceRepairAll, verifyCache, progress, ct);

        var tier1Playable = state.IsTierComplete(1);
        // Nothing to fetch: save the cache, write the version tag and report completion with done
        // equal to totals for every tier.
        if (toUpdate.Count == 0)
        {
            verifyCache.SaveIfDirty(installDir);
            PatchTagFile.Write(installDir, manifest.VersionTag);
            progress.Report(new PatchProgress
            {
                Status = "Cliente actualizado.",
                Percent = 100,
                TierBytesTotal = tierTotals,
                TierBytesDone = tierTotals,
                Tier1Playable = true,
                Done = true,
                Success = true
            });
            return;
        }

        // When the scan already found tier 1 complete, the version tag is written before the
        // higher tiers finish downloading, and the UI learns the client is playable right away.
        if (tier1Playable)
        {
            PatchTagFile.Write(installDir, manifest.VersionTag);
            progress.Report(BuildTierProgress(
                state,
                tierTotals,
                inProgress: null,
                inProgressBytes: 0,
                filePct: 0,
                fileCount: toUpdate.Count,
                bps: 0,
                tier1Playable: true,
                status: "Tier1 listo"));
        }

        // Sorted by normalized tier, then by path. The lambdas below start in this order, so lower
        // tiers ask for a download slot first.
        var ordered = toUpdate
            .OrderBy(e => NormalizeTier(e.Tier))
            .ThenBy(e => e.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        long doneBytes = 0;
        var completedFiles = 0;
        // ToDictionary throws if two entries share a path under case-insensitive comparison.
        var entryByPath = ordered.ToDictionary(e => e.Path, StringComparer.OrdinalIgnoreCase);
        // Bytes written so far for each file currently downloading. The speed and tier snapshots
        // read it together with doneBytes.
        var inflightBytes = new System.Collections.Concurrent.ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Guards the throttling and speed fields and the tier-1 flags, which several concurrent
        // downloads update.
        var progressLock = new object();
        var speedWatch = Stopwatch.StartNew();
        var lastProgressAt = speedWatch.Elapsed;
        long lastSpeedBytes = 0;
        var lastSpeedAt = speedWatch.Elapsed;
        var tier1Announced = tier1Playable;

        // Caps active transfers at DownloadConcurrency. Directory creation and URL building happen
        // before a slot is taken.
        var downloadSlots = new SemaphoreSlim(DownloadConcurrency, DownloadConcurrency);
        var verifyCacheLock = new object();

        try
        {
            await Task.WhenAll(ordered.Select(async entry =>
            {
            ct.ThrowIfCancellationRequested();

            // The directory is created here as well as in DownloadFileAsync, so the path exists
            // before the task waits for a slot.
            var local = LocalPathForEntry(installDir, entry);
            var directory = Path.GetDirectoryName(local);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var url = GetDownloadUrl(baseUrl, entry);
            // The file is entered with zero bytes so snapshots see it before its first chunk
            // arrives.
            inflightBytes[entry.Path] = 0;
            long lastReportedFileDone = -1;

            // Progress callback for this entry. The byte count is clamped to the entry size and
            // the lock is taken. Reports come at most every ProgressMinIntervalSec unless the file
            // has just finished. Speed is worked out from finished plus in-flight bytes, and the
            // overall percent stays at 99 or below until the final report.
            void UpdateProgress(long fileDone)
            {
                var clamped = entry.Size > 0 ? Math.Min(fileDone, entry.Size) : fileDone;
                inflightBytes[entry.Path] = clamped;
                lock (progressLock)
                {
                    var now = speedWatch.Elapsed;
                    // Throttled events return early, but inflightBytes was already updated above,
                    // so the next report that does go out includes these bytes. A zero-size entry
                    // is never throttled, because clamped is never below its size.
                    if ((now - lastProgressAt).TotalSeconds < ProgressMinIntervalSec && clamped < entry.Size)
                    {
                        return;
                    }

                    lastProgressAt = now;

                    double bps = 0;
                    var elapsedSec = (now - lastSpeedAt).TotalSeconds;
                    // Speed is recomputed only after at least one interval; other reports carry 0.
                    // Example: 3,000,000 bytes more over 0.5 s gives 6,000,000 bytes per second.
                    if (elapsedSec >= ProgressMinIntervalSec)
                    {
                        long inflight = 0;
                        foreach (var v in inflightBytes.Values)
                        {
                            inflight += v;
                        }

                        var totalNow = Interlocked.Read(ref doneBytes) + inflight;
                        bps = (totalNow - lastSpeedBytes) / elapsedSec;
                        lastSpeedBytes = totalNow;
                        lastSpeedAt = now;
                    }

                    lastReportedFileDone = clamped;

                    // Pairs each in-flight byte count with its entry so the state can credit
                    // partial bytes to the right tier.
                    var inflightSnapshot = inflightBytes
                        .Where(kv => entryByPath.ContainsKey(kv.Key))
                        .Select(kv => (Entry: entryByPath[kv.Key], kv.Value));
                    var snapshot = state.SnapshotTierDoneInflight(inflightSnapshot);
                    var tierGlobal = tierTotals.Sum();
                    var tierDoneGlobal = snapshot.Sum();
                    // Integer percent of all tier bytes, capped at 99. For example, 425 of 1000
                    // bytes gives 42, so 100 only comes from the completion report.
                    int pct = tierGlobal == 0 ? 0 : Math.Min(99, (int)(tierDoneGlobal * 100 / tierGlobal));
                    var filePct = entry.Size > 0 ? (int)(clamped * 100 / entry.Size) : 0;
                    var done = Volatile.Read(ref completedFiles);
                    // Tier-2 or tier-3 downloads may show the client as playable once tier 1 was
                    // already complete; otherwise the state decides.
                    var playable = state.IsTierComplete(1) ||
                                   (NormalizeTier(entry.Tier) > 1 && tier1Playable);

                    progress.Report(new PatchProgress
                    {
                        Status = $"Descargando ({done}/{ordered.Count}): {entry.Path}",
                        Percent = pct,
                        FilePercent = filePct,
                        CurrentFilePath = entry.Path,
                        CurrentFileBytesDone = clamped,
                        CurrentFileBytesTotal = entry.Size,
                        FileIndex = done + 1,
                        FileCount = ordered.Count,
                        BytesPerSecond = bps,
                        TierBytesTotal = tierTotals,
                        TierBytesDone = snapshot,
                        Tier1Playable = playable
                    });
                }
            }

            // The slot is held only for the transfer itself; the cache update and the tier
            // bookkeeping below run after it is released.
            await downloadSlots.WaitAsync(ct);
            try
            {
                UpdateProgress(0);
                await DownloadFileAsync(url, local, entry, UpdateProgress, ct);
                // Throttling, or a file found already complete on disk, can leave the last report
                // below the full size, so one final full-size report is forced.
                if (lastReportedFileDone < entry.Size)
                {
                    UpdateProgress(entry.Size);
                }
            }
            finally
            {
                // Released even when the download throws; the exception then comes out of
                // Task.WhenAll and skips the saves after it.
                downloadSlots.Release();
            }

            // The entry's bytes move out of the in-flight map here and into doneBytes and the
            // state below, so later snapshots do not count them twice.
            inflightBytes.TryRemove(entry.Path, out _);
            // Several downloads can finish at the same time, so cache writes go through a single
            // lock.
            lock (verifyCacheLock)
            {
                verifyCache.RecordVerifiedFile(entry.Path, local, entry.Sha256);
            }

            state.MarkVerified(entry);
            Interlocked.Add(ref doneBytes, entry.Size);
            var done = Interlocked.Increment(ref completedFiles);

            lock (progressLock)
            {
                // The first task to see tier 1 complete does the announcement once, under
                // progressLock: it writes the version tag and sends a "Tier1 listo" report.
                if (!tier1Announced && state.IsTierComplete(1))
                {
                    tier1Announced = true;
                    tier1Playable = true;
                    PatchTagFile.Write(installDir, manifest.VersionTag);
                    var snapshot = state.SnapshotTierDone(null, 0);
                    var tierGlobal = tierTotals.Sum();
                    var tierDoneGlobal = snapshot.Sum();
                    // Unlike UpdateProgress, this percent is not capped at 99.
                    var pct = tierGlobal == 0 ? 0 : (int)(tierDoneGlobal * 100 / tierGlobal);
                    progress.Report(new PatchProgress
                    {
                        Status = "Tier1 listo",
                        Percent = pct,
                        TierBytesTotal = tierTotals,
                        TierBytesDone = snapshot,
                        Tier1Playable = true,
                        FileIndex = done,
                        FileCount = ordered.Count
                    });
                }
            }
        }));

        // Reached only when every download succeeded, so this cache save and tag write reflect a
        // complete update.
        verifyCache.SaveIfDirty(installDir);
        PatchTagFile.Write(installDir, manifest.VersionTag);
        progress.Report(new PatchProgress
        {
            Status = "Cliente actualizado.",
            Percent = 100,
            TierBytesTotal = tierTotals,
            TierBytesDone = tierTotals,
            Tier1Playable = true,
            Done = true,
            Success = true
        });
        }
        finally
        {
            // The semaphore is disposed only after Task.WhenAll has finished or thrown, so no task
            // is still waiting on it.
            downloadSlots.Dispose();
        }
    }

    /// <summary>
    /// Maps any tier outside 1 to 3 onto 3. Tiers 0, -1 or 7 all count as tier 3, which keeps tier
    /// - 1 a valid index into three-element arrays.
    /// </summary>
    internal static int NormalizeTier(int tier)
    {
        if (tier is < 1 or > 3)
        {
            return 3;
        }

        return tier;
    }

    /// <summary>
    /// Total bytes per tier, same basis BuildTierProgress uses (bar at 100% when the update finishes).
    /// </summary>
    private static long[] ComputeTierTotals(PatchManifest manifest, string selfName)
    {
        var totals = new long[3];
        foreach (var entry in manifest.Files)
        {
            if (string.Equals(entry.Path, selfName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            totals[NormalizeTier(entry.Tier) - 1] += entry.Size;
        }

        return totals;
    }

    /// <summary>
    /// Builds a tier-based report from the state's done bytes plus an optional partial file.
    /// Percent is done over total across all tiers, truncated and without the 99 cap.
    /// </summary>
    private static PatchProgress BuildTierProgress(
        PatchFileState state,
        long[] tierTotals,
        FileEntry? inProgress,
        long inProgressBytes,
        int filePct,
        int fileCount,
        double bps,
        bool tier1Playable,
        string status)
    {
        var doneSnapshot = state.SnapshotTierDone(inProgress, inProgressBytes);
        var tierGlobal = tierTotals.Sum();
        var doneGlobal = doneSnapshot.Sum();
        var pct = tierGlobal == 0 ? 0 : (int)(doneGlobal * 100 / tierGlobal);

        return new PatchProgress
        {
            Status = status,
            Percent = pct,
            FilePercent = filePct,
            TierBytesTotal = tierTotals,
            TierBytesDone = doneSnapshot,
            Tier1Playable = tier1Playable,
            FileCount = fileCount,
            BytesPerSecond = bps
        };
    }

    /// <summary>
    /// Any one of three switches turns self-update off: the environment variable set to exactly
    /// "1", the flag text anywhere in the command line (case-insensitive), or a marker file in the
    /// executable's directory.
    /// </summary>
    private static bool IsSelfUpdateDisabled()
    {
        var env = Environment.GetEnvironmentVariable("WELLENIX_NO_SELF_UPDATE");
        if (string.Equals(env, "1", StringComparison.Ordinal))
        {
            return true;
        }

        if (Environment.CommandLine.Contains("--no-self-update", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(processPath))
        {
            var dir = Path.GetDirectoryName(processPath);
            if (!string.IsNullOrEmpty(dir) &&
                File.Exists(Path.Combine(dir, "no-self-update.txt")))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Downloads the Patcher entry to "&lt;path&gt;.new" under the install directory, removes any
    /// leftover update batch file, and starts the staged executable with "--replace &lt;pid&gt;
    /// &lt;path&gt;" so it can take over once this process exits.
    /// </summary>
    private static async Task SelfUpdateAsync(string baseUrl, FileEntry patcherEntry, string selfPath, CancellationToken ct)
    {
        var installDir = Path.GetDirectoryName(selfPath) ?? AppContext.BaseDirectory;
        var staging = InstallPaths.ResolveUnderInstall(installDir, patcherEntry.Path + ".new");
        var url = GetDownloadUrl(baseUrl, patcherEntry);

        // Goes through the normal download path, so the staged file is hash-checked before being
        // committed; no progress callback is passed.
        await DownloadFileAsync(url, staging, patcherEntry, null, ct);

        var cleanupBat = Path.Combine(installDir, "_patcher_update.bat");
        if (File.Exists(cleanupBat))
        {
            try
            {
                // A batch file that cannot be deleted is ignored; the update goes ahead
                // regardless.
                File.Delete(cleanupBat);
            }
            catch
            {
            }
        }

        var pid = Environment.ProcessId;
        var fullSelf = Path.GetFullPath(selfPath);
        // The path is quoted only when it contains a space, so it reaches the new process as one
        // argument.
        var quotedSelf = fullSelf.Contains(' ') ? $"\"{fullSelf}\"" : fullSelf;
        // Launcher nuevo recibe --replace <pid> <ruta> y sustituye el .exe cuando el padre cierra, sin cmd/bat.
        var replaceInfo = new ProcessStartInfo
        {
            FileName = staging,
            Arguments = $"--replace {pid} {quotedSelf}",
            WorkingDirectory = installDir,
            UseShellExecute = false
        };
        using var starter = Process.Start(replaceInfo)
            ?? throw new InvalidOperationException("No se pudo iniciar la actualización del launcher.");
        // The new launcher is expected to keep running while it waits for this PID. If it exits
        // within 500 ms, the replacement is treated as failed and an exception is thrown.
        if (starter.WaitForExit(500))
        {
            throw new InvalidOperationException("El launcher nuevo se cerró al arrancar y no se ha sustituido.");
        }
    }

    /// <summary>
    /// Walks down AggregateException layers through their first inner exception. If the message
    /// left is the generic aggregate text and there is an inner exception, it recurses into it.
    /// Example: an aggregate wrapping an HttpRequestException returns that request error's message.
    /// </summary>
    internal static string UserVisibleError(Exception ex)
    {
        var inner = ex;
        while (inner is AggregateException aggregate)
        {
            var next = aggregate.InnerExceptions.Count > 0
                ? aggregate.InnerExceptions[0]
                : aggregate.InnerException;
            // Stops when there is no inner exception, or when an aggregate refers to itself, which
            // prevents an endless loop.
            if (next is null || ReferenceEquals(next, inner))
            {
                break;
            }

            inner = next;
        }

        if (inner.InnerException is not null &&
            inner.Message.Contains("One or more errors occurred", StringComparison.Ordinal))
        {
            return UserVisibleError(inner.InnerException);
        }

        return inner.Message;
    }

    /// <summary>
    /// Checks the Patcher entry and every file entry; the first unsafe path or download path throws
    /// before any local path is built.
    /// </summary>
    private static void ValidateManifestPaths(PatchManifest manifest)
    {
        if (manifest.Patcher != null)
        {
            ValidateEntryPaths(manifest.Patcher);
        }

        foreach (var entry in manifest.Files)
        {
            ValidateEntryPaths(entry);
        }
    }

    private static void ValidateEntryPaths(FileEntry entry)
    {
        InstallPaths.EnsureSafeRelative(entry.Path, "path");
        if (entry.DownloadPath != null)
        {
            InstallPaths.EnsureSafeRelative(entry.DownloadPath, "downloadPath");
        }
    }

    /// <summary>
    /// Every local target is resolved through InstallPaths, against the same install root the
    /// manifest paths were validated for.
    /// </summary>
    private static string LocalPathForEntry(string installDir, FileEntry entry) =>
        InstallPaths.ResolveUnderInstall(installDir, entry.Path);

    /// <summary>
    /// Returns null on any failure: URL resolution, HTTP or JSON. For the known patch hosts the
    /// news base is chosen by the CDN probe; otherwise it is the manifest URL's directory.
    /// </summary>
    public static async Task<NewsFeed?> TryFetchNewsAsync(string manifestUrl, CancellationToken ct)
    {
        try
        {
            var baseUrl = IsAuraPatchHost(manifestUrl)
                ? await ResolveBaseUrlAsync(ct)
                : DeriveBaseUrl(manifestUrl);
            var url = CombineUrl(baseUrl, "news.json");
            var json = await Http.GetStringAsync(url, ct);
            return JsonSerializer.Deserialize<NewsFeed>(json, NewsJsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// News JSON property names match regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions NewsJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Probes the CDN's manifest.json and returns the CDN base on success, otherwise the fallback
    /// base; both outcomes are logged.
    /// </summary>
    public static async Task<string> ResolveBaseUrlAsync(CancellationToken ct)
    {
        if (await ProbeCdnAsync(CdnBaseUrl, ct))
        {
            LauncherLog.Info("patch_base", "cdn_ok: " + CdnBaseUrl);
            return CdnBaseUrl;
        }

        LauncherLog.Info("patch_base", "cdn_fail_fallback: " + FallbackBaseUrl);
        return FallbackBaseUrl;
    }

    /// <summary>
    /// Known patch hosts, in either the settings URL or the manifest's BaseUrl, go through the CDN
    /// probe. Otherwise a non-blank manifest BaseUrl wins, and failing that the manifest URL's
    /// directory is used.
    /// </summary>
    private static async Task<string> ResolvePatchSessionBaseUrlAsync(
        string manifestUrl,
        PatchManifest manifest,
        CancellationToken ct)
    {
        if (IsAuraPatchHost(manifestUrl) || IsAuraPatchHost(manifest.BaseUrl))
        {
            return await ResolveBaseUrlAsync(ct);
        }

        return string.IsNullOrWhiteSpace(manifest.BaseUrl)
            ? DeriveBaseUrl(manifestUrl)
            : manifest.BaseUrl;
    }

    /// <summary>
    /// Retries once from the fallback host's manifest.json, and only when the original URL points
    /// at the CDN; the exception filter lets other failures propagate untouched, and a failure of
    /// the retry propagates too.
    /// </summary>
    private static async Task<PatchManifest> FetchManifestWithAuraFallbackAsync(
        string manifestUrl,
        CancellationToken ct)
    {
        try
        {
            return await FetchManifestAsync(manifestUrl, ct);
        }
        catch (Exception ex) when (ManifestUrlPointsToCdn(manifestUrl))
        {
            LauncherLog.Info("manifest_fetch", "cdn manifest failed (" + ex.Message + "), retry apex");
            var apexUrl = CombineUrl(FallbackBaseUrl, "manifest.json");
            return await FetchManifestAsync(apexUrl, ct);
        }
    }

    /// <summary>
    /// Sends a HEAD request to manifest.json. A 405 or 501 reply is retried as a GET that reads
    /// headers only. Any exception, including the caller cancelling or the probe timing out, is
    /// reported as false rather than thrown.
    /// </summary>
    private static async Task<bool> ProbeCdnAsync(string baseUrl, CancellationToken ct)
    {
        var probeUrl = CombineUrl(baseUrl, "manifest.json");

        try
        {
            using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            probeCts.CancelAfter(CdnProbeTimeout);

            // A dedicated client, so the short probe timeout does not affect the shared 30-minute
            // client.
            using var client = new HttpClient { Timeout = CdnProbeTimeout };
            using var headRequest = new HttpRequestMessage(HttpMethod.Head, probeUrl);
            using var headResponse = await client.SendAsync(headRequest, probeCts.Token);
            if (headResponse.IsSuccessStatusCode)
            {
                return true;
            }

            if (headResponse.StatusCode is System.Net.HttpStatusCode.MethodNotAllowed or System.Net.HttpStatusCode.NotImplemented)
            {
                using var getResponse = await client.GetAsync(
                    probeUrl,
                    HttpCompletionOption.ResponseHeadersRead,
                    probeCts.Token);
                return getResponse.IsSuccessStatusCode;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Exact host comparison against the fallback and CDN host names; other subdomains, blank
    /// strings and relative or unparsable URLs give false.
    /// </summary>
    private static bool IsAuraPatchHost(string url)
    {
        if (string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        return uri.Host.Equals("gameserver.example", StringComparison.OrdinalIgnoreCase) ||
               uri.Host.Equals("patch.gameserver.example", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the host is the CDN host, or when the URL's directory starts with CdnBaseUrl;
    /// unparsable URLs give false.
    /// </summary>
    private static bool ManifestUrlPointsToCdn(string manifestUrl)
    {
        if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Host.Equals("patch.gameserver.example", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return DeriveBaseUrl(manifestUrl).StartsWith(CdnBaseUrl, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsGzipEncoded(FileEntry entry) =>
        string.Equals(entry.Encoding, "gzip", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Picks the server-side path. Plain entries use Path. Gzip entries use DownloadPath when set,
    /// otherwise Path with ".gz" appended, so "data/a.bin" becomes "data/a.bin.gz". Each choice is
    /// checked with EnsureSafeRelative again.
    /// </summary>
    private static string GetDownloadRelativePath(FileEntry entry)
    {
        if (!IsGzipEncoded(entry))
        {
            InstallPaths.EnsureSafeRelative(entry.Path, "path");
            return entry.Path;
        }

        if (entry.DownloadPath != null)
        {
            InstallPaths.EnsureSafeRelative(entry.DownloadPath, "downloadPath");
            return entry.DownloadPath;
        }

        InstallPaths.EnsureSafeRelative(entry.Path, "path");
        return entry.Path + ".gz";
    }

    private static string GetDownloadUrl(string baseUrl, FileEntry entry) =>
        CombineUrl(baseUrl, GetDownloadRelativePath(entry));

    /// <summary>
    /// Scales compressed bytes to the uncompressed size so progress stays in entry units. Example:
    /// CompressedSize 40, Size 100 and 10 compressed bytes written gives 25. The result is capped
    /// at Size, and is 0 when either size is unknown.
    /// </summary>
    private static long MapGzipDownloadProgress(long writtenCompressed, FileEntry expected)
    {
        if (expected.CompressedSize <= 0 || expected.Size <= 0)
        {
            return 0;
        }

        return Math.Min(expected.Size, writtenCompressed * expected.Size / expected.CompressedSize);
    }

    /// <summary>
    /// Removes both temporary files for a gzip entry, each with lock retries.
    /// </summary>
    private static void CleanupGzipTemps(string temp, string gzTemp)
    {
        TryIoWithRetry(() =>
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }, temp);

        TryIoWithRetry(() =>
        {
            if (File.Exists(gzTemp))
            {
                File.Delete(gzTemp);
            }
        }, gzTemp);
    }

    /// <summary>
    /// Gzip entries are handed off at once. Plain entries resume into "&lt;dest&gt;.part", are
    /// hashed, and are committed only on a match, so dest never holds an unverified file.
    /// </summary>
    private static async Task DownloadFileAsync(
        string url,
        string dest,
        FileEntry expected,
        Action<long>? onBytes,
        CancellationToken ct)
    {
        if (IsGzipEncoded(expected))
        {
            await DownloadFileGzipAsync(url, dest, expected, onBytes, ct);
            return;
        }

        var temp = dest + ".part";
        var directory = Path.GetDirectoryName(dest);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        long offset = 0;
        if (File.Exists(temp))
        {
            var part = new FileInfo(temp);
            // A partial file longer than expected cannot be resumed; it is deleted and offset
            // stays 0.
            if (part.Length > expected.Size)
            {
                TryIoWithRetry(() => File.Delete(temp), temp);
            }
            else
            {
                // A partial file that is already complete and correct is committed without any
                // network request.
                if (part.Length == expected.Size && LocalFileMatches(temp, expected))
                {
                    FileReplace.CommitVerified(temp, dest, expected.Sha256);
                    onBytes?.Invoke(expected.Size);
                    return;
                }

                // Otherwise the partial file's length becomes the Range start.
                offset = part.Length;
            }
        }

        // Checked after the partial file, so a valid leftover ".part" is committed even when dest
        // also exists.
        if (File.Exists(dest) && LocalFileMatches(dest, expected))
        {
            onBytes?.Invoke(expected.Size);
            return;
        }

        await DownloadWithResumeAsync(url, temp, offset, expected, onBytes, ct);
        // On a hash mismatch the partial file is deleted, so the next attempt starts from zero
        // instead of resuming bad bytes.
        if (!LocalFileMatches(temp, expected))
        {
            TryIoWithRetry(() =>
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }, temp);

            var ex = new InvalidOperationException($"Hash incorrecto tras descargar: {expected.Path}");
            LauncherLog.Error("descarga", ex);
            throw ex;
        }

        FileReplace.CommitVerified(temp, dest, expected.Sha256);
    }

    /// <summary>
    /// Skips work when dest or the inflated ".part" already matches. It then resumes or reuses the
    /// compressed "&lt;dest&gt;.gz.part", checks its length against CompressedSize when known,
    /// inflates it into ".part", hashes and commits. Lock failures keep a valid ".part" for a later
    /// commit; any other failure clears both temporaries.
    /// </summary>
    private static async Task DownloadFileGzipAsync(
        string url,
        string dest,
        FileEntry expected,
        Action<long>? onBytes,
        CancellationToken ct)
    {
        var temp = dest + ".part";
        var gzTemp = dest + ".gz.part";

        var directory = Path.GetDirectoryName(dest);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        if (File.Exists(dest) && LocalFileMatches(dest, expected))
        {
            onBytes?.Invoke(expected.Size);
            return;
        }

        // A verified inflated file from an earlier run is committed, and its compressed source is
        // then no longer needed.
        if (File.Exists(temp) && LocalFileMatches(temp, expected))
        {
            FileReplace.CommitVerified(temp, dest, expected.Sha256);
            TryIoWithRetry(() =>
            {
                if (File.Exists(gzTemp))
                {
                    File.Delete(gzTemp);
                }
            }, gzTemp);

            onBytes?.Invoke(expected.Size);
            return;
        }

        var compressedSize = expected.CompressedSize;
        var gzipDownloadComplete = false;

        long gzOffset = 0;
        if (File.Exists(gzTemp))
        {
            var gzPart = new FileInfo(gzTemp);
            // Three cases when CompressedSize is known: too long means delete and restart, exact
            // length means skip the download, shorter means resume. With an unknown size the file
            // always resumes from its length.
            if (compressedSize > 0 && gzPart.Length > compressedSize)
            {
                TryIoWithRetry(() => File.Delete(gzTemp), gzTemp);
            }
            else if (compressedSize > 0 && gzPart.Length == compressedSize)
            {
                gzipDownloadComplete = true;
            }
            else
            {
                gzOffset = gzPart.Length;
            }
        }

        if (!gzipDownloadComplete)
        {
            // A fresh compressed download makes any old inflated ".part" stale, so it is removed.
            if (gzOffset == 0 && File.Exists(temp))
            {
                TryIoWithRetry(() => File.Delete(temp), temp);
            }

            // Both callbacks are passed; WriteResponseToPartAsync prefers the second, so the
            // caller sees compressed bytes mapped into uncompressed units.
            await DownloadWithResumeAsync(url, gzTemp, gzOffset, expected, onBytes, ct, writtenCompressed =>
                onBytes?.Invoke(MapGzipDownloadProgress(writtenCompressed, expected)));

            // The length check only happens when the manifest gives CompressedSize; otherwise a
            // short file is caught by the hash after inflating.
            if (compressedSize > 0)
            {
                var gzActual = new FileInfo(gzTemp).Length;
                if (gzActual != compressedSize)
                {
                    CleanupGzipTemps(temp, gzTemp);
                    var ex = new InvalidOperationException(
                        $"Tamaño gzip incorrecto tras descargar: {expected.Path} ({gzActual} != {compressedSize})");
                    LauncherLog.Error("descarga", ex);
                    throw ex;
                }
            }
        }

        try
        {
            await DecompressGzipToPartAsync(gzTemp, temp, expected, onBytes, ct);

            if (!LocalFileMatches(temp, expected))
            {
                CleanupGzipTemps(temp, gzTemp);
                var ex = new InvalidOperationException($"Hash incorrecto tras descomprimir: {expected.Path}");
                LauncherLog.Error("descarga", ex);
                throw ex;
            }

            FileReplace.CommitVerified(temp, dest, expected.Sha256);

            TryIoWithRetry(() =>
            {
                if (File.Exists(gzTemp))
                {
                    File.Delete(gzTemp);
                }
            }, gzTemp);
        }
        catch (Exception ex) when (
            IsCommitLockFailure(ex) && File.Exists(temp) && LocalFileMatches(temp, expected))
        {
            throw;
        }
        catch
        {
            CleanupGzipTemps(temp, gzTemp);
            throw;
        }
    }

    /// <summary>
    /// True if the exception or any exception in its inner chain is an IOException or an
    /// UnauthorizedAccessException.
    /// </summary>
    private static bool IsCommitLockFailure(Exception ex)
    {
        for (var current = ex; current != null; current = current.InnerException)
        {
            if (current is IOException || current is UnauthorizedAccessException)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Always inflates from the start of the compressed file into a freshly created ".part".
    /// Progress is reported once, as the full size, after the streams close.
    /// </summary>
    private static async Task DecompressGzipToPartAsync(
        string gzPath,
        string tempPath,
        FileEntry expected,
        Action<long>? onBytes,
        CancellationToken ct)
    {
        if (File.Exists(tempPath))
        {
            TryIoWithRetry(() => File.Delete(tempPath), tempPath);
        }

        var buffer = ArrayPool<byte>.Shared.Rent(GzipIoBufferSize);

        try
        {
            using var gzFile = new FileStream(
                gzPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                GzipIoBufferSize,
                FileOptions.SequentialScan);

            using var gzip = new GZipStream(gzFile, CompressionMode.Decompress);

            using var outFile = new FileStream(
                tempPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.Read,
                GzipIoBufferSize);

            int read;
            // Rented arrays can be larger than requested, so reads are limited to
            // GzipIoBufferSize.
            while ((read = await gzip.ReadAsync(buffer.AsMemory(0, GzipIoBufferSize), ct)) > 0)
            {
                await outFile.WriteAsync(buffer.AsMemory(0, read), ct);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        onBytes?.Invoke(expected.Size);
    }

    /// <summary>
    /// Runs the action and retries only on IOException or UnauthorizedAccessException, sleeping on
    /// the calling thread between attempts. Other exceptions pass through at once. After the last
    /// failure it logs and throws an IOException whose message comes from FileReplace and whose
    /// inner exception is the last error.
    /// </summary>
    private static void TryIoWithRetry(Action action, string pathForMessage)
    {
        var delayMs = IoRetryInitialDelayMs;
        Exception? last = null;

        for (var attempt = 1; attempt <= IoRetryAttempts; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                last = ex;
                if (attempt >= IoRetryAttempts)
                {
                    break;
                }

                Thread.Sleep(delayMs);
                delayMs = Math.Min(delayMs * 2, IoRetryMaxDelayMs);
            }
        }

        var ioEx = new IOException(FileReplace.BuildLockedMessage(pathForMessage), last);
        LauncherLog.Error("descarga", ioEx);
        throw ioEx;
    }

    /// <summary>
    /// Sends a GET with a Range from offset when resuming. A 416 reply deletes the partial file and
    /// restarts once from zero, and that call cannot hit this branch again. A success other than
    /// 206 means the server sent the whole body, so the file is rewritten from the start. Other
    /// failure codes throw from EnsureSuccessStatusCode.
    /// </summary>
    private static async Task DownloadWithResumeAsync(
        string url,
        string temp,
        long offset,
        FileEntry expected,
        Action<long>? onBytes,
        CancellationToken ct,
        Action<long>? progressBytes = null)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (offset > 0)
        {
            req.Headers.Range = new RangeHeaderValue(offset, null);
        }

        using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

        if (offset > 0 && resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }

            await DownloadWithResumeAsync(url, temp, 0, expected, onBytes, ct, progressBytes);
            return;
        }

        var bytesBefore = offset;
        if (offset > 0 && resp.IsSuccessStatusCode && resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }

            bytesBefore = 0;
        }

        resp.EnsureSuccessStatusCode();
        await WriteResponseToPartAsync(resp, temp, bytesBefore, expected, onBytes, ct, progressBytes);
    }

    /// <summary>
    /// Appends when resuming, otherwise truncates. written starts at offset, so callbacks receive
    /// cumulative totals. Reports through progressBytes go out on every chunk and are throttled
    /// later in the caller. Reports through onBytes come at most every ProgressMinIntervalSec, plus
    /// once the expected size is reached. One last report follows the loop whenever any bytes
    /// exist.
    /// </summary>
    private static async Task WriteResponseToPartAsync(
        HttpResponseMessage resp,
        string temp,
        long offset,
        FileEntry expected,
        Action<long>? onBytes,
        CancellationToken ct,
        Action<long>? progressBytes = null)
    {
        using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var file = new FileStream(
            temp,
            offset > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.Read,
            IoBufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        if (offset > 0)
        {
            file.Seek(offset, SeekOrigin.Begin);
        }

        var buffer = ArrayPool<byte>.Shared.Rent(IoBufferSize);

        try
        {
            long written = offset;
            int read;
            var progressWatch = Stopwatch.StartNew();
            var lastReportAt = progressWatch.Elapsed;
            var report = progressBytes ?? onBytes;
            // A null value disables the time throttle; expected.Size as the value forces a report
            // once the plain download reaches its full length.
            long? reportCompleteAt = progressBytes != null ? null : expected.Size;

            while ((read = await stream.ReadAsync(buffer.AsMemory(0, IoBufferSize), ct)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct);
                written += read;
                if (report != null)
                {
                    var now = progressWatch.Elapsed;
                    if (!reportCompleteAt.HasValue ||
                        written >= reportCompleteAt.Value ||
                        (now - lastReportAt).TotalSeconds >= ProgressMinIntervalSec)
                    {
                        report(written);
                        lastReportAt = now;
                    }
                }
            }

            if (report != null && written > 0)
            {
                report(written);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// True when "pack/root" is missing or when any non-launcher file fails a full hash check,
    /// without the verify cache. The loop stops at the first mismatch.
    /// </summary>
    private static bool NeedsBootstrapInstall(string installDir, PatcherSettings settings, PatchManifest manifest)
    {
        if (!File.Exists(Path.Combine(installDir, "pack", "root")))
        {
            return true;
        }

        var selfName = Path.GetFileName(Environment.ProcessPath ?? "WelleNix.exe");
        foreach (var entry in manifest.Files)
        {
            if (string.Equals(entry.Path, selfName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!LocalFileMatches(LocalPathForEntry(installDir, entry), entry))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only the file name counts, so a preserved name matches in any folder: "cfg/locale.cfg" is
    /// preserved just like "locale.cfg".
    /// </summary>
    private static bool IsPreserveExistingUserFile(string relativePath)
    {
        var fileName = Path.GetFileName(relativePath.Replace('/', Path.DirectorySeparatorChar));
        return PreserveExistingUserFiles.Contains(fileName);
    }

    /// <summary>
    /// A preserved user file that exists always counts as matching, whatever its contents; a
    /// missing one is checked normally and can be downloaded.
    /// </summary>
    public static bool LocalFileMatches(string path, FileEntry entry)
    {
        if (IsPreserveExistingUserFile(entry.Path) && File.Exists(path))
        {
            return true;
        }

        return TryMatchFile(path, entry, null);
    }

    /// <summary>
    /// Returns false for a missing file or a wrong size, without hashing. Next comes the cache fast
    /// path when allowed, and otherwise a full SHA-256 compared case-insensitively. Only a
    /// successful hash is recorded in the cache, so mismatches are re-hashed on every scan.
    /// </summary>
    private static bool TryMatchFile(
        string path,
        FileEntry entry,
        Action<long>? onHashBytes,
        VerifyCache? cache = null,
        bool allowCache = true)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        var info = new FileInfo(path);
        if (info.Length != entry.Size)
        {
            return false;
        }

        if (allowCache && cache != null && cache.TryFastMatch(entry.Path, info, entry.Sha256))
        {
            return true;
        }

        var hash = ComputeSha256(path, onHashBytes);
        if (!string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        cache?.RecordMatch(entry.Path, info, hash);
        return true;
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns lowercase hex. onBytes receives the running
    /// total after each read, for example 262144 and then 524288 for 256 KiB reads.
    /// </summary>
    public static string ComputeSha256(string path, Action<long>? onBytes = null)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(Sha256IoBufferSize);

        try
        {
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                Sha256IoBufferSize,
                FileOptions.SequentialScan);

            long readTotal = 0;
            int read;
            while ((read = stream.Read(buffer, 0, Sha256IoBufferSize)) > 0)
            {
                hasher.AppendData(buffer, 0, read);
                if (onBytes != null)
                {
                    readTotal += read;
                    onBytes(readTotal);
                }
            }

            return Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Checks files one after another, with each full hash run through Task.Run. Preserved user
    /// files that exist are never queued. forceRepairAll skips the cache fast path and queues every
    /// other file even when it matches. Reports are held in pending and sent at most every
    /// VerifyProgressMinIntervalSec, except at the end of each file.
    /// </summary>
    private static async Task<(PatchFileState State, List<FileEntry> ToUpdate)> ScanAndVerifyAsync(
        PatchManifest manifest,
        string installDir,
        string selfName,
        long[] tierTotals,
        bool forceRepairAll,
        VerifyCache verifyCache,
        IProgress<PatchProgress>? progress,
        CancellationToken ct)
    {
        var files = manifest.Files
            .Where(e => !string.Equals(e.Path, selfName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var state = new PatchFileState(manifest, installDir, selfName, tierTotals);
        var toUpdate = new List<FileEntry>();

        if (files.Count == 0)
        {
            return (state, toUpdate);
        }

        // Percent during the scan is based on plain file sizes over all non-launcher entries, not
        // on tier totals.
        var totalBytes = files.Sum(f => f.Size);
        long verifiedBytesBeforeFile = 0;
        var watch = Stopwatch.StartNew();
        var lastReportAt = watch.Elapsed;
        PatchProgress? pending = null;

        // Sends the newest pending report unless it is too soon after the last one; forced calls
        // and reports of a finished file always go out.
        void ReportVerify(bool force)
        {
            if (pending == null)
            {
                return;
            }

            var p = pending;
            var fileComplete = p.CurrentFileBytesDone >= p.CurrentFileBytesTotal && p.CurrentFileBytesTotal > 0;
            if (!force && !fileComplete &&
                (watch.Elapsed - lastReportAt).TotalSeconds < VerifyProgressMinIntervalSec)
            {
                return;
            }

            lastReportAt = watch.Elapsed;
            progress?.Report(p);
        }

        for (var idx = 0; idx < files.Count; idx++)
        {
            ct.ThrowIfCancellationRequested();
            var entry = files[idx];
            var local = LocalPathForEntry(installDir, entry);
            var fileIndex = idx + 1;
            long lastFileBytes = 0;

            // Builds a pending report for this file. Example: with 300 bytes in all, 100 already
            // checked and 50 of a 100-byte file hashed, overall is 150, so 50 percent overall and
            // 50 for the file. A zero-size file shows 100.
            void ReportFile(long fileBytesDone)
            {
                lastFileBytes = fileBytesDone;
                var overall = verifiedBytesBeforeFile +
                    Math.Min(fileBytesDone, entry.Size);
                var pct = totalBytes == 0 ? 0 : (int)(overall * 100 / totalBytes);
                var filePct = entry.Size == 0
                    ? 100
                    : (int)(fileBytesDone * 100 / entry.Size);

                var done = state.SnapshotTierDone(entry, Math.Min(fileBytesDone, entry.Size));

                pending = new PatchProgress
                {
                    Status = StatusVerifyingFiles,
                    Percent = pct,
                    FilePercent = filePct,
                    CurrentFilePath = entry.Path,
                    CurrentFileBytesDone = fileBytesDone,
                    CurrentFileBytesTotal = entry.Size,
                    FileIndex = fileIndex,
                    FileCount = files.Count,
                    TierBytesTotal = tierTotals,
                    TierBytesDone = done
                };
                ReportVerify(force: false);
            }

            ReportFile(0);

            // A preserved file that exists is treated as matching and reported complete without
            // being read.
            var preserveUser = IsPreserveExistingUserFile(entry.Path) && File.Exists(local);
            bool ok;
            if (preserveUser)
            {
                ok = true;
                ReportFile(entry.Size);
            }
            else
            {
                // With forceRepairAll the size check and fast match below are skipped, but
                // TryMatchFile still hashes the file and records a match in the cache.
                var allowCache = !forceRepairAll;
                if (!File.Exists(local))
                {
                    ok = false;
                }
                else if (allowCache)
                {
                    var info = new FileInfo(local);
                    // A size mismatch marks the file for update without hashing.
                    if (info.Length != entry.Size)
                    {
                        ok = false;
                    }
                    else if (verifyCache.TryFastMatch(entry.Path, info, entry.Sha256))
                    {
                        ok = true;
                        if (lastFileBytes < entry.Size)
                        {
                            ReportFile(entry.Size);
                        }
                    }
                    else
                    {
                        ok = await Task.Run(
                            () => TryMatchFile(local, entry, ReportFile, verifyCache, allowCache),
                            ct);
                    }
                }
                else
                {
                    ok = await Task.Run(
                        () => TryMatchFile(local, entry, ReportFile, verifyCache, allowCache),
                        ct);
                }
            }

            state.SetFileMatch(entry, ok);
            // Matching files are queued too when a full repair is forced; preserved user files
            // never are.
            if (!preserveUser && (forceRepairAll || !ok))
            {
                toUpdate.Add(entry);
            }

            verifiedBytesBeforeFile += entry.Size;
            if (lastFileBytes < entry.Size)
            {
                ReportFile(entry.Size);
            }

            // End-of-file report with FilePercent 100 and the state's tier bytes, sent even if the
            // throttle would hold it.
            pending = new PatchProgress
            {
                Status = StatusVerifyingFiles,
                Percent = totalBytes == 0 ? 100 : (int)(verifiedBytesBeforeFile * 100 / totalBytes),
                FilePercent = 100,
                CurrentFilePath = entry.Path,
                CurrentFileBytesDone = entry.Size,
                CurrentFileBytesTotal = entry.Size,
                FileIndex = fileIndex,
                FileCount = files.Count,
                TierBytesTotal = tierTotals,
                TierBytesDone = state.SnapshotTierDone(null, 0)
            };
            ReportVerify(force: true);
        }

        var finalTierDone = state.SnapshotTierDone(null, 0);
        // Closing report sent directly, bypassing the throttle, after the last file.
        progress?.Report(new PatchProgress
        {
            Status = StatusVerifyingFiles,
            Percent = 100,
            FilePercent = 100,
            FileIndex = files.Count,
            FileCount = files.Count,
            TierBytesTotal = tierTotals,
            TierBytesDone = finalTierDone
        });

        return (state, toUpdate);
    }

    /// <summary>
    /// Strips a trailing "manifest.json" and ensures a trailing slash: a URL ending
    /// "/patch/manifest.json" gives one ending "/patch/", and one ending "/x" gives "/x/". An
    /// invalid URL throws UriFormatException.
    /// </summary>
    private static string DeriveBaseUrl(string manifestUrl)
    {
        var uri = new Uri(manifestUrl);
        var absolute = uri.AbsoluteUri;
        if (absolute.EndsWith("/manifest.json", StringComparison.OrdinalIgnoreCase))
        {
            absolute = absolute[..^"manifest.json".Length];
        }

        if (!absolute.EndsWith('/'))
        {
            absolute += "/";
        }

        return absolute;
    }

    /// <summary>
    /// Turns backslashes into slashes, drops empty segments and escapes each segment, so "pack\\My
    /// File.bin" is appended as "pack/My%20File.bin". The base gets a trailing slash if it lacks
    /// one.
    /// </summary>
    private static string CombineUrl(string baseUrl, string relativePath)
    {
        var normalizedBase = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
        var segments = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var encoded = string.Join("/", segments.Select(Uri.EscapeDataString));
        return normalizedBase + encoded;
    }
}
