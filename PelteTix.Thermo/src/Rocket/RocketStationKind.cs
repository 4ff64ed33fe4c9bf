namespace PelteTix.Thermo.Rocket;

/// <summary>Where along the expansion a <see cref="ShiftingEquilibriumSolver.NozzleStation"/> was taken.</summary>
public enum RocketStationKind
{
    /// <summary>The combustion chamber, before the nozzle convergence.</summary>
    Chamber,

    /// <summary>The nozzle throat.</summary>
    Throat,

    /// <summary>An expansion point (an area ratio or the prescribed exit condition).</summary>
    Exit,
}
