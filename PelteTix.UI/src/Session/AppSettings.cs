using System;
using System.IO;
using System.Text.Json;
using PelteTix.UI.Diagnostics;

namespace PelteTix.UI.Session;

/// <summary>
/// Persisted program options, stored as a plain JSON file under the user's application
/// data folder.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Off by default.</summary>
    public bool ActivityLoggingEnabled { get; set; } = false;

    /// <summary>The sliced-burn solver (<see cref="Core.Motor"/>'s <c>UseSlicedBurn</c>). Off by default.</summary>
    public bool UseSlicedBurn { get; set; }

    /// <summary>Work with, and display, metric motor properties. Off by default.</summary>
    public bool MetricUnits { get; set; } = false;

    /// <summary>Whether the chart legend is shown minimized. Persisted across restarts.</summary>
    public bool LegendMinimized { get; set; } = false;

    /// <summary>Whether the user has accepted the license agreement.</summary>
    public bool LicenseAgreementAccepted { get; set; }
    /// <summary>When the license agreement was accepted.</summary>
    public DateTime? LicenseAgreementAcceptedAt { get; set; }
    /// <summary>Whether the acceptance still has to be reported.</summary>
    public bool LicenseAgreementReportPending { get; set; }

    /// <summary>Remembered chart legend corner.</summary>
    public string LegendAlignment { get; set; } = "UpperRight";

    /// <summary>Whether the program checks for updates on its own.</summary>
    public bool AutoCheckForUpdates { get; set; } = true;
    /// <summary>Next time an automatic version check may run.</summary>
    public DateTime? NextVersionCheckAt { get; set; }
    /// <summary>Next time a license check is due.</summary>
    public DateTime? NextLicenseCheckAt { get; set; }
    /// <summary>When the license was first observed expired.</summary>
    public DateTime? LicenseExpiredAt { get; set; }
    /// <summary>When the license was first observed revoked.</summary>
    public DateTime? LicenseRevokedAt { get; set; }
    /// <summary>The date the current expiry/removal notice was last shown.</summary>
    public DateTime? LastExpiryNoticeOn { get; set; }
    /// <summary>The email address shown for an expired license.</summary>
    public string LicenseExpiredEmail { get; set; } = "";
    /// <summary>The email address shown for a revoked license.</summary>
    public string LicenseRevokedEmail { get; set; } = "";

    /// <summary>Whether the one-time file association prompt has been answered.</summary>
    public bool FileAssociationPromptAnswered { get; set; }

    /// <summary>Per-user install identifier. Empty means "not generated yet".</summary>
    public string InstallId { get; set; } = "";

    /// <summary>The customer email address of the last activation; the activation code itself is never saved.</summary>
    public string LastActivationEmail { get; set; } = "";

    /// <summary>The license agreement version the user accepted.</summary>
    public string LicenseAgreementVersion { get; set; } = "";

    /// <summary>SHA-256 of the accepted license agreement text.</summary>
    public string LicenseAgreementSha256 { get; set; } = "";

    /// <summary>The program version under which the license agreement was accepted.</summary>
    public string LicenseAgreementAppVersion { get; set; } = "";

    /// <summary>Re-run the simulation automatically after a change.</summary>
    public bool AutoSimulate { get; set; } = true;

    /// <summary>Whether the toolbar is visible.</summary>
    public bool ShowToolbar { get; set; } = true;

    /// <summary>Whether the surface area is computed with the eroder.</summary>
    public bool UseEroderForSurfaceArea { get; set; } = true;
    /// <summary>
    /// Copied into Motor.BurnSlicesPerGrain by SimulationSettings.ApplyToCore with no range check.
    /// </summary>
    public int BurnSlicesPerGrain { get; set; } = 100;
    /// <summary>
    /// Simulation time step in seconds (0.01 is 100 steps per simulated second). Copied into
    /// Motor.Step with no range check.
    /// </summary>
    public double SimulationStepSeconds { get; set; } = 0.01;

    /// <summary>The hard cap on how long a simulated burn may run (<see cref="Core.Motor.MaxBurnTimeSeconds"/>).</summary>
    public int MaxBurnTimeSeconds { get; set; } = 25;

    /// <summary>The erosive rate model's member name, not its numeric value — readable in the settings file and still valid if the enum is ever reordered.</summary>
    public string ErosiveModel { get; set; } = "LenoirRobillard";

    /// <summary><see cref="Core.Motor.ThrustEndFraction"/> as a 0–100 percentage (1 percent by default = 0.01).</summary>
    public double ThrustCutoffPercent { get; set; } = 1.0;

    /// <summary>How the simulation's burn duration is determined, by member name — same convention as <see cref="ErosiveModel"/>.</summary>
    public string BurnTimeConvention { get; set; } = "BisectedTailOff";

    /// <summary>The custom burn-time fraction (0.05 by default).</summary>
    public double BurnTimeCustomFraction { get; set; } = 0.05;

    /// <summary>The simulation's voxel memory budget, in MB.</summary>
    public int VoxelMemoryBudgetMB { get; set; } = 512;

    /// <summary>The theme's member name (&quot;Light&quot; or &quot;Dark&quot;), persisted across restarts.</summary>
    public string Theme { get; set; } = "Light";

    /// <summary>Whether total impulse is always shown in newton-seconds.</summary>
    public bool LockTotalImpulseToNewtonSeconds { get; set; } = true;

    /// <summary>A fresh object with every setting at its default; nothing is read from disk.</summary>
    public static AppSettings Default => new();

    /// <summary>
    /// Recomputed on every access: PelteTix\appsettings.json under the user's ApplicationData
    /// folder.
    /// </summary>
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PelteTix", "appsettings.json");

    /// <summary>Why the last <see cref="Load"/> fell back to defaults, or null when it read the file.</summary>
    public static string? LastLoadDiagnostic { get; private set; }

    /// <summary>
    /// Never throws. A missing, unreadable or unparsable file gives a fresh defaults object, and
    /// the reason is kept in LastLoadDiagnostic.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                LastLoadDiagnostic = "No settings file at " + FilePath + " - starting from defaults.";
                return new AppSettings();
            }
            // Members absent from the file keep the initializer values above, so a file from a
            // build with fewer settings still loads.
            var loaded = JsonSerializer.Deserialize(File.ReadAllText(FilePath), PelteTixJsonContext.Default.AppSettings);
            // A file holding only the JSON literal null deserializes to null without throwing, so
            // that case is checked here.
            if (loaded != null)
            {
                LastLoadDiagnostic = null;
                return loaded;
            }
            // With defaults, LicenseAgreementAccepted is false again, which is why the message
            // warns that the agreement will be asked for.
            LastLoadDiagnostic = "Settings file " + FilePath + " parsed to null - every setting has reverted to its default, and the license agreement will be asked for again.";
        }
        catch (Exception ex)
        {
            LastLoadDiagnostic = "Could not read settings file " + FilePath + " (" + ex.GetType().Name + ": " + ex.Message + ") - every setting has reverted to its default, and the license agreement will be asked for again.";
        }
        return new AppSettings();
    }

    /// <summary>
    /// Failures are only logged; the caller gets no signal, and the in-memory values stay in use
    /// for the rest of the run.
    /// </summary>
    public void Save()
    {
        try
        {
            // Needed on a fresh profile where the PelteTix folder does not exist yet. FilePath
            // always has a folder part, so the null-forgiving operator holds.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, PelteTixJsonContext.Default.AppSettings));
        }
        catch (Exception ex)
        {
            ActivityLog.Log("App", "Could not save settings to " + FilePath + " (" + ex.GetType().Name + ": " + ex.Message + ") - this run's changes will not persist.");
        }
    }
}
