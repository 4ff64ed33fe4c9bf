using System;
using System.Collections.Generic;
using PelteTix.Thermo.Data;
using PelteTix.Thermo.Equilibrium;

namespace PelteTix.Thermo.Ingredients
{
    /// <summary>
    /// An ingredient: the raw material a propellant is mixed from, carrying everything the energetics need to
    /// turn a percentage of it into enthalpy and mass.
    /// </summary>
    public sealed class Ingredient
    {
        /// <summary>The name a propellant recipe refers to this ingredient by.</summary>
        public string Name { get; }

        /// <summary>The formula, for mass and stoichiometry.</summary>
        public IReadOnlyList<ElementCount> Formula { get; }

        /// <summary>Molar mass, g/mol.</summary>
        public double MolarMassGPerMol { get; }

        /// <summary>Enthalpy of formation at 298.15 K, J/mol.</summary>
        public double HeatOfFormationJPerMol { get; }

        /// <summary>Density, g/cm3.</summary>
        public double DensityGPerCm3 { get; }

        /// <summary>What the ingredient does within the mixture.</summary>
        public IngredientRole Role { get; }

        /// <summary>Where this ingredient's data came from. Free text.</summary>
        public string Source { get; }

        /// <summary>The NASA species an entry was read from by its Species attribute; null otherwise.</summary>
        internal string SpeciesName { get; init; }

        /// <summary>Creates an ingredient from an already parsed formula.</summary>
        public Ingredient(
            string name,
            IReadOnlyList<ElementCount> formula,
            double heatOfFormationJPerMol,
            double densityGPerCm3,
            IngredientRole role = IngredientRole.Other,
            string source = null)
        {
            // A blank or whitespace-only name is refused before trimming. The stored name is
            // trimmed, so " AP " and "AP" become one name.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("An ingredient needs a name.", nameof(name));
            }

            if (formula == null)
            {
                throw new ArgumentNullException(nameof(formula));
            }

            if (formula.Count == 0)
            {
                throw new ArgumentException("Ingredient '" + name + "' has an empty formula.", nameof(formula));
            }

            if (densityGPerCm3 <= 0.0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(densityGPerCm3),
                    "Ingredient '" + name + "' has density " + densityGPerCm3 + " g/cm3.");
            }

            // Trimming here matches IngredientTable, which trims a name before comparing it
            // case-insensitively.
            Name = name.Trim();
            Formula = formula;
            // Computed once from the formula. HeatOfFormationJPerGram divides by it.
            MolarMassGPerMol = AtomicWeights.MolarMass(formula);
            HeatOfFormationJPerMol = heatOfFormationJPerMol;
            DensityGPerCm3 = densityGPerCm3;
            Role = role;
            Source = source;
        }

        /// <summary>
        /// Creates an ingredient from a formula string.
        /// </summary>
        public static Ingredient Parse(
            string name,
            string formula,
            double heatOfFormationJPerMol,
            double densityGPerCm3,
            IngredientRole role = IngredientRole.Other,
            string source = null)
        {
            return new Ingredient(name, ChemicalFormula.Parse(formula), heatOfFormationJPerMol, densityGPerCm3, role, source);
        }

        /// <summary>Enthalpy of formation per gram, J/g.</summary>
        public double HeatOfFormationJPerGram
        {
            // Example: -100000 J/mol over 50 g/mol gives -2000 J/g.
            get { return HeatOfFormationJPerMol / MolarMassGPerMol; }
        }

        /// <summary>The formula as text.</summary>
        public string FormulaText
        {
            get { return ChemicalFormula.Format(Formula); }
        }

        /// <summary>
        /// Turns the ingredient into a <see cref="Reactant"/> at the temperature it is supplied (298.15 K by default).
        /// </summary>
        /// <remarks>
        /// <para>
        /// At 298.15 K the reactant carries <see cref="HeatOfFormationJPerMol"/>, the only temperature the
        /// ingredient's own data pins down.
        /// </para>
        /// <para>
        /// At any other temperature the enthalpy is taken from <see cref="SpeciesTable"/>, matched by both name
        /// (the species it was read from, else its own name) and formula. An ingredient that has no such match
        /// is refused, naming the ingredient, rather than returning a Reactant that carries the wrong enthalpy.
        /// </para>
        /// </remarks>
        public Reactant ToReactant(double temperatureK = 298.15)
        {
            // This is an exact comparison. Only a temperature equal to 298.15 takes this path;
            // 298.16 goes to the species table even though it is close to the ingredient's own
            // temperature.
            if (temperatureK == 298.15)
            {
                return new Reactant(
                    Name,
                    Formula,
                    MolarMassGPerMol,
                    HeatOfFormationJPerMol,
                    temperatureK);
            }

            // A table entry is used only when it has curve-fit intervals and the same formula. A
            // species that merely shares the name therefore cannot lend its enthalpy.
            var match = SpeciesTable.Find(SpeciesName ?? Name);
            if (match != null && match.Intervals.Count > 0 && SameFormula(match.Formula, Formula))
            {
                return Reactant.FromSpecies(match, temperatureK);
            }

            // Refused rather than falling back to the 298.15 K value, which would be wrong at this
            // temperature.
            throw new NotSupportedException(
                "Ingredient '" + Name + "' has an enthalpy only at " + 298.15.ToString("0.##") + " K, " +
                "so it cannot be loaded at " + temperatureK.ToString("0.##") + " K. Non-standard reactant temperatures " +
                "need an ingredient that also exists in the NASA species table with curve fits.");
        }

        /// <summary>
        /// The lists match when they have equal entry counts and every left entry is found in
        /// right. Atom counts compare within 1e-9, so fractional counts still match.
        /// </summary>
        private static bool SameFormula(IReadOnlyList<ElementCount> left, IReadOnlyList<ElementCount> right)
        {
            // Same element and count, whatever order they are listed in: "C3H4O6" and "H4C3O6" are the same ingredient.
            return left.Count == right.Count &&
                System.Linq.Enumerable.All(left, x => System.Linq.Enumerable.Any(right, y =>
                    string.Equals(x.Element, y.Element, StringComparison.Ordinal) &&
                    Math.Abs(x.Atoms - y.Atoms) < 1e-9));
        }

        /// <summary>Name, formula and density, for lists.</summary>
        public override string ToString()
        {
            return Name + " [" + FormulaText + "] " +
                DensityGPerCm3.ToString("0.###") + " g/cm3";
        }
    }
}
