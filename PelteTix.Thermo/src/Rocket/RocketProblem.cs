namespace PelteTix.Thermo.Rocket;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// What to work out for a rocket: the chamber combustion, then a nozzle described either by an
/// exit pressure ratio or by an exit area ratio. Several exits can be listed, and they are
/// solved as one set.
/// </summary>
public sealed class RocketProblem
{
    /// <summary>Chamber pressure in bar.</summary>
    public double ChamberPressureBar { get; }

    /// <summary>
    /// Exit pressure ratios Pc/Pe, each greater than 1.
    /// </summary>
    public IReadOnlyList<double> PressureRatios { get; }

    /// <summary>
    /// Exit area ratios Ae/At, each greater than 1.
    /// </summary>
    public IReadOnlyList<double> SupersonicAreaRatios { get; }

    /// <summary>
    /// Creates a problem. <paramref name="chamberPressureBar"/> must be positive; an exit is
    /// needed for the solution to mean anything, so at least one of the two exit lists should
    /// be non-empty, though the type does not insist on it.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// If the chamber pressure is not positive or an exit ratio is not greater than 1.
    /// </exception>
    public RocketProblem(double chamberPressureBar,
                         IReadOnlyList<double>? pressureRatios = null,
                         IReadOnlyList<double>? supersonicAreaRatios = null)
    {
        if (chamberPressureBar <= 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(chamberPressureBar), chamberPressureBar,
                "Chamber pressure must be positive.");
        }

        PressureRatios = Validate(pressureRatios, nameof(pressureRatios), "pressure ratio");
        SupersonicAreaRatios = Validate(supersonicAreaRatios, nameof(supersonicAreaRatios), "area ratio");
        // The pressure is assigned only after both lists pass validation.
        ChamberPressureBar = chamberPressureBar;
    }

    private static IReadOnlyList<double> Validate(IReadOnlyList<double>? values, string parameter, string what)
    {
        if (values is null)
        {
            return Array.Empty<double>();
        }

        foreach (double value in values)
        {
            // Written as a negated comparison so that NaN is rejected too; "value <= 1.0" would
            // let NaN through.
            if (!(value > 1.0))
            {
                throw new ArgumentOutOfRangeException(parameter, value,
                    "Every exit " + what + " must be greater than 1.");
            }
        }

        // Copied into an array, so later changes to the caller's list cannot alter the problem.
        return values.ToArray();
    }

    /// <summary>A problem with the given chamber pressure and no exits of its own.</summary>
    public static RocketProblem At(double chamberPressureBar) => new RocketProblem(chamberPressureBar);

    /// <summary>A copy with the given exit pressure ratios in place of any already set.</summary>
    public RocketProblem WithPressureRatios(params double[] pressureRatios) =>
        new RocketProblem(ChamberPressureBar, pressureRatios, SupersonicAreaRatios);

    /// <summary>A copy with the given exit area ratios in place of any already set.</summary>
    public RocketProblem WithSupersonicAreaRatios(params double[] areaRatios) =>
        new RocketProblem(ChamberPressureBar, PressureRatios, areaRatios);

    /// <summary>
    /// A copy with an exit at a given exit pressure added, rather than at a ratio.
    /// </summary>
    public RocketProblem WithExitPressure(double exitPressureBar)
    {
        // Same bounds as a ratio above 1, since an exit equal to the chamber would give a ratio of
        // exactly 1.
        if (exitPressureBar <= 0.0 || exitPressureBar >= ChamberPressureBar)
        {
            throw new ArgumentOutOfRangeException(nameof(exitPressureBar), exitPressureBar,
                "Exit pressure must be positive and below the chamber pressure.");
        }

        // Appends to the existing ratios, unlike WithPressureRatios, which replaces them. For
        // example, a 68.95 bar chamber with a 1.0135 bar exit adds about 68.03. The copy goes back
        // through the constructor, so validation runs again.
        return WithPressureRatios(PressureRatios.Concat(
            new[] { ChamberPressureBar / exitPressureBar }).ToArray());
    }
}
