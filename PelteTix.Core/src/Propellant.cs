namespace PelteTix.Core;

/// <summary>
/// A propellant: its burn-rate law r = a·Pc^n (in/s, psi), pressure-range rows (<see cref="PVPs"/>)
/// that replace the base a, n and combustion temperature inside their range, its thermochemistry
/// (C* in ft/s, γ, molar mass in lb/lbmol, temperatures in R, density in lb/in³), the inputs of the
/// erosive-burning models (each derived or defaulted unless overridden), its measured firings, and
/// the ingredient recipe its thermochemistry was computed from.
/// </summary>
public sealed class Propellant
{
    /// <summary>Universal gas constant, ft²/(s²·R) per lb/lbmol (8314.4626 J/(kmol·K)).</summary>
    private const double GasConstantFtSec = 49720.072656954355;
    /// <summary>Universal gas constant, BTU/(lbmol·R).</summary>
    private const double GasConstantBtu = 1.985875278972007;
    /// <summary>Propellant temperature before burning (R), as the Ma model is run with.</summary>
    private const double InitialTempR = 530.0;
    private const double InchesPerFoot = 12.0;
    /// <summary>Lenoir and Robillard's β, which they found to hold across the propellants they
    /// fitted.</summary>
    private const double LenoirRobillardBeta = 53.0;

    // Defaults of the erosive inputs the propellant does not override.
    private const double DefaultErosiveViscosity = 2.6e-05;     // lb/(ft·s)
    private const double DefaultErosivePrandtl = 0.8;
    private const double DefaultErosiveSurfaceTemp = 1300.0;    // R
    private const double DefaultErosiveSolidSpecificHeat = 0.3; // BTU/(lb·R)
    private const double DefaultErosiveRoughness = 0.0;         // in

    private double _ballisticA;
    private double _ballisticN;
    private double _combustionTemp;
    private List<PropellantIngredient> _ingredients = new List<PropellantIngredient>();
    private double? _thermoChamberPressurePsi;
    private bool _thermoStale;

    public string Name { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>lb/in³.</summary>
    public double Density { get; set; }
    /// <summary>Characteristic velocity, ft/s. 0 means none is known.</summary>
    public double CStar { get; set; }
    public double SpecificHeatRatio { get; set; } = 1.25;
    /// <summary>Molar mass of the combustion products, lb/lbmol (= g/mol).</summary>
    public double MolarMass { get; set; }
    /// <summary>Characteristic velocity in seconds (C* / 32.174) as some sources give it.</summary>
    public double ISPStar { get; set; }
    /// <summary>The unit C* was given in (a UnitConversions constant).</summary>
    public int UnitsCSTAR { get; set; } = Constants.UNITS_FT_SEC;
    /// <summary>Set while an importer fills the propellant in: recipe changes made meanwhile do not
    /// mark its thermochemistry stale.</summary>
    public bool Loading { get; set; }

    /// <summary>Pressure-range rows; a row applies for PcLow &lt;= Pc &lt; PcHigh.</summary>
    public List<Pvp> PVPs { get; set; } = new List<Pvp>();

    /// <summary>Measured firings, refit into a and n on request.</summary>
    public List<BurnRateDataPoint> BurnRateData { get; set; } = new List<BurnRateDataPoint>();

    // Erosive-model inputs the user has set; null means derived or defaulted.
    public double? ErosiveBetaOverride { get; set; }
    public double? ErosiveViscosityOverride { get; set; }
    public double? ErosivePrandtlOverride { get; set; }
    public double? ErosiveSurfaceTempOverride { get; set; }
    public double? ErosiveSolidSpecificHeatOverride { get; set; }
    public double? ErosiveCombustionTempOverride { get; set; }
    public double? ErosiveRoughnessOverride { get; set; }

    // ---------------------------------------------------------------------------------------
    // Burn-rate law. p = -1 (or any p no row covers) reads and writes the base values.
    // ---------------------------------------------------------------------------------------

    public double GetBallisticA(double p = -1) => PvpAt(p)?.A ?? _ballisticA;

    public void SetBallisticA(double p, double value)
    {
        Pvp row = PvpAt(p);
        if (row != null) row.A = value; else _ballisticA = value;
    }

    public double GetBallisticN(double p = -1) => PvpAt(p)?.N ?? _ballisticN;

    public void SetBallisticN(double p, double value)
    {
        Pvp row = PvpAt(p);
        if (row != null) row.N = value; else _ballisticN = value;
    }

    /// <summary>Combustion temperature (R).</summary>
    public double GetCombustionTemp(double p = -1) => PvpAt(p)?.CombustionTemp ?? _combustionTemp;

    public void SetCombustionTemp(double p, double value)
    {
        Pvp row = PvpAt(p);
        if (row != null) row.CombustionTemp = value; else _combustionTemp = value;
    }

    private Pvp PvpAt(double p)
    {
        if (p < 0 || PVPs == null) return null;
        foreach (Pvp row in PVPs)
        {
            if (row != null && row.PcLow <= p && p < row.PcHigh) return row;
        }
        return null;
    }

    // ---------------------------------------------------------------------------------------
    // Thermochemistry recipe and where the thermal values came from.
    // ---------------------------------------------------------------------------------------

    /// <summary>The recipe the thermochemistry is computed from. Never null.</summary>
    public List<PropellantIngredient> Ingredients
    {
        get => _ingredients;
        set
        {
            value ??= new List<PropellantIngredient>();
            if (!SameIngredients(_ingredients, value)) NoteRecipeChanged();
            _ingredients = value;
        }
    }

    /// <summary>Chamber pressure (psi) the recipe is analysed at; null when never chosen.</summary>
    public double? ThermoChamberPressurePsi
    {
        get => _thermoChamberPressurePsi;
        set
        {
            if (value != _thermoChamberPressurePsi) NoteRecipeChanged();
            _thermoChamberPressurePsi = value;
        }
    }

    /// <summary>When C*, γ, molar mass and density were last computed from the recipe; null when
    /// they have no recorded origin.</summary>
    public DateTime? ThermoGeneratedUtc { get; private set; }

    /// <summary>Version of the thermochemistry data they were computed with.</summary>
    public int ThermoDataVersion { get; private set; }

    public bool HasGeneratedThermoValues => ThermoGeneratedUtc.HasValue;

    /// <summary>The recipe has changed since the values were computed from it.</summary>
    public bool ThermoValuesAreStale => HasGeneratedThermoValues && _thermoStale;

    /// <summary>Records that the thermal values were just computed from the current recipe.</summary>
    public void MarkThermoGenerated(int dataVersion, DateTime? utc = null)
    {
        ThermoGeneratedUtc = utc ?? DateTime.UtcNow;
        ThermoDataVersion = dataVersion;
        _thermoStale = false;
    }

    /// <summary>Forgets where the thermal values came from (the user has typed over them); the
    /// recipe itself is kept.</summary>
    public void ClearThermoProvenance()
    {
        ThermoGeneratedUtc = null;
        ThermoDataVersion = 0;
        _thermoStale = false;
    }

    /// <summary>Copies the recipe and its provenance; the ingredient list is a new list.</summary>
    public void CopyThermoFrom(Propellant source)
    {
        if (source == null) return;
        _ingredients = new List<PropellantIngredient>(source.Ingredients);
        _thermoChamberPressurePsi = source.ThermoChamberPressurePsi;
        ThermoGeneratedUtc = source.ThermoGeneratedUtc;
        ThermoDataVersion = source.ThermoDataVersion;
        _thermoStale = source._thermoStale;
    }

    /// <summary>Sets the provenance as a file recorded it.</summary>
    internal void RestoreThermoProvenance(DateTime? generatedUtc, int dataVersion, bool stale)
    {
        ThermoGeneratedUtc = generatedUtc;
        ThermoDataVersion = dataVersion;
        _thermoStale = stale;
    }

    private void NoteRecipeChanged()
    {
        if (!Loading && HasGeneratedThermoValues) _thermoStale = true;
    }

    private static bool SameIngredients(List<PropellantIngredient> a, List<PropellantIngredient> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i]?.Name != b[i]?.Name || a[i]?.MassFraction != b[i]?.MassFraction) return false;
        }
        return true;
    }

    // ---------------------------------------------------------------------------------------
    // Ideal-rocket relations (temperatures in R, molar mass in lb/lbmol, C* in ft/s). Each gives
    // 0 for inputs it cannot use.
    // ---------------------------------------------------------------------------------------

    /// <summary>C* = sqrt(γ·R·T/M) / (γ·(2/(γ+1))^((γ+1)/(2(γ-1)))).</summary>
    public static double DeriveCStar(double combustionTempR, double specificHeatRatio, double molarMass)
    {
        if (combustionTempR <= 0 || specificHeatRatio <= 1 || molarMass <= 0) return 0;
        double gamma = specificHeatRatio;
        return Math.Sqrt(gamma * GasConstantFtSec * combustionTempR / molarMass) / ChokedFlowFactor(gamma);
    }

    /// <summary>The combustion temperature (R) that gives this C*: the inverse of
    /// <see cref="DeriveCStar"/>.</summary>
    public static double DeriveCombustionTemp(double cstarFtSec, double specificHeatRatio, double molarMass)
    {
        if (cstarFtSec <= 0 || specificHeatRatio <= 1 || molarMass <= 0) return 0;
        double gamma = specificHeatRatio;
        double root = cstarFtSec * ChokedFlowFactor(gamma);
        return root * root * molarMass / (gamma * GasConstantFtSec);
    }

    // γ·(2/(γ+1))^((γ+1)/(2(γ-1))).
    private static double ChokedFlowFactor(double gamma) =>
        gamma * Math.Pow(2.0 / (gamma + 1.0), (gamma + 1.0) / (2.0 * (gamma - 1.0)));

    /// <summary>Lenoir-Robillard β for a burn-rate law. Their fits put it at 53 whatever the
    /// propellant, so a usable law (a &gt; 0, 0 &lt;= n &lt; 1) gets that; any other gets 0.</summary>
    public static double DeriveErosiveBeta(double a, double n) =>
        a > 0 && n >= 0 && n < 1 ? LenoirRobillardBeta : 0;

    /// <summary>Constant-pressure specific heat of the gas, BTU/(lb·R): γ/(γ-1)·R/M.</summary>
    public double DeriveGasSpecificHeat()
    {
        double gamma = SpecificHeatRatio;
        if (gamma <= 1 || MolarMass <= 0) return 0;
        return gamma / (gamma - 1.0) * GasConstantBtu / MolarMass;
    }

    /// <summary>
    /// Lenoir-Robillard α (for G in lb/(in²·s), L in in, r in in/s) from the turbulent heat-transfer
    /// correlation: α = 0.0288·cp·μ^0.2·Pr^(-2/3)·(Tf - Ts) / (ρ·cs·(Ts - Ti)). Tf is the override,
    /// else the combustion temperature recorded at <paramref name="p"/>, else the one C* implies.
    /// 0 when the inputs give no heating.
    /// </summary>
    public double DeriveAlpha(double p = -1)
    {
        double cp = DeriveGasSpecificHeat();
        double viscosity = GetErosiveViscosity() / InchesPerFoot; // lb/(in·s)
        double prandtl = GetErosivePrandtl();
        double surfaceTemp = GetErosiveSurfaceTemp();
        double solidSpecificHeat = GetErosiveSolidSpecificHeat();
        double recorded = GetCombustionTemp(p);
        double flameTemp = ErosiveCombustionTempOverride
            ?? (recorded > 0 ? recorded : DeriveCombustionTemp(CStar, SpecificHeatRatio, MolarMass));
        if (cp <= 0 || viscosity <= 0 || prandtl <= 0 || Density <= 0 || solidSpecificHeat <= 0
            || surfaceTemp <= InitialTempR || flameTemp <= surfaceTemp)
        {
            return 0;
        }
        return 0.0288 * cp * Math.Pow(viscosity, 0.2) * Math.Pow(prandtl, -2.0 / 3.0)
            * (flameTemp - surfaceTemp) / (Density * solidSpecificHeat * (surfaceTemp - InitialTempR));
    }

    public double GetErosiveBeta(double p = -1) =>
        ErosiveBetaOverride ?? DeriveErosiveBeta(GetBallisticA(p), GetBallisticN(p));

    /// <summary>Gas viscosity, lb/(ft·s).</summary>
    public double GetErosiveViscosity() => ErosiveViscosityOverride ?? DefaultErosiveViscosity;

    public double GetErosivePrandtl() => ErosivePrandtlOverride ?? DefaultErosivePrandtl;

    /// <summary>Burning-surface temperature, R.</summary>
    public double GetErosiveSurfaceTemp() => ErosiveSurfaceTempOverride ?? DefaultErosiveSurfaceTemp;

    /// <summary>Specific heat of the solid propellant, BTU/(lb·R).</summary>
    public double GetErosiveSolidSpecificHeat() => ErosiveSolidSpecificHeatOverride ?? DefaultErosiveSolidSpecificHeat;

    /// <summary>Port wall roughness, in.</summary>
    public double GetErosiveRoughness() => ErosiveRoughnessOverride ?? DefaultErosiveRoughness;

    /// <summary>Whether this propellant has what the model needs to give an erosive rate.</summary>
    public bool SupportsErosiveModel(ErosiveRateModel model)
    {
        switch (model)
        {
            case ErosiveRateModel.LenoirRobillard:
                return DeriveAlpha() > 0;
            case ErosiveRateModel.MukundaPaul:
                return Density > 0 && GetErosiveViscosity() > 0;
            case ErosiveRateModel.Ma:
                // The same flame temperature and limits the Ma solver uses.
                double flameTemp = ErosiveCombustionTempOverride ?? DeriveCombustionTemp(CStar, SpecificHeatRatio, MolarMass);
                double surfaceTemp = GetErosiveSurfaceTemp();
                return Density > 0 && DeriveGasSpecificHeat() > 0 && GetErosiveViscosity() > 0
                    && GetErosivePrandtl() > 0 && GetErosiveSolidSpecificHeat() > 0
                    && surfaceTemp > InitialTempR && flameTemp > surfaceTemp;
            default:
                return true;
        }
    }
}

/// <summary>
/// A pressure-range row of a propellant: inside PcLow &lt;= Pc &lt; PcHigh (psi) its a, n and
/// thermochemistry replace the propellant's base values.
/// </summary>
public sealed class Pvp
{
    public double PcLow { get; set; }
    public double PcHigh { get; set; }
    public double A { get; set; }
    public double N { get; set; }
    /// <summary>Characteristic velocity in seconds.</summary>
    public double ISPChar { get; set; }
    /// <summary>R.</summary>
    public double CombustionTemp { get; set; }
    /// <summary>0 when the row does not give one.</summary>
    public double SpecificHeatRatio { get; set; }
    /// <summary>0 when the row does not give one.</summary>
    public double MolarMass { get; set; }
}

/// <summary>An ingredient of a propellant's recipe, by its ingredient-table name, with its share of
/// the mix by mass.</summary>
public sealed class PropellantIngredient
{
    public PropellantIngredient(string name, double massFraction)
    {
        Name = name;
        MassFraction = massFraction;
    }

    public string Name { get; }
    public double MassFraction { get; }
}
