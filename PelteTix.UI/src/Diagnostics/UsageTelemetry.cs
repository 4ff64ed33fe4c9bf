using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelteTix.Core;

namespace PelteTix.UI.Diagnostics;

/// <summary>
/// Consent-gated, anonymous adoption telemetry (EDU tier only). Captures coarse counters in
/// memory during a session, then writes one small JSON spool file per session.
/// Nothing is captured or written unless <see cref="Enabled"/> was set by a verified edu license.
/// </summary>
/// <remarks>
/// PRIVACY CONTRACT:
///   - Counters ONLY, never values. The whitelist allows increment-by-one event keys, closed
///     categories (feature/grain type), and small size-class labels. No key may ever represent
///     the magnitude or details of anything the user typed.
///   - Never any numeric payload, input value, file path, file name, machine name, or free text.
///   - Capture is hard-gated by <see cref="Enabled"/> at the single increment choke point.
///   - Silent no-op when disabled (personal tiers, or edu without consent).
/// </remarks>
public static class UsageTelemetry
{
    // Session anchors shared by every UsageSessionPayload this instance writes, so repeated
    // spool writes of one session all carry the same session identity.
    private static DateTime _startedUtc;
    /// <summary>
    /// Only set by an enabling Initialize. WriteSpool reads it only while Enabled, so it is never
    /// read unset.
    /// </summary>
    private static string _sessionId;

    // Known-grain-type keys. A fixed mapping, never the raw integer in the key, an unexpected
    // value must still land in a closed, finite set (grain.other).
    private static readonly Dictionary<int, string> GrainKeys = new()
    {
        [1] = "grain.bates",
        [2] = "grain.d",
        [3] = "grain.moonburner",
        [4] = "grain.star",
        [5] = "grain.c_slot",
        [6] = "grain.x_core",
        [7] = "grain.finocyl",
        [8] = "grain.tablet",
        [10] = "grain.cored_end_burner",
        [11] = "grain.custom",
        [12] = "grain.tapered_finocyl",
        [13] = "grain.revolved",
    };

    // Size-class buckets for multi-grain jobs. A closed set of opaque labels, never the raw
    // count, so a histogram of these is itself coarse and not identifying.
    private static readonly string[] GrainCountKeys = { "grains.1", "grains.2_4", "grains.5_9", "grains.10plus" };

    /// <summary>
    /// Read by position in CountSimulationDuration, so the order must match its thresholds.
    /// </summary>
    private static readonly string[] DurationKeys = { "sim.under_1s", "sim.1_5s", "sim.5_30s", "sim.over_30s" };

    // Every key this writer may ever emit. A key outside this set is dropped at the choke
    // point (defense in depth against a future edit introducing a data-bearing key).
    private static readonly HashSet<string> AllowedKeys = BuildAllowedKeys();

    /// <summary>All event keys the whitelist permits, for tests and documentation.</summary>
    public static IReadOnlyCollection<string> KnownKeys => AllowedKeys.ToArray();

    /// <summary>
    /// Called from the AllowedKeys field initializer. Static initializers run in textual order, so
    /// GrainKeys, GrainCountKeys and DurationKeys must stay declared above AllowedKeys, or this
    /// would read null arrays during type initialization.
    /// </summary>
    private static HashSet<string> BuildAllowedKeys()
    {
        var set = new HashSet<string>(StringComparer.Ordinal)
        {
            SimRun, SimCancelled, SimFailed,
            UnitsMetric, UnitsImperial,
            FeatureCharacterize, FeatureNozzleOptimizer, FeatureView3D, FeatureThermo, FeatureErosive,
            FeatureBurnRateData, FeatureReportPdf,
            FeatureImportDxf, FeatureImportSvg, FeatureImportProfileDxf, FeatureImportRic, FeatureExportEng,
            ErrorIo, ErrorParse, ErrorMemory, ErrorOther, GrainOther,
        };
        // Derived keys are added from the same tables the bucketing methods index, so they stay in
        // step. A new public constant, however, must also go in the list above, or its counts are
        // silently dropped.
        foreach (var k in GrainKeys.Values) set.Add(k);
        foreach (var k in GrainCountKeys) set.Add(k);
        foreach (var k in DurationKeys) set.Add(k);
        return set;
    }

    public const string SimRun = "sim.run";
    public const string SimCancelled = "sim.cancelled";
    public const string SimFailed = "sim.failed";

    public const string UnitsMetric = "units.metric";
    public const string UnitsImperial = "units.imperial";

    public const string FeatureCharacterize = "feature.characterize";
    public const string FeatureNozzleOptimizer = "feature.nozzle_optimizer";
    public const string FeatureView3D = "feature.view_3d";
    public const string FeatureThermo = "feature.thermo";
    public const string FeatureErosive = "feature.erosive";
    public const string FeatureBurnRateData = "feature.burn_rate_data";
    public const string FeatureReportPdf = "feature.report_pdf";
    public const string FeatureImportDxf = "feature.import_dxf";
    public const string FeatureImportSvg = "feature.import_svg";
    public const string FeatureImportProfileDxf = "feature.import_profile_dxf";
    public const string FeatureImportRic = "feature.import_ric";
    public const string FeatureExportEng = "feature.export_eng";

    /// <summary>
    /// Private so callers cannot count it directly. It is only reached through CountGrainType for
    /// unmapped values.
    /// </summary>
    private const string GrainOther = "grain.other";

    public const string ErrorIo = "error.io";
    public const string ErrorParse = "error.parse";
    public const string ErrorMemory = "error.memory";
    public const string ErrorOther = "error.other";

    private static readonly object Gate = new();
    private static readonly Dictionary<string, long> Counters = new(StringComparer.Ordinal);

    /// <summary>True only after <see cref="Initialize"/> was told edu. Drives every increment.</summary>
    public static bool Enabled { get; private set; }

    /// <summary>
    /// Set capture state from the license verified at boot. Pass null or non-edu to force off.
    /// Always clears counters, so capture only begins fresh after this call.
    /// </summary>
    public static void Initialize(string? verifiedTier)
    {
        lock (Gate)
        {
            Counters.Clear();
            // Normalize is only reached for a non-empty tier, and only an exact "edu" result
            // enables capture.
            Enabled = !string.IsNullOrEmpty(verifiedTier) && LicenseTier.Normalize(verifiedTier) == "edu";
            if (Enabled)
            {
                // Anchors change only when capture turns on. Each enabling Initialize starts a new
                // session id, and so a new spool file.
                _startedUtc = DateTime.UtcNow;
                _sessionId = Guid.NewGuid().ToString("N");
            }
        }
    }

    /// <summary>Counts and writes silently no-op until the next clean <see cref="Initialize"/>.</summary>
    public static void Disable()
    {
        lock (Gate)
        {
            // Session anchors are left as they are. WriteSpool returns null while disabled anyway.
            Enabled = false;
            Counters.Clear();
        }
    }

    /// <summary>
    /// The single privacy choke point. Silent no-op when disabled, or when the key is not on
    /// the whitelist; otherwise only ever adds a positive whole-event count for a known key.
    /// </summary>
    public static void Count(string key, long amount = 1)
    {
        // Unlocked fast path for the common disabled case. Enabled is checked again under the lock
        // because Disable may run between the two checks. Zero or negative amounts are dropped
        // here, so a counter can never decrease.
        if (!Enabled || amount <= 0 || string.IsNullOrEmpty(key)) return;
        lock (Gate)
        {
            if (!Enabled || !AllowedKeys.Contains(key)) return;
            // A missing key leaves cur at 0, so the first Count stores the amount itself.
            Counters.TryGetValue(key, out var cur);
            Counters[key] = cur + amount;
        }
    }

    /// <summary>Count a known grain type by integer.</summary>
    public static void CountGrainType(int grainType) =>
        Count(GrainKeys.TryGetValue(grainType, out var key) ? key : GrainOther);

    /// <summary>Count a grain count as a coarse size-class bucket, never the raw integer.</summary>
    public static void CountGrainCount(int grains)
    {
        if (grains <= 0) return;
        // Buckets are picked by array position, so the order of GrainCountKeys matters. For
        // example, 1 maps to grains.1, 3 to grains.2_4, 7 to grains.5_9 and 12 to grains.10plus.
        // Zero or negative counts are ignored at the check above.
        Count(grains == 1 ? GrainCountKeys[0]
            : grains <= 4 ? GrainCountKeys[1]
            : grains <= 9 ? GrainCountKeys[2]
            : GrainCountKeys[3]);
    }

    /// <summary>Count a simulation's wall-clock duration as a coarse bucket, never the raw time.</summary>
    public static void CountSimulationDuration(TimeSpan elapsed)
    {
        var seconds = elapsed.TotalSeconds;
        // Lower bounds are inclusive. Exactly 1s counts as sim.1_5s and exactly 30s as
        // sim.over_30s. A negative elapsed time lands in sim.under_1s.
        Count(seconds < 1 ? DurationKeys[0]
            : seconds < 5 ? DurationKeys[1]
            : seconds < 30 ? DurationKeys[2]
            : DurationKeys[3]);
    }

    /// <summary>
    /// Classify an exception into a fixed whitelisted bucket, never its message text, a
    /// message can embed a file path or something the user typed.
    /// </summary>
    public static void CountError(Exception? ex)
    {
        if (ex == null) return;
        // The first matching pattern wins. Subclasses such as FileNotFoundException are
        // IOExceptions and count as error.io.
        var key = ex is IOException or UnauthorizedAccessException ? ErrorIo
            : ex is FormatException or System.Xml.XmlException or JsonException ? ErrorParse
            : ex is OutOfMemoryException ? ErrorMemory
            : ErrorOther;
        Count(key);
    }

    /// <summary>Copy of the in-memory session counters, for tests and the spool writer.</summary>
    public static IReadOnlyDictionary<string, long> Snapshot()
    {
        // A copy, so callers can enumerate it while Count keeps mutating the live dictionary.
        lock (Gate) return new Dictionary<string, long>(Counters, StringComparer.Ordinal);
    }

    /// <summary>
    /// Spool directory for the tiny anonymous-counter files.
    /// </summary>
    public static string SpoolDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PelteTix", "telemetry");

    /// <summary>
    /// Write one spool file for this session and return its path, or null if disabled,
    /// nothing was counted, or the write failed.
    /// </summary>
    public static string? WriteSpool(string installId, string machineId)
    {
        try
        {
            Dictionary<string, long> counters;
            string sessionId;
            DateTime started;
            lock (Gate)
            {
                // Counters and session anchors are copied under the lock. The disk work below runs
                // outside it, so Count callers never wait on file IO.
                if (!Enabled || Counters.Count == 0) return null;
                counters = new Dictionary<string, long>(Counters, StringComparer.Ordinal);
                sessionId = _sessionId;
                started = _startedUtc;
            }

            Directory.CreateDirectory(SpoolDirectory);
            // Pruning runs before this session's write. It keeps the 30 newest existing files, so
            // the directory can briefly hold 31 when this session's file is new.
            PruneSpool(SpoolDirectory); // bounds the directory

            var payload = new UsageSessionPayload
            {
                SessionId = sessionId,
                StartedAtUtc = started.ToString("o", CultureInfo.InvariantCulture),
                EndedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                AppVersion = typeof(UsageTelemetry).Assembly.GetName().Version?.ToString() ?? "0.0.0.0",
                OsVersion = Trim(System.Runtime.InteropServices.RuntimeInformation.OSDescription, 64),
                RuntimeVersion = Trim(System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription, 64),
                InstallId = installId ?? string.Empty,
                MachineId = machineId ?? string.Empty,
                Counters = counters,
            };
            // File named by the stable session id (not a per-write timestamp), so repeated
            // writes of the same session overwrite one file.
            var path = Path.Combine(SpoolDirectory, $"usage_{sessionId}.json");
            File.WriteAllText(path, JsonSerializer.Serialize(payload, PelteTixJsonContext.Default.UsageSessionPayload));
            return path;
        }
        catch (Exception)
        {
            return null; // telemetry must never break shutdown or any real result
        }
    }

    /// <summary>Spool files awaiting registration, oldest first.</summary>
    public static string[] PendingSpools()
    {
        try
        {
            // A missing directory means nothing pending, not an error.
            if (!Directory.Exists(SpoolDirectory)) return Array.Empty<string>();
            // Oldest first by creation time, so pending files are handled in session order.
            return new DirectoryInfo(SpoolDirectory).GetFiles("usage_*.json")
                .OrderBy(f => f.CreationTimeUtc).Select(f => f.FullName).ToArray();
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }

    private static void PruneSpool(string dir, int keep = 30)
    {
        try
        {
            // Newest first, skipping the first keep entries. A file that fails to delete is
            // skipped, so the rest are still pruned.
            foreach (var f in new DirectoryInfo(dir).GetFiles("usage_*.json")
                .OrderByDescending(f => f.CreationTimeUtc).Skip(keep))
                try { f.Delete(); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Cuts to the first max characters. For example, a 100-character OS description keeps its
    /// first 64.
    /// </summary>
    private static string Trim(string? s, int max) =>
        string.IsNullOrEmpty(s) ? string.Empty : (s.Length <= max ? s : s[..max]);
}

/// <summary>
/// Usage session payload. Holds only an anonymous install id, a machine id, a session id,
/// and finite counters, never a value, path, or filename.
/// </summary>
public sealed class UsageSessionPayload
{
    [JsonPropertyName("sessionId")] public string? SessionId { get; set; }
    [JsonPropertyName("startedAtUtc")] public string? StartedAtUtc { get; set; }
    [JsonPropertyName("endedAtUtc")] public string? EndedAtUtc { get; set; }
    [JsonPropertyName("appVersion")] public string? AppVersion { get; set; }
    [JsonPropertyName("osVersion")] public string? OsVersion { get; set; }
    [JsonPropertyName("runtimeVersion")] public string? RuntimeVersion { get; set; }
    [JsonPropertyName("installId")] public string? InstallId { get; set; }
    [JsonPropertyName("machineId")] public string? MachineId { get; set; }
    [JsonPropertyName("counters")] public Dictionary<string, long>? Counters { get; set; }
    /// <summary>
    /// Defaults to "1", so every payload carries a schema version without the writer setting one.
    /// </summary>
    [JsonPropertyName("schemaVersion")] public string SchemaVersion { get; set; } = "1";
}
