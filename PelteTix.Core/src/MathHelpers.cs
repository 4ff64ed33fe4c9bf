namespace PelteTix.Core;

/// <summary>Low-level math helpers shared across the solid-model and MRE paths.</summary>
public static class MathHelpers
{
    /// <summary>Arc-cosine with the VB6-era behavior of returning 0 for out-of-range input
    /// rather than NaN. Acos(-1) returns π/2.</summary>
    public static double Acos(double xCos)
    {
        if (xCos > 1.0 || xCos < -1.0) return 0.0;
        // The endpoints are handled first because the formula divides by zero at ±1.
        if (xCos == 1.0) return 0.0;
        if (xCos == -1.0) return Math.PI / 2.0;
        // 2·atan(1) is π/2, so this computes π/2 − atan(x/√(1−x²)). For example, x = 0 gives π/2.
        return Math.Atan(-xCos / Math.Sqrt(-xCos * xCos + 1.0)) + 2.0 * Math.Atan(1.0);
    }

    /// <summary>Arc-sine in terms of the identity asin(x) = arctan(x / sqrt(1 - x^2)).</summary>
    public static double ASin(double sglIn) =>
        Math.Atan(sglIn / Math.Sqrt(-sglIn * sglIn + 1.0));
}
