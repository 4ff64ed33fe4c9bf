using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using PelteTix.Core;
using PelteTix.UI.Diagnostics;

namespace PelteTix.UI.Licensing;

/// <summary>
/// This install's license as the UI sees it. Whether it is activated is decided by Core's
/// <see cref="LicenseGate"/> alone, verifying the stored signed license against its embedded
/// public key; this service fetches, stores and removes licenses and words the status.
/// </summary>
public static class LicenseService
{
    // Set when this session removed the license (withdrawn or expired by the server). The gate
    // latches a license that verified once for the rest of the session, so without this the
    // removed license would still read as activated until the next launch.
    private static bool s_removedThisSession;

    /// <summary>The expiry date of a license found expired (at startup) or declared expired by
    /// the server, and removed; null when none was.</summary>
    public static DateTime? ExpiredLicenseExpiry { get; private set; }
    public static string? ExpiredLicenseEmail { get; private set; }
    /// <summary>The email of a license the server withdrew this session.</summary>
    public static string? RevokedLicenseEmail { get; private set; }

    public static string MachineId => MachineFingerprint.GetId();
    public static string MachineName => MachineFingerprint.GetMachineName();

    public static bool IsActivated => !s_removedThisSession && LicenseGate.IsLicensed();

    public static int TrialSimulationsRemaining => LicenseGate.TrialSimulationsRemaining;

    /// <summary>The activated license's fields; null when not activated.</summary>
    public static LicensePayload? CurrentLicense => IsActivated ? ReadPayload(LicenseStore.Load().LicenseJson) : null;

    public static string StatusSummary
    {
        get
        {
            if (IsActivated)
            {
                LicensePayload? license = CurrentLicense;
                string summary = "Activated - " + LicenseTier.Normalize(license?.LicenseType) + " license";
                if (!string.IsNullOrEmpty(license?.Email)) summary += " for " + license.Email;
                if (DateTimeOffset.TryParse(license?.Expires, out DateTimeOffset expires))
                    summary += ", expires " + expires.ToString("yyyy-MM-dd");
                return summary;
            }
            string? pending = LicenseStore.Load().PendingEmail;
            return string.IsNullOrEmpty(pending) ? "Not activated" : "Not activated - activation pending for " + pending;
        }
    }

    /// <summary>
    /// Points the gate at the stored license and this machine's id where the session has not
    /// already, and removes a stored license that has run out, remembering its expiry and email
    /// (<see cref="ExpiredLicenseExpiry"/>, <see cref="ExpiredLicenseEmail"/>).
    /// </summary>
    public static void Initialize()
    {
        LicenseGate.LicenseSource ??= LoadSignedLicense;
        LicenseGate.MachineIdSource ??= MachineFingerprint.GetId;

        StoredLicenseState stored = LicenseStore.Load();
        if (string.IsNullOrEmpty(stored.LicenseJson) || string.IsNullOrEmpty(stored.Signature)) return;
        if (LicenseGate.Validate(stored.LicenseJson, stored.Signature, MachineId) != LicenseCheck.Expired) return;

        LicensePayload? payload = ReadPayload(stored.LicenseJson);
        ExpiredLicenseExpiry = ParseExpiry(payload?.Expires);
        ExpiredLicenseEmail = payload?.Email;
        RemoveLicense("it expired on " + payload?.Expires);
    }

    /// <summary>
    /// Asks the server for a license for <paramref name="email"/> (and <paramref name="cdKey"/>,
    /// which may be empty) on this machine. A license it sends is stored only if it verifies
    /// here; a pending answer is remembered for <see cref="RetryPendingIfAnyAsync"/>. Never throws.
    /// </summary>
    public static async Task<ActivateResponse> ActivateAsync(string email, string cdKey)
    {
        ActivateResponse response = await LicenseClient.ActivateAsync(new ActivateRequest
        {
            Email = email ?? "",
            CdKey = cdKey ?? "",
            MachineId = MachineId,
            MachineName = MachineName,
            AppVersion = LicenseAcceptanceGate.CurrentAppVersion,
        });

        switch (response.Status)
        {
            case "active":
                LicenseCheck check = LicenseGate.Validate(response.License ?? "", response.Signature ?? "", MachineId);
                if (check != LicenseCheck.Valid)
                    return new ActivateResponse
                    {
                        Status = "invalid_license",
                        Message = "The license the server sent did not verify on this computer (" + check + ").",
                    };
                if (!TryStoreLicense(response.License!, response.Signature!, out string? error))
                    return new ActivateResponse { Status = LicenseClient.ErrorStatus, Message = error };
                break;
            case "pending_email":
            case "pending":
                SetPendingEmail(email);
                break;
            case LicenseClient.ErrorStatus:
                // No answer: a pending activation stays pending.
                break;
            default:
                SetPendingEmail(null);
                break;
        }
        return response;
    }

    /// <summary>Imports a license carried across an air gap (a BSLIC1- block or the bare JSON
    /// reply). It is stored only when it verifies for this machine.</summary>
    public static LicenseValidity ImportOfflineLicense(string blob)
    {
        if (!OfflineActivation.TryReadLicense(blob, out string? licenseJson, out string? signature))
            return LicenseValidity.Malformed;
        LicenseValidity validity = LicenseGate.Validate(licenseJson!, signature!, MachineId);
        if (validity == LicenseValidity.Valid && !TryStoreLicense(licenseJson!, signature!, out string? error))
        {
            ActivityLog.Log("License", "Imported license verified but could not be stored: " + error);
            return LicenseValidity.Malformed;
        }
        return validity;
    }

    /// <summary>Asks the server to sign the current license again for this machine. True when a
    /// fresh license was stored.</summary>
    public static async Task<bool> RenewAsync()
    {
        string? email = CurrentLicense?.Email;
        if (string.IsNullOrEmpty(email)) return false;
        ActivateResponse response = await ActivateAsync(email, "");
        ActivityLog.Log("License", "Renewal -> status=" + response.Status + " message=" + response.Message);
        return response.Status == "active";
    }

    /// <summary>Completes an activation the server left pending (email validation, purchase
    /// not yet recorded). True when it is now activated.</summary>
    public static async Task<bool> RetryPendingIfAnyAsync()
    {
        string? email = LicenseStore.Load().PendingEmail;
        if (string.IsNullOrEmpty(email) || IsActivated) return false;
        ActivateResponse response = await ActivateAsync(email, "");
        ActivityLog.Log("License", "Retried pending activation for " + email + " -> status=" + response.Status);
        return response.Status == "active";
    }

    /// <summary>The server withdrew the license: remove it. False when no license was in
    /// force.</summary>
    public static bool ApplyRevocation()
    {
        if (!IsActivated) return false;
        RevokedLicenseEmail = CurrentLicense?.Email;
        RemoveLicense("the licensing server withdrew it");
        return true;
    }

    /// <summary>The server says the license is past its expiry: remove it, recording its expiry
    /// date, or <paramref name="now"/> when the license's own date is still ahead. False when no
    /// license was in force.</summary>
    public static bool ApplyExpiry(DateTime now)
    {
        if (!IsActivated) return false;
        LicensePayload? payload = CurrentLicense;
        DateTime? expires = ParseExpiry(payload?.Expires);
        ExpiredLicenseExpiry = expires.HasValue && expires.Value < now ? expires : now;
        ExpiredLicenseEmail = payload?.Email;
        RemoveLicense("the licensing server reports it expired");
        return true;
    }

    private static SignedLicense? LoadSignedLicense()
    {
        StoredLicenseState stored = LicenseStore.Load();
        return string.IsNullOrEmpty(stored.LicenseJson)
            ? null
            : new SignedLicense { LicenseJson = stored.LicenseJson, Signature = stored.Signature ?? "" };
    }

    private static LicensePayload? ReadPayload(string? licenseJson)
    {
        if (string.IsNullOrEmpty(licenseJson)) return null;
        try { return JsonSerializer.Deserialize(licenseJson, PelteTixJsonContext.Default.LicensePayload); }
        catch (JsonException) { return null; }
    }

    private static DateTime? ParseExpiry(string? expires) =>
        DateTimeOffset.TryParse(expires, out DateTimeOffset at) ? at.LocalDateTime : null;

    // Stores a license that has already verified; a pending activation is done with.
    private static bool TryStoreLicense(string licenseJson, string signature, out string? error)
    {
        try
        {
            LicenseStore.Save(new StoredLicenseState { LicenseJson = licenseJson, Signature = signature });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = "The license could not be saved: " + ex.Message;
            return false;
        }
        error = null;
        s_removedThisSession = false;
        ActivityLog.Log("License", "License stored");
        return true;
    }

    private static void RemoveLicense(string why)
    {
        s_removedThisSession = true;
        StoredLicenseState stored = LicenseStore.Load();
        try
        {
            LicenseStore.Save(new StoredLicenseState { PendingEmail = stored.PendingEmail });
            ActivityLog.Log("License", "License removed from disk: " + why);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ActivityLog.Log("License", "License no longer applies (" + why + ") but could not be removed: " + ex.Message);
        }
    }

    private static void SetPendingEmail(string? email)
    {
        StoredLicenseState stored = LicenseStore.Load();
        if (stored.PendingEmail == email) return;
        stored.PendingEmail = email;
        try { LicenseStore.Save(stored); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ActivityLog.Log("License", "Could not record the pending activation: " + ex.Message);
        }
    }
}
