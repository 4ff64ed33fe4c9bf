/*
 * Exercises licence activation, offline request dates and expiry warnings while keeping server
 * traffic on this machine. A module initializer points the server and update URLs at a closed
 * local port unless they are already set, and one test redirects the server URL to a local server
 * object for its duration. The collection attribute keeps tests that touch LicenseGate session
 * state from running beside one another.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using PelteTix.Core;
using PelteTix.Stubs;
using PelteTix.UI.Licensing;
using Xunit;

namespace PelteTix.Tests;

// Tests that read or reset LicenseGate's session state belong to this collection, so that none of
// them runs beside another.
[Collection("LicenseGate")]
public class LicensingTests
{
    private const string ClosedLocalPort = "http://127.0.0.1:9";

    // No test may reach the real licensing or update server: unless a test says otherwise, both
    // point at a closed port on this machine.
    [ModuleInitializer]
    internal static void KeepServersLocal()
    {
        // A module initializer runs once when the assembly loads, before any test, and a non-empty
        // value already set is left alone.
        foreach (string name in new[] { "PELTETIX_SERVER_URL", "PELTETIX_UPDATE_URL" })
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
                Environment.SetEnvironmentVariable(name, ClosedLocalPort);
    }

    [Fact]
    public async Task ActivationAgainstTheStandInIsRefusedAndLeavesTheInstallUnactivated()
    {
        // Revoking and re-initializing first means the test starts from an unactivated session
        // whatever ran earlier.
        LicenseGate.RevokeLicenseForTesting();
        LicenseService.Initialize();
        string? previous = Environment.GetEnvironmentVariable("PELTETIX_SERVER_URL");
        using var server = new LicenseServerStub();
        Environment.SetEnvironmentVariable("PELTETIX_SERVER_URL", server.BaseUrl);
        try
        {
            ActivateResponse response = await LicenseService.ActivateAsync("buyer@example.com", "");

            Assert.Equal("refused", response.Status);
            Assert.Null(response.License);
            Assert.False(LicenseService.IsActivated);
            Assert.Null(LicenseService.CurrentLicense);
            Assert.StartsWith("Not activated", LicenseService.StatusSummary);
        }
        finally
        {
            // Passing null back removes the variable if it was unset before.
            Environment.SetEnvironmentVariable("PELTETIX_SERVER_URL", previous);
        }
    }

    [Fact]
    public void AnOfflineRequestMadeUnderAThaiCultureCarriesItsDateInTheWireFormat()
    {
        CultureInfo saved = CultureInfo.CurrentCulture;
        // The default calendar of th-TH is the Buddhist one, so a year formatted with the current
        // culture would fail the invariant parse or fall outside the five-minute range.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            Assert.True(OfflineActivation.TryReadRequest(OfflineActivation.CreateRequest("buyer@example.com", ""), out var request));
            DateTime created = DateTime.ParseExact(request!.Created, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            Assert.InRange(created, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow);
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }

    [Fact]
    public void ExpiryWarnsFromThirtyDaysOutOnceADayAndNotOnceExpired()
    {
        var now = new DateTimeOffset(2027, 3, 10, 15, 0, 0, TimeSpan.Zero);
        // A deadline 8 hours away counts as 0 days, one 29 days 21 hours away as 30, and one
        // passed the day before as −1; unparseable text gives null.
        Assert.Equal(0, LicenseExpiry.DaysUntil("2027-03-10T23:00:00Z", now));
        Assert.Equal(30, LicenseExpiry.DaysUntil("2027-04-09T12:00:00Z", now));
        Assert.Equal(-1, LicenseExpiry.DaysUntil("2027-03-09T12:00:00Z", now));
        Assert.Null(LicenseExpiry.DaysUntil("next spring", now));

        // The warning window runs from 0 to 30 inclusive, and an expired or unknown count falls
        // outside it.
        Assert.True(LicenseExpiry.IsInWarningWindow(0));
        Assert.True(LicenseExpiry.IsInWarningWindow(30));
        Assert.False(LicenseExpiry.IsInWarningWindow(31));
        Assert.False(LicenseExpiry.IsInWarningWindow(-1));
        Assert.False(LicenseExpiry.IsInWarningWindow(null));

        var morning = new DateTime(2027, 3, 10, 9, 0, 0);
        // A warning is due when none was shown yet or the last one was on an earlier date, but not
        // twice on the same date.
        Assert.True(LicenseExpiry.ShouldWarnToday(null, morning));
        Assert.False(LicenseExpiry.ShouldWarnToday(morning.Date, morning.AddHours(12)));
        Assert.True(LicenseExpiry.ShouldWarnToday(morning.Date.AddDays(-1), morning));

        // A single day is worded as "tomorrow", and other counts as "in N days".
        Assert.Contains("trial license expires tomorrow", LicenseExpiry.WarningMessage(1, "trial", "11 March 2027"));
        Assert.Contains("in 12 days", LicenseExpiry.WarningMessage(12, "standard", "22 March 2027"));
        Assert.Contains("for buyer@example.com expired", LicenseExpiry.ExpiredMessage(morning, "buyer@example.com"));
    }
}
