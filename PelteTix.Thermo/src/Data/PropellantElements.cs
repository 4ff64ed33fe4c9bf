using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteTix.Thermo.Data
{
    /// <summary>
    /// The element vocabulary of solid rocket propellants and their combustion
    /// products - the embedding filter.
    /// </summary>
    public static class PropellantElements
    {
        /// <summary>
        /// This has the same 34 symbols as AtomicWeights. A symbol added here without a weight
        /// would make the mixture and molar-mass code throw.
        /// </summary>
        private static readonly HashSet<string> Allowed =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "H", "C", "N", "O", "Cl", "F", "Al", "Mg", "B", "Zr", "Ti", "W",
                "K", "Na", "Li", "Ba", "Sr", "Fe", "Cu", "Cr", "Mn", "Ni", "Co",
                "Pb", "S", "P", "Si", "Zn", "Ca", "Sn", "Bi", "Ag", "Ar", "Be",
            };

        /// <summary>Whether a symbol is in the propellant vocabulary.</summary>
        public static bool IsPropellantElement(string element) => Allowed.Contains(element);

        /// <summary>The adopted vocabulary (read-only view).</summary>
        public static IReadOnlyCollection<string> All => Allowed;

        /// <summary>Whether a species belongs in the embedded resource.</summary>
        public static bool ShouldEmbed(Species species)
        {
            // A null species is simply not embedded.
            if (species == null) return false;

            // No polynomial at all means no equilibrium behaviour either.
            if (species.Intervals.Count == 0) return false;

            // All() is true on an empty formula, so a species with no formula terms passes this
            // check.
            return species.Formula.All(f => IsPropellantElement(f.Element));
        }
    }
}
