using System;
using System.Reflection;
using PelteTix.UI.Session;

namespace PelteTix.UI.Licensing;

/// <summary>
/// The license gate's decision rule, kept free of Avalonia so it can be tested
/// headless.
///
/// An acceptance made under different agreement text (<see cref="LicenseTerms.Sha256" />)
/// or a different app build (<see cref="CurrentAppVersion" />) is no acceptance,
/// and neither is one that was never recorded.
/// </summary>
public static class LicenseAcceptanceGate
{
    /// <summary>The running app's version, for RecordAcceptance and diagnostics.</summary>
    public static string CurrentAppVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>True when the saved acceptance doesn't cover this build's own
    /// terms and this build.</summary>
    public static bool NeedsAcceptance(AppSettings settings) =>
        NeedsAcceptance(settings, LicenseTerms.Sha256, CurrentAppVersion);

    /// <inheritdoc cref="NeedsAcceptance(AppSettings)" />
    public static bool NeedsAcceptance(AppSettings settings, string termsSha256, string appVersion) =>
        Reason(settings, termsSha256, appVersion) is not null;

    /// <summary>Why <see cref="NeedsAcceptance(AppSettings)" /> says yes, or
    /// null when it says no: one line naming what differs from what was accepted.</summary>
    public static string? Reason(AppSettings settings) =>
        Reason(settings, LicenseTerms.Sha256, CurrentAppVersion);

    /// <inheritdoc cref="Reason(AppSettings)" />
    public static string? Reason(AppSettings settings, string termsSha256, string appVersion)
    {
        // Checks run in order, and the first difference found is reported. An empty stored hash
        // skips the text check, so that acceptance is judged on the app version alone.
        if (!settings.LicenseAgreementAccepted)
            return "no acceptance on record (a new install, or the settings file failed to load " +
                   "- see any settings diagnostic logged at startup)";
        // An agreement text that is not the one this build ships is a new
        // agreement; it is checked before the version.
        if (settings.LicenseAgreementSha256 != string.Empty
            && settings.LicenseAgreementSha256 != termsSha256)
            return "the agreement text changed (accepted " + settings.LicenseAgreementSha256 +
                   ", this build ships " + termsSha256 + ")";
        // Versions are compared as exact strings. Any new version, or an empty stored one,
        // requires acceptance again.
        if (settings.LicenseAgreementAppVersion != appVersion)
            return "the app version changed (accepted under " +
                   Describe(settings.LicenseAgreementAppVersion) + ", now running " + appVersion + ")";
        return null;
    }

    /// <summary>
    /// A null or empty version shows as "an unrecorded version".
    /// </summary>
    private static string Describe(string version) =>
        !string.IsNullOrEmpty(version) ? version
            : "an unrecorded version";

    /// <summary>
    /// Stamps an acceptance onto <paramref name="settings" />; the caller saves.
    /// Also sets the pending-report flag.
    /// </summary>
    public static void RecordAcceptance(
        AppSettings settings, string termsVersion, string termsSha256,
        string appVersion, DateTime acceptedAtUtc)
    {
        // Reason compares only the hash and the app version. The terms version and timestamp are
        // stored here but never checked.
        settings.LicenseAgreementAccepted = true;
        settings.LicenseAgreementVersion = termsVersion;
        settings.LicenseAgreementSha256 = termsSha256;
        settings.LicenseAgreementAppVersion = appVersion;
        settings.LicenseAgreementAcceptedAt = acceptedAtUtc;
        settings.LicenseAgreementReportPending = true;
    }
}
