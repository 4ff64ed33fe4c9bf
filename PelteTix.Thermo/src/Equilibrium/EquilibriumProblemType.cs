using PelteTix.Thermo.Ingredients;

namespace PelteTix.Thermo.Equilibrium;

/// <summary>The property that is held constant alongside pressure.</summary>
public enum EquilibriumProblemType
{
    /// <summary>Given temperature and pressure.</summary>
    TemperaturePressure,

    /// <summary>Given specific enthalpy and pressure (e.g. adiabatic flame temperature). <see cref="EquilibriumProblem.Temperature"/> is the initial iterate.</summary>
    EnthalpyPressure,

    /// <summary>Given specific entropy and pressure, as in an isentropic nozzle expansion. <see cref="EquilibriumProblem.Temperature"/> is the initial iterate.</summary>
    EntropyPressure,
}
