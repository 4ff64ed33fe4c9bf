using System;
using System.Collections.Generic;
using System.Globalization;

namespace PelteTix.Core;

/// <summary>
/// The per-firing burn-rate datum: a burn rate, the burn-time window it was measured over,
/// the pressure inside that window, and which burn-time convention was used, so that a
/// regression over many firings can be honest about how comparable its inputs are.
/// </summary>
public sealed class BurnRateDatumResult
{
    /// <summary>False with a user-readable reason in FailureMessage when no datum could be
    /// derived.</summary>
    public bool Succeeded { get; set; }
    public string FailureMessage { get; set; }

    /// <summary>Start and end of the burn window (s); BurnTime is their difference.</summary>
    public double StartTime { get; set; }
    public double EndTime { get; set; }
    /// <summary>
    /// This is not clamped, so a window whose end comes before its start gives a negative burn
    /// time, and Rate then falls back to 0.
    /// </summary>
    public double BurnTime => EndTime - StartTime;

    /// <summary>
    /// The chamber pressure this firing is plotted at - the mean pressure across the
    /// window, since the rate itself is also a whole-window quantity rather than an
    /// instantaneous one.
    /// </summary>
    public double MeanPressure { get; set; }
    public double PeakPressure { get; set; }

    /// <summary>
    /// Web (m) burnt through over the window. Rate = Web/<see cref="BurnTime"/>, so this and
    /// BurnTime together fully determine Rate - both are kept so the point records what
    /// produced it, not just the resulting number.
    /// </summary>
    public double Web { get; set; }
    public double ThroatDia { get; set; }

    /// <summary>How the burn time was measured - see <see cref="BurnTimeConvention"/>. Stored on
    /// every result rather than assumed, because a fit that pools results across convention
    /// choices is pooling derivations it has no basis for treating as equally comparable.</summary>
    public BurnTimeConvention Convention { get; set; }

    /// <summary>Web/m / BurnTime/s, or 0 when BurnTime itself is 0 (a degenerate window).</summary>
    public double Rate => BurnTime > 0 ? Web / BurnTime : 0;

    /// <summary>
    /// This firing as an ordinary data row, with a date defaulted to today when none is
    /// given; the user can correct it afterwards.
    /// </summary>
    public BurnRateDataPoint ToPoint(string source, string motorFile, DateTime? when = null) =>
        new()
        {
            Pressure = MeanPressure,
            Rate = Rate,
            Web = Web,
            BurnTime = BurnTime,
            ThroatDia = ThroatDia,
            Source = source ?? "",
            Motor = motorFile ?? "",
            Date = (when ?? DateTime.Now).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            // Recorded so a later reader of the stored data can see how the point was derived.
            Method = "WebAverage",
            Include = true,
        };

    /// <summary>
    /// Anything this particular result should flag right away rather than waiting for the
    /// regression to notice.
    /// </summary>
    public List<string> Warnings { get; } = new();
}
