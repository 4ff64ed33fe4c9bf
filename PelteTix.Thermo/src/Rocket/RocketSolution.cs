namespace PelteTix.Thermo.Rocket;

using System;
using System.Collections.Generic;
using PelteTix.Thermo.Equilibrium;

/// <summary>
/// A solved rocket: a chamber, a throat, and one station per requested exit.
/// </summary>
/// <remarks>
/// Units follow the underlying solver: bar, kelvin, metres per second.
/// </remarks>
public sealed class RocketSolution
{
    /// <summary>
    /// False when the problem had no convergent solution - an unsolvable chamber, throat or
    /// exit. The characteristic velocity is <see cref="double.NaN"/> in that case.
    /// </summary>
    public bool Converged { get; }

    /// <summary>Why it failed, written for a person; empty when it succeeded.</summary>
    public string FailureReason { get; }

    /// <summary>The combustion (total-enthalpy) state. Present whenever the chamber itself solved.</summary>
    public RocketStation? Chamber { get; }

    /// <summary>The throat station; where the flow is sonic.</summary>
    public RocketStation? Throat { get; }

    /// <summary>
    /// One station per requested nozzle exit, in the order the pressure ratios and then the
    /// area ratios were given. Empty when there are none.
    /// </summary>
    public IReadOnlyList<RocketStation> Exits { get; }

    /// <summary>Every station, chamber first.</summary>
    public IEnumerable<RocketStation> Stations
    {
        get
        {
            // Chamber may be null on failure, and Throat is null on every failure, so only the
            // stations that exist are yielded.
            if (Chamber is not null)
            {
                yield return Chamber;
            }

            if (Throat is not null)
            {
                yield return Throat;
            }

            foreach (var exit in Exits)
            {
                yield return exit;
            }
        }
    }

    /// <summary>
    /// Characteristic velocity C*, in metres per second.
    /// </summary>
    public double CharacteristicVelocityMPerS { get; }

    internal RocketSolution(bool converged, string failureReason,
                            RocketStation? chamber, RocketStation? throat,
                            IReadOnlyList<RocketStation>? exits, double characteristicVelocityMPerS)
    {
        Converged = converged;
        // A null reason becomes empty, which keeps the rule that success has an empty reason.
        FailureReason = failureReason ?? string.Empty;
        Chamber = chamber;
        Throat = throat;
        // Failures pass no exits; this leaves Exits empty rather than null.
        Exits = exits ?? Array.Empty<RocketStation>();
        CharacteristicVelocityMPerS = characteristicVelocityMPerS;
    }

    /// <summary>
    /// A failure never carries a throat or exits, and its c* is NaN. The chamber is passed in
    /// whenever it solved, so it can still be inspected.
    /// </summary>
    internal static RocketSolution Failed(string reason, RocketStation? chamber = null) =>
        new RocketSolution(false, reason, chamber, null, null, double.NaN);

    /// <summary>A one-line summary.</summary>
    public override string ToString() => Converged
        ? $"Tc = {Chamber!.TemperatureK:0.} K, c* = {CharacteristicVelocityMPerS:0.} m/s, {Exits.Count} exit station(s)"
        : "Did not converge: " + FailureReason;
}
