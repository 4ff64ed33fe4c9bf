using System.Globalization;
using System.IO;

namespace PelteTix.Thermo.Data;

/// <summary>
/// Parser for NASA CEA thermodynamic databases. The format is fixed column:
/// each species has a name line (name in columns 1-15, reference data after it), a header
/// line (interval count in columns 1-2, a reference code in columns 4-9, five element/count
/// pairs in columns 11-50, a condensed-phase flag in columns 51-52, molecular weight in
/// columns 53-65 and the heat of formation at 298.15 K in columns 66-80), followed by
/// one 3-line block per temperature interval: a temperature header (T low, T high and the
/// number of fit coefficients; the rest is ignored), coefficients row one (five 16-character
/// exponential fields) and coefficients row two (two coefficients, then the integration
/// constants in columns 49-80).
/// </summary>
internal static class ThermoInpReader
{
    private const string ProductsEndMarker = "END PRODUCTS";
    private const string ReactantsEndMarker = "END REACTANTS";

    /// <summary>Parses species up to the <c>END PRODUCTS</c> marker (reactants discarded).</summary>
    public static List<Species> ReadProducts(TextReader reader)
    {
        var species = new List<Species>();
        // ReadRecords is lazy, so this loop reads the input through before returning.
        foreach (var record in ReadRecords(reader, productsOnly: true))
            species.Add(record.Species);
        return species;
    }

    /// <summary>Parses every species in the input, reactants included.</summary>
    public static List<Species> ReadAll(TextReader reader)
    {
        var species = new List<Species>();
        foreach (var record in ReadRecords(reader, productsOnly: false))
            species.Add(record.Species);
        return species;
    }

    /// <summary>Parses species plus the verbatim source lines of each (captured for round-trip export).</summary>
    internal static IEnumerable<Record> ReadRecords(TextReader reader, bool productsOnly)
    {
        var lines = new LineSource(reader);

        // Skip every line up to and including the format declaration.
        string? line;
        while ((line = lines.Next()) != null)
        {
            // Everything before the line starting with "thermo" is ignored. If no such line
            // exists, the whole input is consumed and no species are returned.
            if (!IsSkippable(line) && line.TrimStart().StartsWith("thermo", StringComparison.OrdinalIgnoreCase))
            {
                // The line after the declaration is discarded unread, so it can never be parsed as
                // a species.
                lines.Next(); // the "low/middle/high" temperature header parameters
                break;
            }
        }

        string? line2;
        while ((line2 = lines.Next()) != null)
        {
            if (IsSkippable(line2))
                continue;

            // In products-only mode this marker ends parsing. Otherwise it is skipped and reading
            // continues into the reactants.
            if (line2.StartsWith(ProductsEndMarker, StringComparison.OrdinalIgnoreCase))
            {
                if (productsOnly)
                    yield break;
                continue;
            }

            if (line2.StartsWith(ReactantsEndMarker, StringComparison.OrdinalIgnoreCase))
                yield break;

            // Capture must be seeded with the name line, because that line was read before
            // capturing began. Otherwise the exported record would lose its first line.
            lines.BeginRecord(line2);
            var species = ReadRecord(line2, lines);
            yield return new Record(species, lines.EndRecord());
        }
    }

    private static bool IsSkippable(string line)
    {
        if (line.Length == 0 || line.Trim().Length == 0)
            return true;

        var first = line.TrimStart();
        // Lines whose first non-blank character is '!' or '#' are comments. first is non-empty
        // here, because whitespace-only lines returned above.
        return first[0] == '!' || first[0] == '#';
    }

    private static Species ReadRecord(string nameLine, LineSource lines)
    {
        var name = Field(nameLine, 1, 15).Trim();
        var dataset = Field(nameLine, 16, 65).Trim();

        var tempLine = lines.Require(name);
        var intervalCount = (int)Num(tempLine, 1, 2, name);
        var phaseFlag = Field(tempLine, 4, 6).Trim();

        var composition = new List<ElementCount>();
        var electronCharge = 0d;
        for (var i = 0; i < 5; i++)
        {
            // Each pair takes 8 columns, a 2-column symbol then a 6-column count. Pair one spans
            // 11-18 and pair five spans 43-50.
            var start = 11 + i * 8;
            var element = Field(tempLine, start, 2).Trim();
            var count = Num(tempLine, start + 2, 6, name);
            // A blank symbol or a zero count marks an unused slot.
            if (element.Length == 0 || count == 0d)
                continue;
            // An "E" entry counts electrons, so the charge is the negated count: E = 1 gives -1,
            // and E = -1 gives +1.
            if (string.Equals(element, "E", StringComparison.OrdinalIgnoreCase))
                electronCharge = -count;
            else
                composition.Add(new ElementCount(Capitalize(element), count));
        }

        var condensed = (int)Num(tempLine, 51, 2, name);
        var molecularWeight = Num(tempLine, 53, 13, name);
        var heatKcalPerMol = Num(tempLine, 66, 15, name);

        // Math.Max stops a negative count from throwing in the List constructor; the loop then
        // reads no intervals.
        var intervals = new List<CurveFitInterval>(Math.Max(intervalCount, 0));
        // A species with no intervals is followed by a single assigned-temperature line.
        if (intervalCount == 0)
            lines.Require(name);
        for (var i = 0; i < intervalCount; i++)
        {
            var block = lines.Require(name);
            var tLow = Num(block, 1, 11, name);
            var tHigh = Num(block, 12, 11, name);
            var ncf = (int)Num(block, 23, 1, name);

            var row1 = lines.Require(name);
            var row2 = lines.Require(name);

            var coefficients = new double[7];
            for (var j = 0; j < 5; j++)
                coefficients[j] = Num(row1, 1 + j * 16, 16, name);
            coefficients[5] = Num(row2, 1, 16, name);
            coefficients[6] = Num(row2, 17, 16, name);

            // Columns 33-48 of row two are not read. B1 and B2 sit in 49-64 and 65-80.
            var b1 = Num(row2, 49, 16, name);
            var b2 = Num(row2, 65, 16, name);

            // This check runs after all three lines are consumed, so the reader is already past
            // this block when it throws.
            if (ncf > 7)
            {
                throw new InvalidDataException($"Species '{name}' declares {ncf} curve-fit coefficients; only the standard 7 are supported.");
            }
            // Coefficients beyond the declared count are forced to zero, whatever their columns
            // hold.
            for (var j = ncf; j < 7; j++)
                coefficients[j] = 0d;

            intervals.Add(new CurveFitInterval(tLow, tHigh, coefficients, b1, b2));
        }

        return new Species(name, dataset, phaseFlag, composition, condensed, molecularWeight,
                           heatKcalPerMol, intervals, electronCharge);
    }

    // --- Fixed-column helpers -------------------------------------------------

    private static string Field(string line, int start, int length)
    {
        // Columns are 1-based. A field starting past the line end is empty, and one running past
        // it is cut short: Field("ABC", 2, 5) is "BC".
        var index = start - 1;
        if (index >= line.Length)
            return string.Empty;
        var take = Math.Min(length, line.Length - index);
        return line.Substring(index, take);
    }

    /// <summary>Parses a fixed-width numeric field, accepting Fortran 'D' exponents and blanks.</summary>
    private static double Num(string line, int start, int length, string speciesName)
    {
        var raw = Field(line, start, length).Trim();
        // Blank fields read as zero, so short or padded lines parse without error.
        if (raw.Length == 0)
            return 0d;

        // Fortran double-precision exponents are mapped, so "1.5D+03" becomes 1.5E+03.
        raw = raw.Replace('D', 'E').Replace('d', 'e');
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            throw new InvalidDataException($"Species '{speciesName}': could not parse '{raw}' at columns {start}-{start + length - 1} of: {line}");
        return value;
    }

    private static string Capitalize(string element)
    {
        if (element.Length == 0)
            return element;
        if (element.Length == 1)
            return element.ToUpperInvariant();
        // Symbols become one capital followed by lowercase: "AL" becomes "Al", and "c" becomes
        // "C".
        return char.ToUpperInvariant(element[0]) + element.Substring(1).ToLowerInvariant();
    }

    /// <summary>One species record: the populated <see cref="Species"/> plus the input lines that declared it.</summary>
    internal readonly struct Record
    {
        public Species Species { get; }

        public IReadOnlyList<string> Lines { get; }

        public Record(Species species, IReadOnlyList<string> lines)
        {
            Species = species;
            Lines = lines;
        }
    }

    /// <summary>
    /// Adapts a <see cref="TextReader"/> to the line-oriented read style the record parser was
    /// written against (tracking a 1-based line number for error messages) and, while a species
    /// is being read, captures each line it consumes so the raw record can be echoed back
    /// verbatim on export. Capturing is the only extra work; the lines are read from the reader anyway.
    /// </summary>
    private sealed class LineSource
    {
        private readonly TextReader _reader;
        private List<string>? _captured;
        private int _lineNumber;

        public LineSource(TextReader reader) => _reader = reader;

        /// <summary>Starts capturing consumed lines for a new species record, seeded with its first line.</summary>
        public void BeginRecord(string firstLine) => _captured = new List<string> { firstLine };

        /// <summary>Stops capturing and returns the captured lines (or <c>null</c> if none were captured).</summary>
        public IReadOnlyList<string>? EndRecord()
        {
            var captured = _captured;
            _captured = null;
            return captured;
        }

        /// <summary>Reads the next line, or <c>null</c> at end of input.</summary>
        public string? Next()
        {
            var line = _reader.ReadLine();
            if (line != null)
            {
                // Every line read counts, skipped ones included, so error messages give the
                // physical input line.
                _lineNumber++;
                _captured?.Add(line);
            }
            return line;
        }

        /// <summary>Reads the next line, throwing if the input ends unexpectedly (mid-record).</summary>
        public string Require(string speciesName)
        {
            var line = Next();
            if (line == null)
                throw new InvalidDataException($"Unexpected end of thermodynamic data while reading species '{speciesName}' (line {_lineNumber}).");
            return line;
        }
    }
}
