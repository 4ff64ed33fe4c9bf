using System;
using System.Collections.Generic;
using System.Linq;
using PelteTix.Thermo.Data;

namespace PelteTix.Thermo.Equilibrium
{
    /// <summary>
    /// A propellant (or any solid-propellant mixture) described by its ingredients'
    /// mass fractions. The element count, and the element-balance constraint, are
    /// derived from the compositions themselves - never hard-coded.
    /// </summary>
    public sealed class ReactantMixture
    {
        private readonly double[] _massFractions;

        public IReadOnlyList<Reactant> Reactants { get; }

        public IReadOnlyList<double> MassFractions => _massFractions;

        /// <summary>
        /// Unique element names across every reactant, ordered by atomic weight and then
        /// by symbol. No reactant's name is ever mistaken for an element; only its formula
        /// terms are.
        /// </summary>
        public IReadOnlyList<string> Elements { get; }

        /// <summary>Initial element amounts, in moles per kg of the propellant.</summary>
        public IReadOnlyList<double> ElementMolesPerKg { get; }

        /// <summary>Total charge - always zero for a neutral propellant.</summary>
        public double ChargeMolesPerKg => 0.0;

        /// <summary>Initial mixture enthalpy divided by R, per gram of the mixture.</summary>
        public double EnthalpyOverR { get; }

        /// <summary>Initial mixture enthalpy, J/kg.</summary>
        public double EnthalpyJPerKg => EnthalpyOverR * 8.31451 * 1000.0;

        /// <summary>Molar mass (g/mol) of the mixture as a whole.</summary>
        public double MolarMassGPerMol =>
            1.0 / Reactants.Select((r, i) => _massFractions[i] / r.MolarMassGPerMol).Sum();

        public ReactantMixture(IReadOnlyList<Reactant> reactants, IReadOnlyList<double> massFractions)
        {
            if (reactants == null) throw new ArgumentNullException(nameof(reactants));
            if (massFractions == null) throw new ArgumentNullException(nameof(massFractions));
            if (reactants.Count == 0)
                throw new ArgumentException("A mixture needs at least one reactant.", nameof(reactants));
            if (reactants.Count != massFractions.Count)
            {
                throw new ArgumentException(
                    $"Got {reactants.Count} reactants and {massFractions.Count} mass fractions.",
                    nameof(massFractions));
            }
            for (int i = 0; i < massFractions.Count; i++)
            {
                // Zero fractions are allowed. A zero-weight reactant's elements are still checked
                // for atomic weights but end up with no column.
                if (massFractions[i] < 0.0 || double.IsNaN(massFractions[i]))
                {
                    throw new ArgumentOutOfRangeException(nameof(massFractions),
                        $"'{reactants[i].Name}' has mass fraction {massFractions[i]}.");
                }
            }

            // The weights need not sum to 1. For example, (22.5, 77.5) normalise to 0.225 and
            // 0.775, and (1, 3) to 0.25 and 0.75.
            double total = massFractions.Sum();
            if (total <= 0.0)
                throw new ArgumentException("The mass fractions sum to zero.", nameof(massFractions));

            Reactants = reactants;
            _massFractions = massFractions.Select(w => w / total).ToArray();

            // Mass fraction divided by g/mol gives moles of each reactant per gram of mixture.
            double[] molesPerKg = reactants.Select((r, i) => _massFractions[i] / r.MolarMassGPerMol).ToArray();

            // Element composition comes from the reactants' own formulas - never from
            // their names.
            Dictionary<string, double> abundance = new Dictionary<string, double>(StringComparer.Ordinal);
            for (int i = 0; i < reactants.Count; i++)
            {
                foreach (ElementCount term in reactants[i].Formula)
                {
                    // Fails early on an element without a known atomic weight.
                    AtomicWeights.Require(term.Element);

                    // For an element seen for the first time, current stays 0. An element that
                    // appears in several reactants accumulates across them.
                    abundance.TryGetValue(term.Element, out double current);
                    abundance[term.Element] = current + term.Atoms * molesPerKg[i];
                }
            }

            // Elements with a zero total are dropped. The order is by atomic weight, then by
            // symbol, so it does not depend on reactant order. For example, AP, Al and HTPB give
            // H, C, N, O, Al, Cl.
            string[] elements = abundance
                .Where(e => e.Value > 0.0)
                .Select(e => e.Key)
                .OrderBy(AtomicWeights.Require)
                .ThenBy(e => e, StringComparer.Ordinal)
                .ToArray();
            Elements = elements;
            // The entries are aligned index for index with Elements.
            ElementMolesPerKg = elements.Select(e => abundance[e]).ToArray();

            // This sums fraction / molar mass * H/R over the reactants, and EnthalpyJPerKg scales
            // it by R * 1000. Example: pure reactant, 100 g/mol, -100000 J/mol: 0.01 * -12027 =
            // -120.27, giving -1.0e6 J/kg.
            EnthalpyOverR = reactants.Select((r, i) => molesPerKg[i] * r.EnthalpyOverR).Sum();
        }

        /// <summary>A binary (or N-way) mix: e.g. <c>FromWeights((fuel, 22.5), (oxidiser, 77.5))</c>.</summary>
        public static ReactantMixture FromWeights(params (Reactant Reactant, double Weight)[] parts)
        {
            if (parts == null) throw new ArgumentNullException(nameof(parts));
            // The constructor normalises the weights, so percentages or any positive scale work.
            return new ReactantMixture(
                parts.Select(p => p.Reactant).ToArray(),
                parts.Select(p => p.Weight).ToArray());
        }

        /// <summary>Moles of <paramref name="element"/> available per kg of this mixture; 0 if the element isn't present.</summary>
        public double MolesPerKgOf(string element)
        {
            // This returns 0 both for an element not in the mixture and for one whose total was
            // zero.
            for (int i = 0; i < Elements.Count; i++)
            {
                if (string.Equals(Elements[i], element, StringComparison.Ordinal)) return ElementMolesPerKg[i];
            }
            return 0.0;
        }

        public override string ToString() =>
            string.Join(" / ", Reactants.Select((r, i) => $"{r.Name} {_massFractions[i] * 100.0:0.#}%"));
    }
}
