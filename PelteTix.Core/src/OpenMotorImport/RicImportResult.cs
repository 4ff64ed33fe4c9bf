using System.Collections.Generic;
using System.Linq;

namespace PelteTix.Core.OpenMotorImport;

/// <summary>The outcome of importing a .ric grain: the propellant block + its grains.</summary>
public class RicImportResult
{
    /// <summary>The propellant block, if the .ric carried one.</summary>
    public Propellant? Propellant { get; set; }

    // ---- openMotor nozzle block (§M.23.7) ----
    // None of these fields apply to TB (there's no throat, divergence, or nozzle geometry in a
    // tube-and-bulkhead motor), hence nullable.

    /// <summary>Throat diameter (inches), from MotorConfiguration/Nozzle/@throat=<c>T</c>. Null for a TB .ric.</summary>
    public double? ThroatDiameterIn { get; set; }

    /// <summary>Exit diameter (inches), from MotorConfiguration/Nozzle/@exit=<c>E</c>. Null for a TB .ric.</summary>
    public double? ExitDiameterIn { get; set; }

    /// <summary>Nozzle efficiency percentage, from Nozzle/@efficiency=<c>eff</c>. Null for a TB .ric.</summary>
    public short? NozzleEfficiencyPercent { get; set; }

    /// <summary>Throat length (inches), from Nozzle/@entrant=<c>n</c>. Null for a TB .ric.</summary>
    public double? NozzleThroatLengthIn { get; set; }

    /// <summary>Convergent-section half-angle (degrees), from Nozzle/@lambda1=<c>l1</c>. Null for a TB .ric.</summary>
    public double? NozzleConvergenceAngleDeg { get; set; }

    /// <summary>Divergent-section half-angle (degrees), from Nozzle/@lambda2=<c>l2</c>. Null for a TB .ric.</summary>
    public double? NozzleDivergenceAngleDeg { get; set; }

    /// <summary>Nozzle erosion coefficient (in/s per psi), from Nozzle/@erosion=<c>er</c>. Null for a TB .ric.</summary>
    public double? NozzleErosionCoeffInPerSecPsi { get; set; }

    /// <summary>Nozzle slag coefficient (psi per in/s), from Nozzle/@slag=<c>s</c>. Null for a TB .ric.</summary>
    public double? NozzleSlagCoeffInPsiPerSec { get; set; }

    // ---- openMotor simulation-configuration block (§M.23.7) ----

    /// <summary>Ambient pressure (psi), from SimulationConfiguration/@ambientPressure=<c>ap</c>.</summary>
    public double? AmbientPressurePsi { get; set; }

    /// <summary>Simulation timestep (seconds), from SimulationConfiguration/@timestep=<c>t</c>.</summary>
    public double? TimestepSec { get; set; }

    /// <summary>The imported grains.</summary>
    public List<Grain> Grains { get; } = new();

    /// <summary>Record of what was glossed (arc substitutions, anything unsupported).</summary>
    public List<string> Warnings { get; } = new();
}
