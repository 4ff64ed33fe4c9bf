using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PelteTix.Thermo.Data;

namespace PelteTix.Thermo.Ingredients
{
    /// <summary>Raised when a file offered as PEPCODED.DAF holds no ingredient entries at all.</summary>
    public sealed class PepcodedFormatException : Exception
    {
        public PepcodedFormatException(string message) : base(message)
        {
        }
    }

    /// <summary>Two entries of one name, compared ignoring case, whose values differ.</summary>
    public sealed class PepcodedConflict
    {
        /// <summary>The entry read first, which is the one kept in <see cref="PepcodedImport.Ingredients"/>.</summary>
        public Ingredient First { get; }

        /// <summary>The later entry of the same name.</summary>
        public Ingredient Second { get; }

        public PepcodedConflict(Ingredient first, Ingredient second)
        {
            First = first;
            Second = second;
        }
    }

    /// <summary>What one PEPCODED.DAF file yielded.</summary>
    public sealed class PepcodedImport
    {
        /// <summary>The usable entries, in file order, one per name.</summary>
        public IReadOnlyList<Ingredient> Ingredients { get; }

        /// <summary>Names entered twice with different values.</summary>
        public IReadOnlyList<PepcodedConflict> Conflicts { get; }

        /// <summary>One line per entry that was not read, saying where and why.</summary>
        public IReadOnlyList<string> Skipped { get; }

        internal PepcodedImport(IReadOnlyList<Ingredient> ingredients, IReadOnlyList<PepcodedConflict> conflicts,
                                IReadOnlyList<string> skipped)
        {
            Ingredients = ingredients;
            Conflicts = conflicts;
            Skipped = skipped;
        }

        /// <summary>One sentence: how many were read, skipped and in conflict.</summary>
        public string Summary()
        {
            var text = new StringBuilder();
            text.Append("Read ").Append(Ingredients.Count).Append(Ingredients.Count == 1 ? " ingredient" : " ingredients");
            if (Skipped.Count > 0)
                text.Append(", skipped ").Append(Skipped.Count).Append(Skipped.Count == 1 ? " entry" : " entries");
            if (Conflicts.Count > 0)
                text.Append(", ").Append(Conflicts.Count).Append(Conflicts.Count == 1 ? " name is" : " names are")
                    .Append(" listed twice with different values");
            return text.Append('.').ToString();
        }

        /// <summary>The skipped entries and the conflicts, one per line.</summary>
        public string Details()
        {
            var text = new StringBuilder();
            foreach (string skip in Skipped)
                text.AppendLine("Skipped " + skip);
            foreach (PepcodedConflict conflict in Conflicts)
            {
                text.AppendLine("'" + conflict.First.Name + "' appears twice: kept " + Describe(conflict.First) +
                                ", not " + Describe(conflict.Second) + ".");
            }
            return text.ToString().TrimEnd();
        }

        private static string Describe(Ingredient ingredient) =>
            ingredient.FormulaText + " " +
            (ingredient.HeatOfFormationJPerGram / PepcodedReader.JoulesPerCalorie).ToString("0", CultureInfo.InvariantCulture) + " cal/g " +
            ingredient.DensityGPerCm3.ToString("0.###", CultureInfo.InvariantCulture) + " g/cm3";
    }

    /// <summary>
    /// Reads a PEP ingredient file (PEPCODED.DAF) into ingredients.
    /// </summary>
    /// <remarks>
    /// Each entry is one fixed-column line: an entry number in columns 1-9, the name in columns
    /// 10-39, then up to six element counts, each a number followed by an upper-case element
    /// symbol ("  4H   1CL"), the heat of formation in cal/g and the density in lb/in3. Lines
    /// starting with '*' or '+' are comments and headings. Heats become J/mol through the
    /// formula's molar mass; densities become g/cm3.
    /// </remarks>
    public static class PepcodedReader
    {
        internal const double JoulesPerCalorie = 4.184;
        private const double PoundsPerCubicInchPerGramPerCubicCentimetre = 0.0361272929;

        private const int NameColumn = 9;
        private const int NameWidth = 30;

        // Element counts, each a number and a one- or two-letter symbol, then heat and density.
        private static readonly Regex Tail = new Regex(
            @"^(?<pairs>(?:\s*\d+(?:\.\d*)?\s*[A-Za-z]{1,2}(?=\s))*)\s+(?<heat>[-+]?\d*\.?\d+)\s+(?<density>[-+]?\d*\.?\d+)\s*$",
            RegexOptions.CultureInvariant);

        private static readonly Regex Pair = new Regex(
            @"(?<count>\d+(?:\.\d*)?)\s*(?<symbol>[A-Za-z]{1,2})", RegexOptions.CultureInvariant);

        /// <summary>Reads a file.</summary>
        /// <exception cref="PepcodedFormatException">No line of the file is a numbered ingredient entry.</exception>
        public static PepcodedImport ReadFile(string path)
        {
            using (var reader = new StreamReader(path, Encoding.Latin1))
            {
                return Read(reader, Path.GetFileName(path));
            }
        }

        private static PepcodedImport Read(TextReader reader, string origin)
        {
            var ingredients = new List<Ingredient>();
            var byName = new Dictionary<string, Ingredient>(StringComparer.OrdinalIgnoreCase);
            var conflicts = new List<PepcodedConflict>();
            var skipped = new List<string>();
            int entries = 0;
            int lineNumber = 0;

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                lineNumber++;
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed[0] == '*' || trimmed[0] == '+')
                    continue;

                // Only a line that starts with an entry number is an entry; anything else in the
                // file is noted and passed over.
                string number = line.Substring(0, Math.Min(NameColumn, line.Length)).Trim();
                if (!int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) ||
                    line.Length <= NameColumn + NameWidth)
                {
                    skipped.Add("line " + lineNumber + ": not an ingredient entry.");
                    continue;
                }

                entries++;
                string name = line.Substring(NameColumn, NameWidth).Trim();
                string where = "line " + lineNumber + (name.Length > 0 ? " (" + name + ")" : "");
                Ingredient ingredient = ReadEntry(name, line.Substring(NameColumn + NameWidth), origin, out string reason);
                if (ingredient == null)
                {
                    skipped.Add(where + ": " + reason);
                    continue;
                }

                if (byName.TryGetValue(ingredient.Name, out Ingredient first))
                {
                    // An exact repeat adds nothing; a repeat with other values is a conflict.
                    if (SameValues(first, ingredient))
                        skipped.Add(where + ": repeats an earlier entry of the same name.");
                    else
                        conflicts.Add(new PepcodedConflict(first, ingredient));
                    continue;
                }

                byName.Add(ingredient.Name, ingredient);
                ingredients.Add(ingredient);
            }

            if (entries == 0)
            {
                throw new PepcodedFormatException(
                    "'" + origin + "' is not a PEP ingredient file (PEPCODED.DAF): none of its lines is a numbered " +
                    "ingredient entry with a formula, a heat of formation and a density.");
            }

            return new PepcodedImport(ingredients, conflicts, skipped);
        }

        private static Ingredient ReadEntry(string name, string tail, string origin, out string reason)
        {
            reason = null;
            if (name.Length == 0)
            {
                reason = "the entry has no name.";
                return null;
            }

            Match match = Tail.Match(tail);
            if (!match.Success)
            {
                reason = "its formula, heat of formation and density could not be read.";
                return null;
            }

            // Counts of one element given twice add up, in first-appearance order.
            var totals = new Dictionary<string, double>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (Match pair in Pair.Matches(match.Groups["pairs"].Value))
            {
                double count = double.Parse(pair.Groups["count"].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
                if (count == 0.0) continue;
                string symbol = Capitalize(pair.Groups["symbol"].Value);
                if (!AtomicWeights.TryGet(symbol, out _))
                {
                    reason = "element " + symbol + " is not one PelteTix has data for.";
                    return null;
                }
                if (!totals.ContainsKey(symbol))
                {
                    order.Add(symbol);
                    totals[symbol] = 0.0;
                }
                totals[symbol] += count;
            }

            if (order.Count == 0)
            {
                reason = "the entry has no formula.";
                return null;
            }

            double calPerGram = double.Parse(match.Groups["heat"].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            double lbPerIn3 = double.Parse(match.Groups["density"].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (!(lbPerIn3 > 0.0))
            {
                reason = "its density is not above zero.";
                return null;
            }

            var formula = order.Select(e => new ElementCount(e, totals[e])).ToList();
            double molarMass = AtomicWeights.MolarMass(formula);
            return new Ingredient(name, formula,
                calPerGram * JoulesPerCalorie * molarMass,
                lbPerIn3 / PoundsPerCubicInchPerGramPerCubicCentimetre,
                IngredientRole.Other,
                "Imported from " + origin);
        }

        private static bool SameValues(Ingredient a, Ingredient b) =>
            a.FormulaText == b.FormulaText &&
            Math.Abs(a.HeatOfFormationJPerMol - b.HeatOfFormationJPerMol) <= 1e-6 * Math.Max(1.0, Math.Abs(a.HeatOfFormationJPerMol)) &&
            Math.Abs(a.DensityGPerCm3 - b.DensityGPerCm3) <= 1e-9;

        private static string Capitalize(string symbol) =>
            symbol.Length == 1
                ? symbol.ToUpperInvariant()
                : char.ToUpperInvariant(symbol[0]) + symbol.Substring(1).ToLowerInvariant();
    }
}
