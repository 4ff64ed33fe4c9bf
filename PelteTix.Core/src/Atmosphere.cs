namespace PelteTix.Core;

/// <summary>
/// The U.S. Standard Atmosphere (1976) up to its 86 km top, in the units the motor uses:
/// geometric altitude in feet, pressure in psi. Above the top there is taken to be no
/// pressure at all.
/// </summary>
public static class Atmosphere
{
    private const double FeetPerMetre = 3.280839895;
    private const double PascalsPerPsi = 6894.757293168;
    /// <summary>Earth radius the standard uses to turn geometric into geopotential altitude (m).</summary>
    private const double EarthRadiusM = 6356766.0;
    /// <summary>g0·M/R* of the standard (K/m): the hydrostatic constant of every layer.</summary>
    private const double HydrostaticConstant = 9.80665 * 0.0289644 / 8.3144598;

    // Layer bases: geopotential altitude (m), temperature (K), lapse rate (K/m), pressure (Pa).
    // The last height is the top of the standard.
    private static readonly double[] BaseHeight = { 0, 11000, 20000, 32000, 47000, 51000, 71000, 84852 };
    private static readonly double[] BaseTemp = { 288.15, 216.65, 216.65, 228.65, 270.65, 270.65, 214.65 };
    private static readonly double[] Lapse = { -0.0065, 0, 0.001, 0.0028, 0, -0.0028, -0.002 };
    private static readonly double[] BasePressure;

    static Atmosphere()
    {
        // Each base pressure follows from the one below, so the layers join without a step.
        BasePressure = new double[BaseHeight.Length];
        BasePressure[0] = 101325.0;
        for (int i = 1; i < BaseHeight.Length; i++)
            BasePressure[i] = PressureInLayer(i - 1, BaseHeight[i]);
    }

    /// <summary>Static pressure (psi) at a geometric altitude (ft). Below sea level the lowest
    /// layer is extended; at or above the top of the standard it is 0.</summary>
    public static double PressurePsiAtAltitudeFt(double altitudeFt)
    {
        double z = altitudeFt / FeetPerMetre;
        double h = EarthRadiusM * z / (EarthRadiusM + z);
        if (h >= BaseHeight[BaseHeight.Length - 1]) return 0;
        int layer = 0;
        while (layer < Lapse.Length - 1 && h >= BaseHeight[layer + 1]) layer++;
        return PressureInLayer(layer, h) / PascalsPerPsi;
    }

    /// <summary>The geometric altitude (ft) at which the standard atmosphere has the given
    /// pressure (psi). Pressures above sea level give negative altitudes; pressures at or below
    /// the top of the standard give the top.</summary>
    public static double AltitudeFtAtPressurePsi(double pressurePsi)
    {
        double p = pressurePsi * PascalsPerPsi;
        int top = BaseHeight.Length - 1;
        double h;
        if (!(p > BasePressure[top]))
        {
            h = BaseHeight[top];
        }
        else
        {
            int layer = 0;
            while (layer < Lapse.Length - 1 && p <= BasePressure[layer + 1]) layer++;
            double ratio = p / BasePressure[layer];
            h = Lapse[layer] == 0
                ? BaseHeight[layer] - BaseTemp[layer] * Math.Log(ratio) / HydrostaticConstant
                : BaseHeight[layer] + BaseTemp[layer] / Lapse[layer]
                    * (Math.Pow(ratio, -Lapse[layer] / HydrostaticConstant) - 1);
        }
        double z = EarthRadiusM * h / (EarthRadiusM - h);
        return z * FeetPerMetre;
    }

    // Pressure (Pa) at geopotential height h (m) inside a layer: the isothermal form where the
    // lapse rate is zero, the power law elsewhere.
    private static double PressureInLayer(int layer, double h)
    {
        double dh = h - BaseHeight[layer];
        if (Lapse[layer] == 0)
            return BasePressure[layer] * Math.Exp(-HydrostaticConstant * dh / BaseTemp[layer]);
        double t = BaseTemp[layer] + Lapse[layer] * dh;
        return BasePressure[layer] * Math.Pow(BaseTemp[layer] / t, HydrostaticConstant / Lapse[layer]);
    }
}
