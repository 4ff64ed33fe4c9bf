using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteTix.Thermo.Equilibrium;

/// <summary>
/// The outcome of one <see cref="EquilibriumSolver.Solve(ReactantMixture, EquilibriumProblem)"/> call: the equilibrium composition at
/// the requested state, and the derivatives that describe how its properties respond to a further
/// change in that state.
/// </summary>
/// <remarks>
/// Properties come in a frozen form, which holds the composition fixed, and an equilibrium form,
/// which lets the composition respond to the state.
/// </remarks>
public sealed class EquilibriumResult
{
    /// <summary>True when the solver reached its convergence criteria.</summary>
    public bool Converged { get; }

    /// <summary>Why the solver stopped without converging; empty when <see cref="Converged"/> is true.</summary>
    public string FailureReason { get; }

    /// <summary>The temperature at the solution. For a constant-temperature problem this is the requested temperature.</summary>
    public double TemperatureK { get; }

    /// <summary>The pressure at the solution, in bar.</summary>
    public double PressureBar { get; }

    /// <summary>
    /// Moles of gaseous products formed per kilogram of reactant at this state.
    /// <see cref="MolarMassGPerMol"/> is recovered from this.
    /// </summary>
    public double GasMolesPerKg { get; }

    /// <summary>Mean molar mass of the gaseous products, in g/mol.</summary>
    public double MolarMassGPerMol
    {
        get
        {
            // Zero, negative and NaN all fail this test, so they give NaN rather than an infinite
            // or negative molar mass.
            if (!(GasMolesPerKg > 0d)) return double.NaN;
            return 1d / GasMolesPerKg;
        }
    }

    /// <summary>Specific enthalpy of the gaseous products, in J/kg, including formation enthalpy.</summary>
    public double EnthalpyJPerKg { get; }

    /// <summary>Specific entropy of the gaseous products, in J/(kg.K).</summary>
    public double EntropyJPerKgK { get; }

    /// <summary>Frozen specific heat at constant pressure, in J/(kg.K).</summary>
    public double FrozenCpJPerKgK { get; }

    /// <summary>Frozen specific heat at constant volume, in J/(kg.K).</summary>
    public double FrozenCvJPerKgK { get; }

    /// <summary>Frozen ratio of specific heats, computed from the frozen cp and cv.</summary>
    public double FrozenGamma => FrozenCvJPerKgK > 0d ? FrozenCpJPerKgK / FrozenCvJPerKgK : double.NaN;

    /// <summary>Equilibrium specific heat at constant pressure, in J/(kg.K), including the reaction contribution.</summary>
    public double EquilibriumCpJPerKgK { get; }

    /// <summary>Equilibrium specific heat at constant volume, in J/(kg.K).</summary>
    public double EquilibriumCvJPerKgK { get; }

    /// <summary>
    /// Isentropic exponent gamma_s, the quantity that sets the speed of sound along an
    /// isentropic path: c = sqrt(gamma_s p / rho).
    /// </summary>
    public double IsentropicExponent { get; }

    /// <summary>
    /// Isentropic exponent along a path that holds the equilibrium composition fixed
    /// rather than leaving the reaction to respond.
    /// </summary>
    public double OffTransitionIsentropicExponent { get; }

    /// <summary>(d ln v / d ln T)_p with the composition free to recombine.</summary>
    public double DlnVdlnTAtP { get; }

    /// <summary>(d ln v / d ln p)_T with the composition free to recombine.</summary>
    public double DlnVdlnPAtT { get; }

    /// <summary>Mass fraction of the products that are condensed phases at this state.</summary>
    public double CondensedMassFraction { get; }

    /// <summary>
    /// True when this state holds both phases of a two-phase condensed product at once, where
    /// <see cref="DlnVdlnTAtP"/> and <see cref="IsentropicExponent"/> should be read with care.
    /// </summary>
    public bool IsAtPhaseTransition { get; }

    /// <summary>The amount of each product, largest first.</summary>
    public IReadOnlyList<ProductAmount> Products { get; }

    /// <summary>Number of Newton iterations the solver took.</summary>
    public int Iterations { get; }

    /// <summary>
    /// Only the solver builds results. The product list is kept by reference, so the caller that
    /// passes it must not change it afterwards.
    /// </summary>
    internal EquilibriumResult(
        bool converged, string failureReason, double temperatureK, double pressureBar,
        double gasMolesPerKg, double enthalpyJPerKg,
        double entropyJPerKgK, double frozenCpJPerKgK, double frozenCvJPerKgK,
        double equilibriumCpJPerKgK, double equilibriumCvJPerKgK,
        double isentropicExponent, double offTransitionIsentropicExponent,
        double dlnVdlnTAtP, double dlnVdlnPAtT, double condensedMassFraction, bool isAtPhaseTransition,
        IReadOnlyList<ProductAmount> products, int iterations)
    {
        Converged = converged;
        // A null reason becomes empty, so FailureReason is never null.
        FailureReason = failureReason ?? string.Empty;
        TemperatureK = temperatureK;
        PressureBar = pressureBar;
        GasMolesPerKg = gasMolesPerKg;
        EnthalpyJPerKg = enthalpyJPerKg;
        EntropyJPerKgK = entropyJPerKgK;
        FrozenCpJPerKgK = frozenCpJPerKgK;
        FrozenCvJPerKgK = frozenCvJPerKgK;
        EquilibriumCpJPerKgK = equilibriumCpJPerKgK;
        EquilibriumCvJPerKgK = equilibriumCvJPerKgK;
        IsentropicExponent = isentropicExponent;
        OffTransitionIsentropicExponent = offTransitionIsentropicExponent;
        DlnVdlnTAtP = dlnVdlnTAtP;
        DlnVdlnPAtT = dlnVdlnPAtT;
        CondensedMassFraction = condensedMassFraction;
        IsAtPhaseTransition = isAtPhaseTransition;
        Products = products;
        Iterations = iterations;
    }

    /// <summary>The mole fraction of a named species, zero if it did not form.</summary>
    public double MoleFractionOf(string speciesName)
    {
        // Ordinal match, so case matters. A failed result has no products and returns zero here,
        // the same as for a species that did not form.
        foreach (var p in Products)
        {
            if (string.Equals(p.Species.Name, speciesName, StringComparison.Ordinal))
                return p.MoleFraction;
        }
        return 0d;
    }

    public override string ToString()
    {
        // A failed result carries NaN properties and no products, so only the reason is printed.
        if (!Converged)
            return "Did not converge: " + FailureReason;
        // Products arrive sorted by moles per kg, largest first, so these four are the most
        // abundant.
        return $"{TemperatureK:0.#} K, {PressureBar:0.###} bar, M = {MolarMassGPerMol:0.###} g/mol, " +
               $"{string.Join(", ", Products.Take(4).Select(p => p.ToString()))}";
    }
}
