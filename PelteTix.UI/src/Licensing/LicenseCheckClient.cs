using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace PelteTix.UI.Licensing;

/// <summary>The licensing server's verdict on this install. <see cref="Unreachable"/> is no
/// verdict at all (no answer, or one that could not be read).</summary>
public enum LicenseCheckOutcome
{
    Unreachable,
    /// <summary>The license is in force.</summary>
    Active,
    /// <summary>The server holds no license for this install.</summary>
    Unknown,
    Expired,
    Revoked,
}

/// <summary>
/// The weekly license check: asks the licensing server whether this install's license still
/// stands. Only the installation identifier is sent.
/// </summary>
public static class LicenseCheckClient
{
    /// <summary>No check is ever put off further than this.</summary>
    private const int MaxIntervalDays = 7;

    /// <summary>A stored deadline more than a week out (a clock that was set ahead) comes back as
    /// a week from now; null stays null.</summary>
    public static DateTime? ClampNextCheck(DateTime? nextCheckAt, DateTime now)
    {
        DateTime ceiling = now.AddDays(MaxIntervalDays);
        return (nextCheckAt.HasValue && nextCheckAt.Value > ceiling) ? ceiling : nextCheckAt;
    }

    /// <summary>Only an activated install has a license to check; it is due when no deadline is
    /// stored or the deadline has passed.</summary>
    public static bool IsDue(DateTime? nextCheckAt, DateTime now, bool isActivated) =>
        isActivated && (nextCheckAt == null || now >= nextCheckAt.Value);

    /// <summary>True for every answer the server actually gave.</summary>
    public static bool IsDefinitive(LicenseCheckOutcome outcome) => outcome != LicenseCheckOutcome.Unreachable;

    /// <summary>Never throws: any failure is <see cref="LicenseCheckOutcome.Unreachable"/>.</summary>
    public static async Task<LicenseCheckOutcome> CheckAsync(string installId)
    {
        try
        {
            string reply = await LicenseClient.PostAsync("/api/v1/license-check",
                JsonSerializer.Serialize(new LicenseCheckRequest { InstallId = installId ?? "" },
                    PelteTixJsonContext.Default.LicenseCheckRequest));
            return JsonSerializer.Deserialize(reply, PelteTixJsonContext.Default.LicenseCheckResponse)?.Status switch
            {
                "active" => LicenseCheckOutcome.Active,
                "unknown" => LicenseCheckOutcome.Unknown,
                "expired" => LicenseCheckOutcome.Expired,
                "revoked" => LicenseCheckOutcome.Revoked,
                _ => LicenseCheckOutcome.Unreachable,
            };
        }
        catch (Exception)
        {
            return LicenseCheckOutcome.Unreachable;
        }
    }
}
