using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelteTix.UI.Diagnostics;

namespace PelteTix.UI.Licensing;

/// <summary>What the license file holds: the signed license exactly as issued (Core's
/// SignedLicense has the same two fields), and the email of an activation still waiting on the
/// server.</summary>
public sealed class StoredLicenseState
{
    /// <summary>The signed JSON, kept as the exact string that was signed.</summary>
    [JsonPropertyName("licenseJson")] public string? LicenseJson { get; set; }
    [JsonPropertyName("signature")] public string? Signature { get; set; }
    [JsonPropertyName("pendingEmail")] public string? PendingEmail { get; set; }
}

/// <summary>
/// The per-user license file, beside the other per-user files (AppData/PelteTix/license.json).
/// </summary>
public static class LicenseStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PelteTix", "license.json");

    /// <summary>Never null: a missing or unreadable file reads as an empty state.</summary>
    public static StoredLicenseState Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize(File.ReadAllText(FilePath), PelteTixJsonContext.Default.StoredLicenseState)
                    ?? new StoredLicenseState();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ActivityLog.Log("License", "Could not read " + FilePath + " (" + ex.Message + ") - treated as no license");
        }
        return new StoredLicenseState();
    }

    /// <summary>Throws on an I/O failure; the caller decides what it means.</summary>
    public static void Save(StoredLicenseState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(state, PelteTixJsonContext.Default.StoredLicenseState));
    }
}
