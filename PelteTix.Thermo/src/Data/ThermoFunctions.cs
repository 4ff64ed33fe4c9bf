using PelteTix.Thermo.Ingredients;

namespace PelteTix.Thermo.Data;

/// <summary>
/// Fixed physical constants. The gas constant matches the one the NASA CEA code uses
/// (<c>synu = 1.98721</c> cal/K·mol = 8.31451 J/K·mol) rather than the 2018 SI value.
/// </summary>
public static class ThermoFunctions
{
    /// <summary>Universal gas constant in J/(mol·K).</summary>
    public const double GasConstant = 8.31451;

    /// <summary>Standard state temperature in K.</summary>
    public const double StandardTemperatureK = 298.15;

    /// <summary>Non-dimensional heat capacity <c>Cp/R</c> from the NASA seven-term polynomial.</summary>
    public static double CpOverR(CurveFitInterval fit, double temperatureK)
    {
        // Zero or negative temperatures are rejected here, since the a0/T² and a1/T terms would
        // divide by zero and ln T would be undefined.
        var t = Validate(fit, temperatureK);
        var a = fit.A;
        return a[0] / (t * t)       //
             + a[1] / t             //
             + a[2]                 //
             + a[3] * t             //
             + a[4] * t * t         //
             + a[5] * t * t * t     //
             + a[6] * t * t * t * t;
    }

    /// <summary>Non-dimensional enthalpy <c>H/RT</c>, including the integration constant term.</summary>
    public static double EnthalpyOverRT(CurveFitInterval fit, double temperatureK)
    {
        var t = Validate(fit, temperatureK);
        var a = fit.A;
        // Each term is the temperature integral of the matching Cp/R term, divided by T. a1/T
        // becomes a1·ln T/T, and B1/T shifts the result onto the tabulated enthalpy scale.
        return -a[0] / (t * t)          //
             + a[1] * Math.Log(t) / t   //
             + a[2]                     //
             + a[3] * t / 2d            //
             + a[4] * t * t / 3d        //
             + a[5] * t * t * t / 4d    //
             + a[6] * t * t * t * t / 5d //
             + fit.B1 / t;
    }

    /// <summary>Non-dimensional entropy <c>S/R</c>, including the integration constant <c>B2</c>.</summary>
    public static double EntropyOverR(CurveFitInterval fit, double temperatureK)
    {
        var t = Validate(fit, temperatureK);
        var a = fit.A;
        // Each term is the integral of Cp/(R·T). a2 becomes a2·ln T, a1/T becomes -a1/T, and B2 is
        // the additive constant.
        return -a[0] / (2d * t * t)     //
             - a[1] / t                 //
             + a[2] * Math.Log(t)       //
             + a[3] * t                 //
             + a[4] * t * t / 2d        //
             + a[5] * t * t * t / 3d    //
             + a[6] * t * t * t * t / 4d //
             + fit.B2;
    }

    public static double CpJPerMolK(CurveFitInterval fit, double temperatureK)
        => CpOverR(fit, temperatureK) * GasConstant;

    /// <summary>
    /// Example: H/RT = 2 at 1000 K gives 2 × 8.31451 × 1000 = 16629.02 J/mol.
    /// </summary>
    public static double EnthalpyJPerMol(CurveFitInterval fit, double temperatureK)
        => EnthalpyOverRT(fit, temperatureK) * GasConstant * temperatureK;

    public static double EntropyJPerMolK(CurveFitInterval fit, double temperatureK)
        => EntropyOverR(fit, temperatureK) * GasConstant;

    /// <summary>The curve fit interval of <paramref name="species"/> covering <paramref name="temperatureK"/>.</summary>
    /// <exception cref="ArgumentOutOfRangeException">The species has no interval covering the temperature.</exception>
    public static CurveFitInterval IntervalFor(Species species, double temperatureK)
    {
        ArgumentNullException.ThrowIfNull(species);

        // A species without fits throws InvalidOperationException rather than
        // ArgumentOutOfRangeException, because no temperature could succeed.
        if (species.Intervals.Count == 0)
            throw new InvalidOperationException($"Species '{species.Name}' has no curve fits (its heat of formation is an assigned value only).");

        for (var i = 0; i < species.Intervals.Count; i++)
        {
            // Intervals are tried in stored order, and the first that contains the temperature
            // wins.
            if (species.Intervals[i].Contains(temperatureK))
                return species.Intervals[i];
        }

        throw new ArgumentOutOfRangeException(nameof(temperatureK), temperatureK,
            $"Species '{species.Name}' is only fitted over {species.TLowK:0.#}-{species.THighK:0.#} K.");
    }

    /// <summary>
    /// The curve fit interval used to extend a species' fit outside its valid range.
    /// Picks the last interval whose lower bound lies below the temperature, or the first
    /// interval when the temperature is below all of them.
    /// </summary>
    internal static CurveFitInterval IntervalForExtrapolated(Species species, double temperatureK)
    {
        ArgumentNullException.ThrowIfNull(species);

        if (species.Intervals.Count == 0)
            throw new InvalidOperationException($"Species '{species.Name}' has no curve fits (its heat of formation is an assigned value only).");

        // Seeding with the first interval covers temperatures at or below every lower bound.
        var selected = species.Intervals[0];
        for (var i = 0; i < species.Intervals.Count; i++)
        {
            // The strict comparison keeps the previous interval when the temperature equals a
            // lower bound. With fits 200-1000 and 1000-6000 K, 100 K and 1000 K use the first fit
            // and 7000 K the second.
            if (temperatureK > species.Intervals[i].TLowK)
                selected = species.Intervals[i];
        }
        return selected;
    }

    /// <summary>
    /// Throws when no interval covers the temperature.
    /// </summary>
    public static double CpJPerMolK(Species species, double temperatureK)
        => CpJPerMolK(IntervalFor(species, temperatureK), temperatureK);

    public static double EnthalpyJPerMol(Species species, double temperatureK)
        => EnthalpyJPerMol(IntervalFor(species, temperatureK), temperatureK);

    public static double EntropyJPerMolK(Species species, double temperatureK)
        => EntropyJPerMolK(IntervalFor(species, temperatureK), temperatureK);

    private static double Validate(CurveFitInterval fit, double temperatureK)
    {
        ArgumentNullException.ThrowIfNull(fit);
        if (temperatureK <= 0d)
            throw new ArgumentOutOfRangeException(nameof(temperatureK), temperatureK, "Temperature must be positive (the fits contain 1/T and ln T terms).");
        return temperatureK;
    }

}
