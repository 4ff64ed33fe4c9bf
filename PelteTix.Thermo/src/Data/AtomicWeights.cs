using System;
using System.Collections.Generic;

namespace PelteTix.Thermo.Data
{
    /// <summary>
    /// Standard atomic weights keyed by element symbol.
    /// </summary>
    public static class AtomicWeights
    {
        /// <summary>
        /// Keys are ordinal, so "AL" or "al" are not found. This set holds the same 34 symbols as
        /// PropellantElements, so every embedded species' elements have a weight.
        /// </summary>
        private static readonly Dictionary<string, double> Weights =
            new Dictionary<string, double>(StringComparer.Ordinal)
            {
                { "H",  1.00794    }, { "Li", 6.941      }, { "Be", 9.012182  }, { "B",  10.811     },
                { "C",  12.0107    }, { "N",  14.0067    }, { "O",  15.9994   }, { "F",  18.9984032 },
                { "Na", 22.98977   }, { "Mg", 24.305     }, { "Al", 26.981538 }, { "Si", 28.0855  },
                { "P",  30.973761  }, { "S",  32.065     }, { "Cl", 35.453    }, { "Ar", 39.948   },
                { "K",  39.0983    }, { "Ca", 40.078     }, { "Ti", 47.867    }, { "Cr", 51.9961  },
                { "Mn", 54.938049  }, { "Fe", 55.845     }, { "Ni", 58.6934   }, { "Co", 58.9332  },
                { "Cu", 63.546     }, { "Zn", 65.39      }, { "Sr", 87.62     }, { "Zr", 91.224   },
                { "Ag", 107.8682   }, { "Sn", 118.71     }, { "Ba", 137.327   }, { "W",  183.84    },
                { "Pb", 207.2      }, { "Bi", 208.98038  },
            };

        /// <summary>Atomic weight in g/mol of the named element, if known.</summary>
        public static bool TryGet(string element, out double weightGPerMol) =>
            Weights.TryGetValue(element, out weightGPerMol);

        /// <summary>
        /// Atomic weight in g/mol of the named element.
        /// </summary>
        /// <exception cref="KeyNotFoundException">The element is not one this package knows the atomic weight of.</exception>
        public static double Require(string element)
        {
            // This throws rather than returning 0, so an unknown element can never silently weigh
            // nothing.
            if (TryGet(element, out double weight)) return weight;
            throw new KeyNotFoundException(
                $"No atomic weight for element '{element}'. Element symbols are case-sensitive and " +
                $"conventionally capitalized here ('Al', not 'AL'), even though NASA's database " +
                $"spells them in upper case.");
        }

        /// <summary>Molar mass in g/mol of a formula - the dot product of each element's count with its atomic weight.</summary>
        public static double MolarMass(IEnumerable<ElementCount> formula)
        {
            if (formula == null) throw new ArgumentNullException(nameof(formula));

            double sum = 0.0;
            foreach (ElementCount term in formula)
            {
                // Example H2O: 2 * 1.00794 + 15.9994 = 18.01528 g/mol. Repeated terms add. An
                // empty formula sums to 0, which Reactant rejects as empty.
                sum += Require(term.Element) * term.Atoms;
            }
            return sum;
        }
    }
}
