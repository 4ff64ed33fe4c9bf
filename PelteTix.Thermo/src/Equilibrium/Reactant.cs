using System;
using System.Collections.Generic;
using System.Linq;
using PelteTix.Thermo.Data;

namespace PelteTix.Thermo.Equilibrium
{
    /// <summary>
    /// An input ingredient - what goes <i>into</i> the mixture, as opposed to the
    /// products an analysis finds it turns into. Carries its own element composition
    /// so nothing downstream has to parse a chemical formula out of a string.
    /// </summary>
    public sealed class Reactant
    {
        public string Name { get; }

        public IReadOnlyList<ElementCount> Formula { get; }

        public double MolarMassGPerMol { get; }

        /// <summary>
        /// Temperature (K) at which <see cref="EnthalpyJPerMol"/> is referenced.
        /// </summary>
        public double TemperatureK { get; }

        /// <summary>
        /// Molar enthalpy of this reactant at <see cref="TemperatureK"/>, J/mol.
        /// </summary>
        public double EnthalpyJPerMol { get; }

        /// <summary>
        /// The enthalpy may take any sign, including zero; only the name, formula, molar mass and
        /// temperature are checked. The formula list is stored as given.
        /// </summary>
        public Reactant(string name, IReadOnlyList<ElementCount> formula, double molarMassGPerMol,
                        double enthalpyJPerMol, double temperatureK)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A reactant needs a name.", nameof(name));
            if (formula == null)
                throw new ArgumentNullException(nameof(formula));
            if (formula.Count == 0)
                throw new ArgumentException($"Reactant '{name}' has an empty formula.", nameof(formula));
            if (molarMassGPerMol <= 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(molarMassGPerMol),
                    $"Reactant '{name}' has molar mass {molarMassGPerMol} g/mol.");
            }
            if (temperatureK <= 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(temperatureK),
                    $"Reactant '{name}' has temperature {temperatureK} K.");
            }

            Name = name;
            Formula = formula;
            MolarMassGPerMol = molarMassGPerMol;
            // EnthalpyOverR divides this by R = 8.31451 J/(mol*K). For example, -100000 J/mol
            // gives about -12027 K.
            EnthalpyJPerMol = enthalpyJPerMol;
            TemperatureK = temperatureK;
        }

        /// <summary>Builds a reactant from its formula and its heat of formation per mole (J/mol).</summary>
        public static Reactant FromHeatOfFormation(string name, IReadOnlyList<ElementCount> formula,
                                                   double heatOfFormationJPerMol,
                                                   double temperatureK = 298.15)
        {
            if (formula == null)
                throw new ArgumentNullException(nameof(formula));

            // The molar mass comes from atomic weights, so an element without a known weight
            // throws KeyNotFoundException here, before the constructor checks the name.
            return new Reactant(name, formula,
                                AtomicWeights.MolarMass(formula),
                                heatOfFormationJPerMol, temperatureK);
        }

        /// <summary>
        /// Builds a reactant from a species of the embedded thermodynamic data, with its
        /// enthalpy evaluated at <paramref name="temperatureK"/>. A species without curve-fit
        /// intervals keeps its heat of formation.
        /// </summary>
        public static Reactant FromSpecies(Species species, double temperatureK = 298.15)
        {
            if (species == null)
                throw new ArgumentNullException(nameof(species));

            // A species without intervals keeps its heat of formation at any temperatureK. That
            // temperature is still recorded as the reference.
            double enthalpyJPerMol = species.Intervals.Count > 0
                ? ThermoFunctions.EnthalpyJPerMol(species, temperatureK)
                : species.HeatOfFormationJPerMol;
            // The molar mass is taken from the species data, not recomputed from atomic weights.
            return new Reactant(species.Name, species.Formula, species.MolarMassGPerMol,
                                enthalpyJPerMol, temperatureK);
        }

        /// <summary>
        /// <see cref="EnthalpyJPerMol"/> divided by the gas constant R.
        /// </summary>
        public double EnthalpyOverR => EnthalpyJPerMol / 8.31451;

        /// <summary>
        /// Formula terms are joined with no separator, for example "Al2O3".
        /// </summary>
        public override string ToString() =>
            $"{Name} [{string.Join("", Formula.Select(f => f.ToString()))}] at {TemperatureK:0.##} K";
    }
}
