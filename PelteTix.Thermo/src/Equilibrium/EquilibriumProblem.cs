using System;

namespace PelteTix.Thermo.Equilibrium;

/// <summary>
/// One equilibrium problem: the pressure and the second property held fixed with it.
/// </summary>
/// <remarks>
/// <see cref="State1"/> carries the fixed property in the units the solver compares it in:
/// kelvin for a fixed temperature, the mixture's H/R per gram for a fixed enthalpy, and the sum
/// of moles times S/R per gram for a fixed entropy.
/// </remarks>
public sealed class EquilibriumProblem
{
    /// <summary>Initial temperature iterate of enthalpy and entropy problems, in K.</summary>
    private const double InitialGuessK = 3800d;

    /// <summary>Which property is held constant alongside pressure.</summary>
    public EquilibriumProblemType Type { get; }

    /// <summary>Pressure in bar.</summary>
    public double PressureBar { get; }

    /// <summary>The fixed property, in the units described on the class.</summary>
    public double State1 { get; }

    /// <summary>The given temperature of a temperature problem, else the initial iterate, in K.</summary>
    public double Temperature => IsConstantTemperature ? State1 : InitialGuessK;

    public bool IsConstantTemperature => Type == EquilibriumProblemType.TemperaturePressure;

    public bool IsConstantEntropy => Type == EquilibriumProblemType.EntropyPressure;

    private EquilibriumProblem(EquilibriumProblemType type, double state1, double pressureBar)
    {
        Type = type;
        State1 = state1;
        PressureBar = pressureBar;
    }

    /// <summary>Combustion at constant pressure: the products keep the reactants' enthalpy.</summary>
    public static EquilibriumProblem Adiabatic(ReactantMixture mixture, double pressureBar)
    {
        if (mixture is null) throw new ArgumentNullException(nameof(mixture));
        return new EquilibriumProblem(EquilibriumProblemType.EnthalpyPressure, mixture.EnthalpyOverR, pressureBar);
    }

    /// <summary>
    /// Expansion at constant entropy, given as the sum of moles times S/R per gram (a state's
    /// entropy in J/(kg.K) divided by 8314.51).
    /// </summary>
    public static EquilibriumProblem Isentropic(double entropyOverR, double pressureBar) =>
        new EquilibriumProblem(EquilibriumProblemType.EntropyPressure, entropyOverR, pressureBar);

    public override string ToString() => $"{Type} at {PressureBar:0.###} bar, state {State1:0.####}";
}
