namespace PelteTix.Thermo;

/// <summary>
/// An ingredient named as it appears in the ingredient table, with its share of the mix by mass.
/// Mixture density divides by the total of these, so for density only their ratios matter.
/// </summary>
public sealed class ThermoIngredient
{
    public string Name { get; }
    public double MassFraction { get; }

    public ThermoIngredient(string name, double massFraction)
    {
        this.Name = name;
        this.MassFraction = massFraction;
    }

    public override string ToString()
    {
        // Shows the fraction as a percentage, so 0.685 prints as "68.5%".
        return $"{this.Name} {this.MassFraction * 100d:0.###}%";
    }
}

/// <summary>
/// One chamber product species with its mole fraction. IsCondensed is set for every species that is
/// not a gas.
/// </summary>
public sealed class ThermoProduct
{
    public string Name { get; }
    public double MoleFraction { get; }
    public bool IsCondensed { get; }

    public ThermoProduct(string name, double moleFraction, bool isCondensed)
    {
        this.Name = name;
        this.MoleFraction = moleFraction;
        this.IsCondensed = isCondensed;
    }

    public override string ToString()
    {
        return $"{this.Name} {this.MoleFraction:0.####}";
    }
}

public sealed class ThermoResult
{
    ///<summary>Characteristic velocity c*, in feet per second.</summary>
    public double CStarFtPerSec { get; }

    ///<summary>Isentropic exponent gamma at the chamber.</summary>
    public double Gamma { get; }

    ///<summary>Average gas molar mass at the chamber, in grams per mole.</summary>
    public double MolarMass { get; }

    ///<summary>Chamber temperature, in degrees Rankine.</summary>
    public double CombustionTempR { get; }

    ///<summary>Specific impulse at the exit pressure, in seconds.</summary>
    public double IdealIspSeconds { get; }

    ///<summary>Vacuum specific impulse at the throat, in seconds.</summary>
    public double ThroatIspSeconds { get; }

    ///<summary>Bulk density of the mixed propellant, in pounds per cubic inch.</summary>
    public double DensityLbPerIn3 { get; }

    ///<summary>The dominant equilibrium products at the chamber, gases and condensates together.</summary>
    public System.Collections.Generic.IReadOnlyList<ThermoProduct> Products { get; }

    public ThermoResult(double cStarFtPerSec, double gamma, double molarMass,
        double combustionTempR, double idealIspSeconds, double throatIspSeconds,
        double densityLbPerIn3, System.Collections.Generic.IReadOnlyList<ThermoProduct> products)
    {
        this.CStarFtPerSec = cStarFtPerSec;
        this.Gamma = gamma;
        this.MolarMass = molarMass;
        this.CombustionTempR = combustionTempR;
        this.IdealIspSeconds = idealIspSeconds;
        this.ThroatIspSeconds = throatIspSeconds;
        this.DensityLbPerIn3 = densityLbPerIn3;
        // A null list becomes empty, so callers can enumerate Products without a null check.
        this.Products = products ?? System.Array.Empty<ThermoProduct>();
    }
}

///<summary>
///A propellant that could not be analysed - a missing ingredient, a pressure that
///makes no propellant, or equilibrium that did not converge. The message is written
///to be shown to the user.
///</summary>
public sealed class ThermoAnalysisException : System.Exception
{
    public ThermoAnalysisException(string message) : base(message) { }
}

///<summary>
///Runs a propellant mix through the rocket solver and converts the results to US units.
///</summary>
public static class PropellantAnalyzer
{
    const double MetresPerSecondToFeetPerSecond = 3.280839895;
    const double KelvinToRankine = 1.8;
    const double PsiToBar = 0.0689475729;
    const double GramsPerCubicCentimetreToPoundsPerCubicInch = 0.0361272929;

    ///<summary>
    ///The nominal sea-level pressure, used as the default exit pressure.
    ///</summary>
    public const double SeaLevelPressurePsi = 14.7;

    ///<summary>
    ///The version of this data model.
    ///</summary>
    public const int DataVersion = 1;

    ///<summary>
    ///Analyse a mix at a chosen chamber and exit pressure against the seed ingredient table.
    ///The exit pressure defaults to the nominal sea-level pressure; it must be above zero and
    ///below the chamber, or the expansion has no pressure ratio and no propellant.
    ///</summary>
    public static ThermoResult Analyze(System.Collections.Generic.IReadOnlyList<ThermoIngredient> mix,
        double chamberPressurePsi, double exitPressurePsi = SeaLevelPressurePsi)
    {
        // Names resolve only against IngredientTable.SeedOnly(). Pass a table to the other
        // overload to resolve against anything else.
        return Analyze(mix, chamberPressurePsi, exitPressurePsi, PelteTix.Thermo.Ingredients.IngredientTable.SeedOnly());
    }

    ///<summary>
    ///Analyse a mix against an explicit ingredient table.
    ///</summary>
    public static ThermoResult Analyze(System.Collections.Generic.IReadOnlyList<ThermoIngredient> mix,
        double chamberPressurePsi, double exitPressurePsi,
        PelteTix.Thermo.Ingredients.IngredientTable ingredients)
    {
        // An empty mix is a failure shown to the user. A missing table is a programming error and
        // throws ArgumentNullException instead.
        if (mix == null || mix.Count == 0)
        {
            throw new ThermoAnalysisException("This propellant has no ingredients to analyse.");
        }
        if (ingredients == null)
        {
            throw new System.ArgumentNullException(nameof(ingredients));
        }
        if (chamberPressurePsi <= 0.0)
        {
            throw new ThermoAnalysisException(
                $"Chamber pressure must be above zero to analyse a propellant (got {chamberPressurePsi:0.##} psi).");
        }
        // Equality is rejected too. It would give a pressure ratio of exactly 1, which
        // RocketProblem refuses with an ArgumentOutOfRangeException rather than a message for the
        // user.
        if (exitPressurePsi <= 0.0 || exitPressurePsi >= chamberPressurePsi)
        {
            throw new ThermoAnalysisException(
                $"Exit pressure ({exitPressurePsi:0.##} psi) must be above zero and below the chamber " +
                $"pressure ({chamberPressurePsi:0.##} psi).");
        }

        // Null entries and fractions at or below zero are dropped before lookup. An ingredient at
        // zero percent therefore need not exist in the table.
        var positive = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Where(mix, (System.Func<ThermoIngredient, bool>)(i => i != null && i.MassFraction > 0.0)));
        if (positive.Count == 0)
        {
            throw new ThermoAnalysisException("Every ingredient in this propellant is at zero percent.");
        }

        var resolved = new System.Collections.Generic.List<(PelteTix.Thermo.Ingredients.Ingredient ingredient, double mass)>();
        foreach (var component in positive)
        {
            // One unknown name fails the whole analysis, even if every other name resolves.
            var ingredient = ingredients.Find(component.Name);
            if (ingredient == null)
            {
                throw new ThermoAnalysisException(
                    "No ingredient named '" + component.Name + "'. It may have been renamed or removed from your " +
                    "ingredient overlay since this propellant was last analysed."
                );
            }

            resolved.Add((ingredient, component.MassFraction));
        }

        var reactants = PelteTix.Thermo.Equilibrium.ReactantMixture.FromWeights(System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Select(resolved, (System.Func<(PelteTix.Thermo.Ingredients.Ingredient ingredient, double mass), (PelteTix.Thermo.Equilibrium.Reactant reactant, double weight)>)
                (r => (r.ingredient.ToReactant(), r.mass)))));
        // The solver takes bar and a ratio. A 1000 psi chamber is about 68.95 bar, and with a 14.7
        // psi exit the ratio is about 68.03.
        var problem = new PelteTix.Thermo.Rocket.RocketProblem(chamberPressurePsi * PsiToBar)
            .WithPressureRatios(chamberPressurePsi / exitPressurePsi);
        var solver = new PelteTix.Thermo.Rocket.RocketSolver(
            PelteTix.Thermo.Equilibrium.ProductSet.For(reactants));
        var solution = solver.Solve(reactants, problem);
        if (!solution.Converged)
        {
            throw new ThermoAnalysisException("This propellant could not be analysed: " + solution.FailureReason);
        }

        // Only one pressure ratio is requested, so the first exit is the only one. A converged
        // solution carries both the exit and the throat; the zero fallbacks only cover their
        // absence.
        var exit = System.Linq.Enumerable.FirstOrDefault(solution.Exits);
        // c* goes from m/s to ft/s and temperature from kelvin to Rankine; for example, 3000 K is
        // 5400 °R.
        return new ThermoResult(
            cStarFtPerSec: solution.CharacteristicVelocityMPerS * MetresPerSecondToFeetPerSecond,
            gamma: solution.Chamber.State.OffTransitionIsentropicExponent,
            molarMass: solution.Chamber.State.MolarMassGPerMol,
            combustionTempR: solution.Chamber.TemperatureK * KelvinToRankine,
            idealIspSeconds: exit != null ? exit.IspSeconds : 0.0,
            throatIspSeconds: solution.Throat != null ? solution.Throat.VacuumIspSeconds : 0.0,
            densityLbPerIn3: MixtureDensity(resolved),
            products: TopProducts(solution.Chamber.State)
        );
    }

    ///<summary>
    ///Mixture density by mass-weighted reciprocal density, pure-ingredient densities
    ///combining by mass. Returns pounds per cubic inch.
    ///</summary>
    static double MixtureDensity(System.Collections.Generic.IReadOnlyList<(PelteTix.Thermo.Ingredients.Ingredient ingredient, double mass)> parts)
    {
        // Density is total mass over total volume, so ingredients combine through reciprocal
        // densities. For example, 70 parts at 1.95 g/cm3 and 30 at 2.70 give 100 / (35.90 + 11.11)
        // = 2.127 g/cm3, about 0.0769 lb/in3.
        double massTotal = System.Linq.Enumerable.Sum(parts, (System.Func<(PelteTix.Thermo.Ingredients.Ingredient ingredient, double mass), double>)(p => p.mass));
        // No mass means no density; this returns zero rather than dividing.
        if (massTotal <= 0.0)
        {
            return 0.0;
        }

        double specificVolume = System.Linq.Enumerable.Sum(parts, (System.Func<(PelteTix.Thermo.Ingredients.Ingredient ingredient, double mass), double>)(p => p.mass / p.ingredient.DensityGPerCm3));
        // A non-positive volume also reports zero rather than a negative or infinite density.
        if (specificVolume <= 0.0)
        {
            return 0.0;
        }

        return (massTotal / specificVolume) * GramsPerCubicCentimetreToPoundsPerCubicInch;
    }

    ///<summary>
    ///The product species worth showing - every species above a ten-thousandth of the
    ///mixture, gas and condensed phase alike, largest first.
    ///</summary>
    static System.Collections.Generic.IReadOnlyList<ThermoProduct> TopProducts(PelteTix.Thermo.Equilibrium.EquilibriumResult chamber)
    {
        // The cut at 1e-4 is strict. OrderByDescending is stable, so species with equal fractions
        // keep the solver's order.
        return System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Select(
                System.Linq.Enumerable.OrderByDescending(
                    System.Linq.Enumerable.Where(chamber.Products, (System.Func<PelteTix.Thermo.Equilibrium.ProductAmount, bool>)(p => p.MoleFraction > 1e-4)),
                    (System.Func<PelteTix.Thermo.Equilibrium.ProductAmount, double>)(p => p.MoleFraction)),
                (System.Func<PelteTix.Thermo.Equilibrium.ProductAmount, ThermoProduct>)(p => new ThermoProduct(p.Species.Name, p.MoleFraction, !p.Species.IsGas))));
    }
}
