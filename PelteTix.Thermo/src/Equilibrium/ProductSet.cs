using System;
using System.Collections.Generic;
using System.Linq;
using PelteTix.Thermo.Data;

namespace PelteTix.Thermo.Equilibrium
{
    /// <summary>
    /// The product species an equilibrium may form - a candidate list with its element
    /// inventory, not a solution. Gases come first, with the count in
    /// <see cref="GasCount"/>.
    /// </summary>
    public sealed class ProductSet
    {
        /// <summary>Gases first, then condensed phases. Use <see cref="GasCount"/> as the split.</summary>
        public IReadOnlyList<Species> Species { get; }

        /// <summary>
        /// Species at indices below this are gases. IsGas and the gas-only evaluation in
        /// ProductThermoState rely on the gases-first ordering that For produces.
        /// </summary>
        public int GasCount { get; }

        public int CondensedCount => Species.Count - GasCount;

        /// <summary>
        /// Columns of the element matrix, in the mixture's element order, and only elements
        /// that some reactant brings in.
        /// </summary>
        public IReadOnlyList<string> Elements { get; }

        /// <summary>
        /// Atom counts, one row per species and one column per element
        /// (<see cref="Elements"/> order). A missing element in a species' formula is
        /// simply a zero.
        /// </summary>
        public IReadOnlyList<double[]> StoichiometricMatrix { get; }

        /// <summary>
        /// Charge of each species. Without ions every entry is zero.
        /// </summary>
        public IReadOnlyList<double> Charges { get; }

        /// <summary>
        /// This holds the includeIons flag as it was requested. It stays true even when no charged
        /// species was actually selected.
        /// </summary>
        public bool IncludesIons { get; }

        private ProductSet(IReadOnlyList<Species> species, int gasCount,
                           IReadOnlyList<string> elements, IReadOnlyList<double[]> stoichiometricMatrix,
                           IReadOnlyList<double> charges, bool includesIons)
        {
            Species = species;
            GasCount = gasCount;
            Elements = elements;
            StoichiometricMatrix = stoichiometricMatrix;
            Charges = charges;
            IncludesIons = includesIons;
        }

        /// <summary>
        /// Selects the embedded species that could appear as products of this propellant:
        /// <list type="bullet">
        /// <item>containing only elements the reactants supply;</item>
        /// <item>not charged, unless <paramref name="includeIons"/>;</item>
        /// <item><paramref name="omit"/>: a caller's veto, keyed by species name;</item>
        /// <item><paramref name="only"/>: when given, a whitelist - only
        ///       those species are considered.</item>
        ///   </list>Gases first, condensed after, identical to the embedded order
        ///   otherwise.
        /// </summary>
        public static ProductSet For(
            ReactantMixture mixture,
            bool includeIons = false,
            IEnumerable<string> omit = null,
            IEnumerable<string> only = null)
        {
            if (mixture == null)
                throw new ArgumentNullException(nameof(mixture));

            // Comparisons are ordinal, so element and species names must match the table's
            // capitalisation exactly.
            HashSet<string> available = new HashSet<string>(mixture.Elements, StringComparer.Ordinal);
            HashSet<string> omitted = omit == null
                ? new HashSet<string>(StringComparer.Ordinal)
                : new HashSet<string>(omit, StringComparer.Ordinal);
            HashSet<string> allowed = only == null ? null : new HashSet<string>(only, StringComparer.Ordinal);

            // Only the whitelist is checked against the table. Omitted names that the table lacks
            // are simply never matched.
            if (allowed != null)
            {
                string[] unknown = allowed.Where(name => SpeciesTable.Find(name) == null).ToArray();
                if (unknown.Length != 0)
                {
                    throw new ArgumentException(
                        "Not in the species table: " + string.Join(", ", unknown) +
                        ". Names are case-sensitive, and NASA spells halogens in upper case ('HCL', not 'HCl').",
                        nameof(only));
                }
            }

            // OrderBy is a stable sort, so within the gases and within the condensed phases the
            // embedded file order is kept.
            Species[] selected = SpeciesTable.All
                .Where(s => allowed == null || allowed.Contains(s.Name))
                .Where(s => !omitted.Contains(s.Name))
                .Where(s => includeIons || !s.IsIon)
                .Where(s => s.Formula.All(f => available.Contains(f.Element)))
                .OrderBy(s => s.IsCondensed ? 1 : 0)
                .ToArray();

            // An empty selection is rejected whatever emptied it: the whitelist, the omit list or
            // the ion filter.
            if (selected.Length == 0)
            {
                throw new InvalidOperationException(
                    $"No product species are possible for a propellant of {string.Join(", ", mixture.Elements)}. " +
                    $"That should not happen - the elements themselves are always candidates - so the species " +
                    $"table is probably not loading.");
            }

            // Matrix columns follow mixture.Elements. This keeps element vectors from the mixture
            // and from ElementAmounts aligned index for index.
            IReadOnlyList<string> elements = mixture.Elements;
            double[][] matrix = new double[selected.Length][];
            for (int i = 0; i < selected.Length; i++)
            {
                double[] row = new double[elements.Count];
                foreach (ElementCount term in selected[i].Formula)
                {
                    // The filter above guarantees that every formula element has a column. A
                    // formula that lists the same element twice adds up through +=.
                    for (int e = 0; e < elements.Count; e++)
                    {
                        if (string.Equals(elements[e], term.Element, StringComparison.Ordinal))
                        {
                            row[e] += term.Atoms;
                            break;
                        }
                    }
                }
                matrix[i] = row;
            }

            // Counting the gases gives the length of the gas prefix, because the sort put every
            // gas first.
            return new ProductSet(selected, selected.Count(s => s.IsGas), elements, matrix,
                                  selected.Select(s => s.Charge).ToArray(), includeIons);
        }

        /// <summary>True if the species at this index is a gas.</summary>
        public bool IsGas(int speciesIndex) => speciesIndex < GasCount;

        /// <summary>
        /// Element inventory of a set of species amounts - the dot product of each
        /// species' formula with its amount.
        /// </summary>
        public double[] ElementAmounts(IReadOnlyList<double> speciesAmounts)
        {
            if (speciesAmounts == null)
                throw new ArgumentNullException(nameof(speciesAmounts));
            // The amounts must be in this set's species order, one per species.
            if (speciesAmounts.Count != Species.Count)
            {
                throw new ArgumentException(
                    $"Expected {Species.Count} species amounts, got {speciesAmounts.Count}.",
                    nameof(speciesAmounts));
            }

            double[] amounts = new double[Elements.Count];
            for (int i = 0; i < Species.Count; i++)
            {
                double moles = speciesAmounts[i];
                // Zero amounts are skipped. Negative amounts are still summed.
                if (moles == 0.0) continue;
                double[] row = StoichiometricMatrix[i];
                for (int e = 0; e < amounts.Length; e++)
                {
                    // Example with elements H, C, O: 2 mol H2O plus 1 mol CO2 gives H = 4, C = 1,
                    // O = 2 + 2 = 4.
                    amounts[e] += row[e] * moles;
                }
            }
            return amounts;
        }

        /// <summary>
        /// This returns -1 when the name is absent. The match is ordinal and case-sensitive.
        /// </summary>
        public int IndexOf(string speciesName)
        {
            for (int i = 0; i < Species.Count; i++)
            {
                if (string.Equals(Species[i].Name, speciesName, StringComparison.Ordinal)) return i;
            }
            return -1;
        }

        public override string ToString() =>
            $"{Species.Count} products ({GasCount} gas, {CondensedCount} condensed) over {string.Join(",", Elements)}";
    }
}
