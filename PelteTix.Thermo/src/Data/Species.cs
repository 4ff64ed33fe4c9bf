using System;
using System.Collections.Generic;

namespace PelteTix.Thermo.Data
{
    /// <summary>One element within a chemical formula, e.g. carbon x1.0 in CO.</summary>
    public readonly struct ElementCount
    {
        public string Element { get; }
        public double Atoms { get; }

        public ElementCount(string element, double atoms)
        {
            Element = element;
            Atoms = atoms;
        }

        /// <summary>
        /// A count of exactly 1 is omitted. Others print with up to two decimals: 2.0 gives "Al2"
        /// and 0.5 gives "O0.5".
        /// </summary>
        public override string ToString() => Atoms == 1.0 ? Element : $"{Element}{Atoms:0.##}";
    }

    /// <summary>
    /// One temperature interval of a species' polynomial fit: seven coefficients
    /// a1..a7 plus the integration constants b1 (enthalpy) and b2 (entropy).
    /// </summary>
    public sealed class CurveFitInterval
    {
        /// <summary>Lower bound of this interval, K.</summary>
        public double TLowK { get; }

        /// <summary>Upper bound of this interval, K.</summary>
        public double THighK { get; }

        /// <summary>The 7 polynomial coefficients a1..a7, in NASA's own listed order.</summary>
        public double[] A { get; }

        /// <summary>Enthalpy integration constant.</summary>
        public double B1 { get; }

        /// <summary>S/R integration constant, standard state.</summary>
        public double B2 { get; }

        public CurveFitInterval(double tLowK, double tHighK, double[] a, double b1, double b2)
        {
            // Only the coefficient count is checked. The array is stored by reference, and the
            // bounds are kept as given; IsUsable reports whether they are ordered.
            if (a == null || a.Length != 7) throw new ArgumentException("Expected 7 coefficients.", nameof(a));
            TLowK = tLowK;
            THighK = tHighK;
            A = a;
            B1 = b1;
            B2 = b2;
        }

        /// <summary>
        /// Both ends are inclusive, so a shared boundary temperature lies in two consecutive
        /// intervals.
        /// </summary>
        public bool Contains(double temperatureK) => temperatureK >= TLowK && temperatureK <= THighK;

        /// <summary>
        /// False for degenerate (zero-width or wrongly ordered) intervals.
        /// </summary>
        public bool IsUsable => THighK > TLowK;
    }

    /// <summary>
    /// One species' entry from NASA's thermo.inp - product (gas/condensed) vintage.
    /// </summary>
    /// <remarks>
    /// Temperatures are kelvin throughout PelteTix.Thermo; enthalpy is J/mol.
    /// </remarks>
    public sealed class Species
    {
        public string Name { get; }

        /// <summary>The comment line for this species; empty if none was present.</summary>
        public string Comment { get; }

        /// <summary>Per-species reference code; empty if none.</summary>
        public string ReferenceCode { get; }

        public IReadOnlyList<ElementCount> Formula { get; }

        /// <summary>
        /// 0 = gas; nonzero = condensed.
        /// </summary>
        public int Phase { get; }

        /// <summary>
        /// Any nonzero Phase, of either sign, counts as condensed.
        /// </summary>
        public bool IsGas => Phase == 0;

        public bool IsCondensed => Phase != 0;

        /// <summary>Molar mass, g/mol.</summary>
        public double MolarMassGPerMol { get; }

        /// <summary>Standard enthalpy of formation at the standard reference, J/mol.</summary>
        public double HeatOfFormationJPerMol { get; }

        /// <summary>
        /// Temperature intervals in ascending order; consecutive intervals share a
        /// boundary temperature but allow a discontinuity, so nothing here is
        /// interpolated across a boundary.
        /// </summary>
        public IReadOnlyList<CurveFitInterval> Intervals { get; }

        /// <summary>
        /// Ionic charge (0.0 for every neutral species).
        /// </summary>
        public double Charge { get; }

        /// <summary>
        /// Either sign of charge marks an ion. Only exactly 0.0 counts as neutral.
        /// </summary>
        public bool IsIon => Charge != 0.0;

        /// <summary>
        /// Nothing is validated here. Nulls and empty lists are stored as given.
        /// </summary>
        public Species(string name, string comment, string referenceCode, IReadOnlyList<ElementCount> formula,
                       int phase, double molarMassGPerMol, double heatOfFormationJPerMol,
                       IReadOnlyList<CurveFitInterval> intervals, double charge)
        {
            Name = name;
            Comment = comment;
            ReferenceCode = referenceCode;
            Formula = formula;
            Phase = phase;
            MolarMassGPerMol = molarMassGPerMol;
            HeatOfFormationJPerMol = heatOfFormationJPerMol;
            // With no intervals, TLowK and THighK are NaN, and ShouldEmbed leaves the species out
            // of the embedded data.
            Intervals = intervals;
            Charge = charge;
        }

        /// <summary>Lower bound of the lowest-temperature interval covered by this species' data, K.</summary>
        public double TLowK => Intervals.Count > 0 ? Intervals[0].TLowK : double.NaN;

        /// <summary>Upper bound of the highest-temperature interval covered by this species' data, K.</summary>
        public double THighK => Intervals.Count > 0 ? Intervals[Intervals.Count - 1].THighK : double.NaN;

        public override string ToString() => Name;
    }
}
