using System.Globalization;

namespace PelteTix.Core;

/// <summary>
/// One measured firing in a propellant's burn-rate table: the chamber pressure (psi) it burned
/// at, the rate (in/s), and the web (in), burn time (s) and throat (in) the rate came from,
/// with where the firing came from.
/// </summary>
public sealed class BurnRateDataPoint
{
    public double Pressure { get; set; }
    public double Rate { get; set; }
    public double Web { get; set; }
    public double BurnTime { get; set; }
    public double ThroatDia { get; set; }

    /// <summary>Test data set the firing was measured from, or "manual".</summary>
    public string Source { get; set; } = "";
    /// <summary>Motor file the firing was characterized in.</summary>
    public string Motor { get; set; } = "";
    public string Date { get; set; } = "";
    /// <summary>How Rate was derived; "WebAverage" is web over burn time.</summary>
    public string Method { get; set; } = "WebAverage";
    public string Notes { get; set; } = "";
    /// <summary>Whether the point enters a fit. Excluded points stay on record.</summary>
    public bool Include { get; set; } = true;

    /// <summary>A pressure and a rate to fit, both positive.</summary>
    public bool HasUsableValues => Pressure > 0 && Rate > 0;

    public BurnRateDataPoint Clone() => (BurnRateDataPoint)MemberwiseClone();

    /// <summary>Rate = Web / BurnTime when both are positive; otherwise Rate is left alone.</summary>
    public void RecomputeRateFromWeb()
    {
        if (Web > 0 && BurnTime > 0) Rate = Web / BurnTime;
    }

    public override string ToString() =>
        Rate.ToString("0.####", CultureInfo.InvariantCulture) + " in/s at "
        + Pressure.ToString("0.#", CultureInfo.InvariantCulture) + " psi";
}
