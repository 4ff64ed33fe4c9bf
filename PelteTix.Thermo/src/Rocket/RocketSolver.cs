namespace PelteTix.Thermo.Rocket;

using System;
using PelteTix.Thermo.Equilibrium;

/// <summary>
/// Solves a rocket combustion chamber, its throat, and any number of exit stations, given a
/// <see cref="ProductSet"/>.
/// </summary>
/// <remarks>
/// <para>
/// Chamber: holding the total enthalpy of the propellant constant while letting the composition
/// equilibrate gives the flame temperature. Throat: holding the chamber entropy constant, the
/// pressure is refined until the flow velocity equals the speed of sound. Exits: isentropic
/// equilibrium expansion to a target pressure, or refined until it reaches a target area ratio.
/// </para>
/// <para>
/// A chamber that fails to converge fails the whole solution - there is nothing to expand.
/// </para>
/// </remarks>
public sealed class RocketSolver
{
    /// <summary>
    /// The universal gas constant, in joules per kilomole-kelvin.
    /// </summary>
    private const double GasConstant = 8314.51;

    /// <summary>
    /// When this cap is reached, the last trial is returned as the throat even if it is not yet
    /// sonic. No failure is reported.
    /// </summary>
    private const int MaxThroatIterations = 22;

    // The throat is converged when the kinetic and sonic velocity terms agree to this (relative).
    private const double ThroatTolerance = 0.00004;

    /// <summary>
    /// When this cap is reached, the last station is returned even if its area ratio is off target.
    /// </summary>
    private const int MaxAreaIterations = 10;

    // The exit is converged when its area ratio matches the target to this (relative).
    private const double AreaTolerance = 0.00004;

    private readonly EquilibriumSolver _equilibrium;

    /// <summary>A solver for the given account of which products are worth considering.</summary>
    public RocketSolver(ProductSet products)
    {
        if (products is null)
        {
            throw new ArgumentNullException(nameof(products));
        }

        _equilibrium = new EquilibriumSolver(products);
    }

    /// <summary>
    /// Solves the chamber, throat and every requested nozzle exit.
    /// </summary>
    /// <remarks>
    /// A convergent result always carries a chamber, a throat and every exit station; a
    /// non-convergent one carries a <see cref="RocketSolution.FailureReason"/> and at most the
    /// chamber station.
    /// </remarks>
    public RocketSolution Solve(ReactantMixture mixture, RocketProblem problem)
    {
        if (mixture is null) throw new ArgumentNullException(nameof(mixture));
        if (problem is null) throw new ArgumentNullException(nameof(problem));

        double chamberPressure = problem.ChamberPressureBar;

        var chamberState = _equilibrium.Solve(mixture,
            EquilibriumProblem.Adiabatic(mixture, chamberPressure));
        if (!chamberState.Converged)
        {
            return RocketSolution.Failed("The chamber did not converge, so there is nothing to expand: "
                + chamberState.FailureReason);
        }

        // These chamber values are the reference for every later station. Each one is solved at
        // this entropy, and its velocity comes from its enthalpy drop below this enthalpy.
        double chamberEnthalpy = chamberState.EnthalpyJPerKg;
        double entropyOverR = chamberState.EntropyJPerKgK / GasConstant;
        // The chamber gas is at rest. Area ratio, vacuum Isp and thrust coefficient have no
        // meaning there, so they are NaN.
        var chamber = new RocketStation(RocketStationKind.Chamber, chamberState,
            SonicVelocity(chamberState), 0.0, Density(chamberState), double.NaN, double.NaN, double.NaN);

        // The throat comes first: the nozzle areas are quoted against it.
        var throat = SolveThroat(mixture, problem, chamberState, chamberEnthalpy, entropyOverR);
        if (!throat.Converged)
        {
            return RocketSolution.Failed("The throat did not converge: " + throat.FailureReason, chamber);
        }

        double throatVelocity = ExpansionVelocity(chamberEnthalpy, throat);
        // SolveThroat returns states with no enthalpy drop as they are. They are caught here as a
        // NaN velocity.
        if (double.IsNaN(throatVelocity))
        {
            return RocketSolution.Failed("The throat solve produced an enthalpy above the chamber's, which " +
                "is not physical - the expansion cannot gain energy.", chamber);
        }

        // C* = Pc * At / mass flow, with the chamber pressure in pascals.
        double throatAreaPerMassFlow = AreaPerMassFlow(throat, throatVelocity);
        // The factor 100000 turns bar into pascals. For example, 68.95 bar with 2.18e-4 m² per
        // kg/s gives a c* of about 1503 m/s.
        double characteristicVelocity = chamberPressure * 100000.0 * throatAreaPerMassFlow;
        var throatStation = BuildStation(RocketStationKind.Throat, throat, throatVelocity,
            throatAreaPerMassFlow, 1.0, characteristicVelocity);

        var exits = new System.Collections.Generic.List<RocketStation>();

        // Pressure-ratio exits come first, then area-ratio exits, which fixes the order of Exits.
        // The first exit that fails discards every exit already solved.
        foreach (double ratio in problem.PressureRatios)
        {
            var exit = SolveAtPressure(mixture, chamberPressure / ratio, chamberEnthalpy, entropyOverR,
                throatAreaPerMassFlow, characteristicVelocity, out string? reason);
            if (exit is null)
            {
                return RocketSolution.Failed($"The exit station at a pressure ratio of {ratio:0.###} " +
                    "did not converge: " + reason, chamber);
            }

            exits.Add(exit);
        }

        // The log of Pc/Pt. It seeds the area-ratio guess for ratios below 2.
        double lnChamberOverThroat = Math.Log(chamberPressure / throat.PressureBar);

        foreach (double areaRatio in problem.SupersonicAreaRatios)
        {
            var exit = SolveAtAreaRatio(mixture, problem, areaRatio, chamberEnthalpy, entropyOverR,
                throat, lnChamberOverThroat, throatAreaPerMassFlow, characteristicVelocity,
                out string? reason);
            if (exit is null)
            {
                return RocketSolution.Failed($"The exit station at an area ratio of {areaRatio:0.###} " +
                    "did not converge: " + reason, chamber);
            }

            exits.Add(exit);
        }

        return new RocketSolution(true, string.Empty, chamber, throatStation, exits, characteristicVelocity);
    }

    /// <summary>
    /// The throat: isentropic expansion from an ideal-gas first guess, with the pressure
    /// refined until the flow is sonic.
    /// </summary>
    private EquilibriumResult SolveThroat(ReactantMixture mixture, RocketProblem problem,
        EquilibriumResult chamberState, double chamberEnthalpy, double entropyOverR)
    {
        double chamberPressure = problem.ChamberPressureBar;
        double gamma = chamberState.IsentropicExponent;
        // The ideal-gas critical ratio Pc/Pt = ((γ+1)/2)^(γ/(γ−1)). For γ = 1.2 this is 1.1^6 =
        // 1.7716, so 68.95 bar gives a first guess of about 38.92 bar.
        double pressure = chamberPressure / Math.Pow(0.5 * gamma + 0.5, gamma / (gamma - 1.0));

        // The temperature of the last trial that landed on a phase transition; zero until one does.
        double frozenTemperature = 0.0;
        EquilibriumResult? throat = null;

        for (int pass = 1; pass <= MaxThroatIterations; pass++)
        {
            throat = _equilibrium.Solve(mixture,
                EquilibriumProblem.Isentropic(entropyOverR, pressure), continueFromPrevious: true);
            if (!throat.Converged)
            {
                return throat;
            }

            // Velocity squared, v^2 = 2(hc - hT).
            double twiceh = 2.0 * (chamberEnthalpy - throat.EnthalpyJPerKg);
            // With no enthalpy drop there is no velocity to compare. The state is handed back, and
            // Solve rejects it.
            if (twiceh <= 0.0)
            {
                return throat;
            }

            double c2 = SonicVelocitySquared(throat);
            gamma = throat.IsentropicExponent;
            // The relative gap between v² and a²; sonic flow means they are equal.
            if (Math.Abs(twiceh - c2) / twiceh <= ThroatTolerance)
            {
                return throat;
            }

            // At sonic flow the factor (1 + γ v²/a²)/(1 + γ) is exactly 1. When the flow is too
            // slow it lowers the pressure. For example, v²/a² = 0.9 with γ = 1.2 scales the
            // pressure by 0.9455.
            double pressureRatio = 1.0 + gamma * (twiceh / c2);
            double estimate = pressure * (pressureRatio / (1.0 + gamma));

            // From the fourth pass on this damped step always takes precedence over the
            // phase-transition branches. For example, trials at 40 and 39 bar give 39.95 bar.
            if (pass > 3)
            {
                // A small step from the higher of the two pressures toward the lower.
                double step = Math.Abs(estimate - pressure) / 20d;
                pressure = Math.Max(estimate, pressure) - step;
            }
            else if (throat.IsAtPhaseTransition)
            {
                // Zero serves as "none seen", since a kelvin temperature is positive.
                frozenTemperature = throat.TemperatureK;
                pressure = estimate;
            }
            else if (frozenTemperature == 0.0)
            {
                pressure = estimate;
            }
            else
            {
                // Moves the pressure so that the temperature returns to the one seen at the
                // phase transition, then takes that state as the throat.
                double logTemperatureRatio = Math.Log(frozenTemperature / throat.TemperatureK);
                double cpOverR = throat.FrozenCpJPerKgK / GasConstant;
                pressure *= Math.Exp(logTemperatureRatio * cpOverR / (throat.GasMolesPerKg * throat.DlnVdlnTAtP));
                // This branch ends the search after one more solve. Its result is returned whether
                // or not it is sonic, and Solve checks whether it converged.
                return _equilibrium.Solve(mixture,
                    EquilibriumProblem.Isentropic(entropyOverR, pressure), continueFromPrevious: true);
            }
        }

        // The loop always runs at least once, so throat is set here.
        return throat!;
    }

    /// <summary>An exit at a given pressure, reached by isentropic expansion from the chamber.</summary>
    private RocketStation? SolveAtPressure(ReactantMixture mixture, double pressureBar,
        double chamberEnthalpy, double entropyOverR, double throatAreaPerMassFlow,
        double cStar, out string? failureReason)
    {
        failureReason = null;

        var state = _equilibrium.Solve(mixture,
            EquilibriumProblem.Isentropic(entropyOverR, pressureBar), continueFromPrevious: true);
        if (!state.Converged)
        {
            failureReason = state.FailureReason;
            return null;
        }

        double velocity = ExpansionVelocity(chamberEnthalpy, state);
        if (double.IsNaN(velocity))
        {
            failureReason = "the enthalpy came out above the chamber's, which is not physical.";
            return null;
        }

        double areaPerMassFlow = AreaPerMassFlow(state, velocity);
        // The area ratio is this station's area per mass flow over the throat's, so it stays free
        // of the mass flow itself.
        return BuildStation(RocketStationKind.Exit, state, velocity, areaPerMassFlow,
            areaPerMassFlow / throatAreaPerMassFlow, cStar);
    }

    /// <summary>
    /// An exit at a given area ratio: the log pressure ratio is guessed, then corrected until
    /// the station's area ratio matches.
    /// </summary>
    private RocketStation? SolveAtAreaRatio(ReactantMixture mixture, RocketProblem problem, double areaRatio,
        double chamberEnthalpy, double entropyOverR, EquilibriumResult throatState, double lnChamberOverThroat,
        double throatAreaPerMassFlow, double cStar, out string? failureReason)
    {
        failureReason = null;
        double logAreaRatio = Math.Log(areaRatio);
        // Both branches guess ln(Pc/Pe) rather than the pressure itself; the loop turns it back
        // into a pressure.
        double lnPressureRatio = areaRatio < 2.0
            ? lnChamberOverThroat + Math.Sqrt(3.294 * logAreaRatio * logAreaRatio + 1.535 * logAreaRatio)
            : throatState.IsentropicExponent + 1.4 * logAreaRatio;

        RocketStation? station = null;
        for (int pass = 1; pass <= MaxAreaIterations; pass++)
        {
            double pressure = problem.ChamberPressureBar / Math.Exp(lnPressureRatio);
            var state = _equilibrium.Solve(mixture,
                EquilibriumProblem.Isentropic(entropyOverR, pressure), continueFromPrevious: true);
            if (!state.Converged)
            {
                failureReason = state.FailureReason;
                return null;
            }

            double velocity = ExpansionVelocity(chamberEnthalpy, state);
            if (double.IsNaN(velocity))
            {
                failureReason = "the enthalpy came out above the chamber's, which is not physical.";
                return null;
            }

            double areaPerMassFlow = AreaPerMassFlow(state, velocity);
            double stationAreaRatio = areaPerMassFlow / throatAreaPerMassFlow;
            station = BuildStation(RocketStationKind.Exit, state, velocity, areaPerMassFlow,
                stationAreaRatio, cStar);
            if (Math.Abs(stationAreaRatio - areaRatio) / areaRatio <= AreaTolerance)
            {
                return station;
            }

            double velocitySquared = velocity * velocity;
            double sonicSquared = SonicVelocitySquared(state);
            // The step is applied to ln(Pc/Pe). With supersonic flow v² > a², so an area below the
            // target raises the pressure ratio. Near Mach 1 the denominator nears zero and the
            // step grows large.
            double correction = state.IsentropicExponent * velocitySquared / (velocitySquared - sonicSquared)
                * (logAreaRatio - Math.Log(stationAreaRatio));
            // Stops when the step becomes negligible, even if the area ratio is still outside the
            // tolerance.
            if (Math.Abs(correction) < AreaTolerance)
            {
                return station;
            }

            lnPressureRatio += correction;
        }

        return station;
    }

    /// <summary>
    /// Builds a station from its state, velocity and area figures.
    /// </summary>
    private static RocketStation BuildStation(RocketStationKind kind, EquilibriumResult state,
        double velocity, double areaPerMassFlow, double areaRatio, double cStar)
    {
        // Pressure thrust per unit mass flow, Pe * A / mass flow, with the pressure in pascals.
        double pressureThrustTerm = state.PressureBar * 100000.0 * areaPerMassFlow;
        return new RocketStation(
            kind, state,
            SonicVelocity(state), velocity, Density(state), areaRatio,
            vacuumIspMPerS: velocity + pressureThrustTerm,
            thrustCoefficient: cStar > 0.0 ? velocity / cStar : double.NaN);
    }

    /// <summary>
    /// Gas velocity from the drop in enthalpy below the chamber's; <see cref="double.NaN"/>
    /// where there is no drop.
    /// </summary>
    private static double ExpansionVelocity(double chamberEnthalpy, EquilibriumResult state)
    {
        double twiceKineticEnergy = 2.0 * (chamberEnthalpy - state.EnthalpyJPerKg);
        // NaN rather than zero, so callers can tell an expansion that gained energy from one at
        // rest.
        return twiceKineticEnergy > 0.0 ? Math.Sqrt(twiceKineticEnergy) : double.NaN;
    }

    /// <summary>
    /// a² = n R γ T. For example, n = 0.04, γ = 1.2 and T = 3000 K give a² of about 1.197e6, so a
    /// is about 1094 m/s.
    /// </summary>
    private static double SonicVelocitySquared(EquilibriumResult state) =>
        state.GasMolesPerKg * GasConstant * state.IsentropicExponent * state.TemperatureK;

    private static double SonicVelocity(EquilibriumResult state) =>
        Math.Sqrt(SonicVelocitySquared(state));

    /// <summary>Flow area per unit mass flow at the given velocity, in square metres per kg/s.</summary>
    private static double AreaPerMassFlow(EquilibriumResult state, double velocity) =>
        state.GasMolesPerKg * GasConstant * state.TemperatureK / (state.PressureBar * 100000.0 * velocity);

    /// <summary>
    /// The ideal-gas law applied to gas moles only; condensed species add no pressure.
    /// AreaPerMassFlow above is 1/(ρv) on the same terms.
    /// </summary>
    private static double Density(EquilibriumResult state) =>
        state.PressureBar * 100000.0 / (state.GasMolesPerKg * GasConstant * state.TemperatureK);
}
