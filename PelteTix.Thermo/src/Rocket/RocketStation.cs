namespace PelteTix.Thermo.Rocket;

using PelteTix.Thermo.Equilibrium;

/// <summary>
/// One station in a rocket calculation: the chamber, the throat, or an exit.
/// </summary>
/// <remarks>
/// The area ratio is quoted against the throat - chamber stations carry <see cref="double.NaN"/>
/// for it, since the chamber is not part of the nozzle.
/// </remarks>
public sealed class RocketStation
{
    /// <summary>Standard gravity, used to convert exhaust velocity to specific impulse.</summary>
    public const double StandardGravity = 9.80665;

    /// <summary>Which station this is.</summary>
    public RocketStationKind Kind { get; }

    /// <summary>
    /// The state the equilibrium solver returned there.
    /// </summary>
    public EquilibriumResult State { get; }

    /// <summary>Pressure, in bar.</summary>
    public double PressureBar => State.PressureBar;

    /// <summary>Temperature, in kelvin.</summary>
    public double TemperatureK => State.TemperatureK;

    /// <summary>
    /// Speed of sound at the station, in metres per second.
    /// </summary>
    public double SonicVelocityMPerS { get; }

    /// <summary>Velocity of the gas at the station, in metres per second.</summary>
    public double VelocityMPerS { get; }

    /// <summary>
    /// Mach number, its denominator being <see cref="SonicVelocityMPerS"/>. When
    /// <see cref="VelocityMPerS"/> exceeds it the flow is supersonic and this is greater than 1.
    /// Zero where the sonic speed is not meaningfully positive.
    /// </summary>
    public double MachNumber => SonicVelocityMPerS > 0.0 ? VelocityMPerS / SonicVelocityMPerS : 0.0;

    /// <summary>Gas density at the station, in kilograms per cubic metre.</summary>
    public double DensityKgPerM3 { get; }

    /// <summary>Area ratio A/At; <see cref="double.NaN"/> at the chamber and 1 at the throat.</summary>
    public double AreaRatio { get; }

    /// <summary>
    /// Specific impulse in metres per second - the gas velocity at the station.
    /// </summary>
    public double IspMPerS => VelocityMPerS;

    /// <summary>Specific impulse in seconds, reference to standard gravity.</summary>
    public double IspSeconds => VelocityMPerS / StandardGravity;

    /// <summary>
    /// Vacuum specific impulse, in metres per second: the gas velocity plus the pressure
    /// thrust per unit mass flow.
    /// </summary>
    public double VacuumIspMPerS { get; }

    /// <summary>Vacuum specific impulse in seconds, reference to standard gravity.</summary>
    public double VacuumIspSeconds => VacuumIspMPerS / StandardGravity;

    /// <summary>
    /// Thrust coefficient Cf = Ve/C*.
    /// </summary>
    public double ThrustCoefficient { get; }

    /// <summary>
    /// Only the solver builds stations. The chamber is given zero velocity and NaN for area ratio,
    /// vacuum Isp and thrust coefficient, so its Mach number and IspSeconds both come out zero.
    /// </summary>
    internal RocketStation(RocketStationKind kind, EquilibriumResult state, double sonicVelocityMPerS,
                           double velocityMPerS, double densityKgPerM3, double areaRatio,
                           double vacuumIspMPerS, double thrustCoefficient)
    {
        Kind = kind;
        State = state;
        SonicVelocityMPerS = sonicVelocityMPerS;
        VelocityMPerS = velocityMPerS;
        DensityKgPerM3 = densityKgPerM3;
        AreaRatio = areaRatio;
        VacuumIspMPerS = vacuumIspMPerS;
        ThrustCoefficient = thrustCoefficient;
    }

    /// <summary>A one-line description of the station.</summary>
    public override string ToString() =>
        $"{Kind} {PressureBar:0.###} bar, {TemperatureK:0.} K, M = {MachNumber:0.###}";
}
