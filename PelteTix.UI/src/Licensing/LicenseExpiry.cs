using System;
using PelteTix.Core;

namespace PelteTix.UI.Licensing;

/// <summary>
/// When to warn about a license running out, and the wording of the warning and of the notice
/// once it has.
/// </summary>
public static class LicenseExpiry
{
    /// <summary>Warnings start this many days before the expiry date.</summary>
    public const int WarningDays = 30;

    /// <summary>Calendar days from <paramref name="now"/>'s date to the expiry date, in
    /// <paramref name="now"/>'s time zone: 0 on the last day, negative once past. Null when
    /// <paramref name="expires"/> is missing or does not parse.</summary>
    public static int? DaysUntil(string? expires, DateTimeOffset now)
    {
        if (!DateTimeOffset.TryParse(expires, out DateTimeOffset at)) return null;
        return (at.ToOffset(now.Offset).Date - now.Date).Days;
    }

    /// <summary>From <see cref="WarningDays"/> days out to the last day; not once expired.</summary>
    public static bool IsInWarningWindow(int? daysLeft) =>
        daysLeft.HasValue && daysLeft.Value >= 0 && daysLeft.Value <= WarningDays;

    /// <summary>At most one warning a calendar day.</summary>
    public static bool ShouldWarnToday(DateTime? lastNoticeOn, DateTime now) =>
        lastNoticeOn?.Date != now.Date;

    public static string WarningMessage(int daysLeft, string? licenseType, string date)
    {
        string what = !string.IsNullOrEmpty(licenseType) && LicenseTier.Normalize(licenseType) == LicenseTier.Trial
            ? "trial license" : "license";
        string when = daysLeft switch
        {
            0 => "today",
            1 => "tomorrow",
            _ => "in " + daysLeft + " days",
        };
        return $"Your PelteTix {what} expires {when}, on {date}. PelteTix could not renew it " +
               "automatically and will try again on a later day.\n\n" +
               "Renew it to keep saving and exporting without interruption, or contact " +
               "support@vendor.example for help.";
    }

    public static string ExpiredMessage(DateTime expiredAt, string? email)
    {
        string whose = string.IsNullOrEmpty(email) ? "" : " for " + email;
        return $"The PelteTix license{whose} expired on {expiredAt:d MMMM yyyy} and has been removed " +
               "from this computer. PelteTix now runs unregistered.\n\n" +
               "Renew the license, then activate PelteTix again (Help > Activate...). Contact " +
               "support@vendor.example for help.";
    }
}
