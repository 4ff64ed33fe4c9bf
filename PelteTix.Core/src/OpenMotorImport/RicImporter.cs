/*
 * Converts the text of an openMotor .ric motor file into a RicImportResult holding PelteTix
 * settings, a propellant and grains. ImportFile and ImportText each wrap their source in a
 * TextReader and pass it to Import. Import parses the YAML, checks the root shape and that the
 * version lies in the accepted range, then fills the result in a fixed order: config, nozzle,
 * propellant, grains. Every length, pressure and coefficient passes through the shared
 * SI-to-inch/psi helpers. Grain and propellant readers append to the result's one Warnings list,
 * while any structural problem throws and no partial result is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using YamlDotNet.RepresentationModel;

namespace PelteTix.Core.OpenMotorImport;

/// <summary>
/// Reads openMotor's native saved-motor format (.ric) into PelteTix's own grain/propellant/nozzle model.
/// The .ric format is YAML with a 'version' sequence and a 'data' mapping; files from 0.4.0 through 0.6.2
/// are accepted and read as they are, without replaying openMotor's migration chain. Grain types this
/// reader does not import are skipped with a warning.
/// </summary>
public static class RicImporter
{
    /// <summary>
    /// Exact inches per metre, from 0.0254 m per inch, used only in the erosion, slag and burn-rate
    /// coefficient conversions.
    /// </summary>
    const double InPerM = 1.0 / 0.0254;                          // ≈ 39.3700787401575
    /// <summary>
    /// The rounded factor MToIn applies to every imported dimension. It differs slightly from
    /// InPerM: 0.05 m becomes 1.9685 in here, against about 1.96850394 in with the exact factor.
    /// </summary>
    const double OpenMotorInPerM = 39.37;                       // m -> in factor used for imported dimensions
    /// <summary>
    /// Pascals per psi. Pressures are divided by it, and coefficients with a per-pressure unit are
    /// scaled by it or by a power of it.
    /// </summary>
    const double PaPerPsi = 6894.75729;
    /// <summary>
    /// Kelvin to Rankine is a pure scale with no offset, so 1600 K becomes 2880 R.
    /// </summary>
    const double RPerK = 1.8;   // combustion temperature: K -> R

    /// <summary>
    /// Oldest .ric version this importer reads.
    /// </summary>
    static readonly (int Major, int Minor, int Patch) MinSupportedVersion = (0, 4, 0);

    /// <summary>
    /// Newest .ric version this importer was written against - anything newer is rejected rather than
    /// read with a schema this reader may not know.
    /// </summary>
    static readonly (int Major, int Minor, int Patch) MaxKnownVersion = (0, 6, 2);

    /// <summary>Metres per unit for a custom grain's dxfUnit.</summary>
    static readonly Dictionary<string, double> MetersPerLengthUnit = new()
    {
        { "m", 1.0 }, { "cm", 0.01 }, { "mm", 0.001 }, { "um", 1e-06 }, { "in", 0.0254 }, { "ft", 0.3048 }, { "yd", 0.9144 },
    };

    /// <summary>
    /// Opens the file as text, imports it, and disposes the reader once Import returns or throws.
    /// </summary>
    public static RicImportResult ImportFile(string path)
    {
        using var reader = new StreamReader(path);
        return Import(reader);
    }

    /// <summary>
    /// Same as ImportFile, but reads from YAML text already held in memory.
    /// </summary>
    public static RicImportResult ImportText(string yaml)
    {
        using var reader = new StringReader(yaml);
        return Import(reader);
    }

    /// <summary>
    /// The shared import path. Version checks run before any data is read, so an out-of-range file
    /// fails without touching config, nozzle or grains.
    /// </summary>
    private static RicImportResult Import(TextReader textReader)
    {
        var stream = new YamlStream();
        // Load reads every YAML document in the stream, but only the first is used below.
        stream.Load(textReader);
        if (stream.Documents.Count == 0)
            throw new InvalidDataException(".ric file contained no YAML document.");

        // The `as` cast yields null for a scalar or sequence root, which turns into this
        // descriptive exception rather than a cast failure.
        var root = stream.Documents[0].RootNode as YamlMappingNode
            ?? throw new InvalidDataException(".ric file's root node was not a mapping - it may be corrupted or not a real openMotor file.");
        if (!root.Children.ContainsKey("version") || !root.Children.ContainsKey("data"))
            throw new InvalidDataException(".ric file is missing 'version' or 'data' - it may be corrupted or not a real openMotor file.");

        // A 'version' node that is not a sequence fails this cast with an InvalidCastException.
        var (major, minor, patch) = ReadVersion((YamlSequenceNode)root["version"]);
        // With the minimum at 0.4.0, a file versioned 0.3.9 compares below it (equal major, minor
        // 3 < 4) and is refused.
        if (CompareVersion((major, minor, patch), MinSupportedVersion) < 0)
        {
            throw new NotSupportedException(
                $".ric file is version {FormatVersion((major, minor, patch))}, older than the minimum this reader supports " +
                $"({FormatVersion(MinSupportedVersion)}). openMotor's own migration chain would upgrade it; " +
                "this reader does not replay it.");
        }
        // Anything past 0.6.2, even 0.6.3, is refused, because the patch part is compared as well.
        if (CompareVersion((major, minor, patch), MaxKnownVersion) > 0)
        {
            throw new NotSupportedException(
                $".ric file is version {FormatVersion((major, minor, patch))}, newer than any version this reader was written " +
                $"against ({FormatVersion(MaxKnownVersion)}). It may use a schema this reader doesn't know.");
        }

        var data = (YamlMappingNode)root["data"];
        var result = new RicImportResult();

        // Config and nozzle write scalars straight into the result. The propellant is returned and
        // assigned. Grains go into result.Grains. The propellant's C* warning therefore always
        // precedes any grain warnings.
        ReadConfig(data, result);
        ReadNozzle(data, result);
        result.Propellant = ReadPropellant(data, result.Warnings);
        ReadGrains(data, result);

        return result;
    }

    /// <summary>
    /// Requires exactly three integer components, each parsed with the invariant culture; a
    /// non-integer scalar makes int.Parse throw a FormatException.
    /// </summary>
    private static (int Major, int Minor, int Patch) ReadVersion(YamlSequenceNode node)
    {
        if (node.Children.Count != 3)
            throw new InvalidDataException("'version' did not have exactly 3 components.");
        return (
            int.Parse(((YamlScalarNode)node[0]).Value!, System.Globalization.CultureInfo.InvariantCulture),
            int.Parse(((YamlScalarNode)node[1]).Value!, System.Globalization.CultureInfo.InvariantCulture),
            int.Parse(((YamlScalarNode)node[2]).Value!, System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Compares versions lexicographically: major first, then minor, then patch. For example,
    /// (0,5,9) against (0,6,2) returns negative because 5 &lt; 6, and the patch values are never
    /// looked at.
    /// </summary>
    private static int CompareVersion((int Major, int Minor, int Patch) a, (int Major, int Minor, int Patch) b)
    {
        if (a.Major != b.Major) return a.Major.CompareTo(b.Major);
        if (a.Minor != b.Minor) return a.Minor.CompareTo(b.Minor);
        return a.Patch.CompareTo(b.Patch);
    }

    /// <summary>
    /// Used only to build the version error messages, e.g. "0.4.0".
    /// </summary>
    private static string FormatVersion((int Major, int Minor, int Patch) v) => $"{v.Major}.{v.Minor}.{v.Patch}";

    /// <summary>
    /// Parses with the invariant culture, so "0.0254" reads the same under any system locale. A
    /// scalar that is not a number throws a FormatException.
    /// </summary>
    private static double ScalarDouble(YamlMappingNode node, string key) =>
        double.Parse(((YamlScalarNode)node[key]).Value!, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the scalar's raw text. Casting a non-scalar node throws an InvalidCastException.
    /// </summary>
    private static string ScalarString(YamlMappingNode node, string key) => ((YamlScalarNode)node[key]).Value!;

    /// <summary>
    /// Ambient pressure arrives in pascals: 101325 Pa becomes about 14.696 psi. The timestep is
    /// copied without conversion.
    /// </summary>
    private static void ReadConfig(YamlMappingNode data, RicImportResult result)
    {
        var config = (YamlMappingNode)data["config"];
        result.AmbientPressurePsi = PaToPsi(ScalarDouble(config, "ambPressure"));
        result.TimestepSec = ScalarDouble(config, "timestep");
    }

    private static void ReadNozzle(YamlMappingNode data, RicImportResult result)
    {
        var nozzle = (YamlMappingNode)data["nozzle"];
        // Throat, exit and throat length are metres converted with the rounded factor: 0.0254 m
        // gives 0.99998 in, not exactly 1.
        result.ThroatDiameterIn = MToIn(ScalarDouble(nozzle, "throat"));
        result.ExitDiameterIn = MToIn(ScalarDouble(nozzle, "exit"));
        // openMotor's fraction becomes a whole percent: 0.85 gives 85. Math.Round's default rounds
        // exact halves to the even neighbour before the short cast.
        result.NozzleEfficiencyPercent = (short)Math.Round(ScalarDouble(nozzle, "efficiency") * 100.0);
        result.NozzleThroatLengthIn = MToIn(ScalarDouble(nozzle, "throatLength"));
        // Both angles are copied as stored, with no unit conversion.
        result.NozzleConvergenceAngleDeg = ScalarDouble(nozzle, "convAngle");
        result.NozzleDivergenceAngleDeg = ScalarDouble(nozzle, "divAngle");

        // The erosion and slag coefficients are optional; they are imported only when present and non-zero.
        if (Config_NonZero(nozzle, "erosionCoeff"))
            result.NozzleErosionCoeffInPerSecPsi = ErosionCoeffToInPerSecPsi(ScalarDouble(nozzle, "erosionCoeff"));
        // When a key is absent or zero, the matching result property is left untouched. The slag
        // conversion divides by PaPerPsi where the erosion conversion multiplies, because the
        // pressure sits in the numerator of the slag unit and in the denominator of the erosion
        // unit.
        if (Config_NonZero(nozzle, "slagCoeff"))
            result.NozzleSlagCoeffInPsiPerSec = SlagCoeffToInPsiPerSec(ScalarDouble(nozzle, "slagCoeff"));
    }

    /// <summary>
    /// openMotor's SI erosion coefficient -> in/s/psi: value_SI * InPerM * PaPerPsi.
    /// </summary>
    private static double ErosionCoeffToInPerSecPsi(double erosionCoeffSi) =>
        erosionCoeffSi * InPerM * PaPerPsi;

    /// <summary>
    /// openMotor's SI slag coefficient -> in*psi/s units: value_SI * InPerM / PaPerPsi.
    /// </summary>
    private static double SlagCoeffToInPsiPerSec(double slagCoeffSi) =>
        slagCoeffSi * InPerM / PaPerPsi;

    /// <summary>True when the key is present and its value is not zero.</summary>
    private static bool Config_NonZero(YamlMappingNode node, string key) =>
        node.Children.ContainsKey(key) && ScalarDouble(node, key) != 0.0;

    /// <summary>
    /// Builds one Propellant from data.propellant and its tabs. It also records one C* warning per
    /// import.
    /// </summary>
    private static Propellant ReadPropellant(YamlMappingNode data, List<string> warnings)
    {
        // A propellant written as a YAML null or scalar is not a mapping, so it fails here with a
        // clear message instead of a cast error.
        if (data["propellant"] is not YamlMappingNode propNode)
            throw new InvalidDataException(".ric file has no propellant set - nothing to import.");

        // Loading stays set while the values are filled in and is cleared once every tab has been read.
        var prop = new Propellant
        {
            Loading = true,
            Name = ScalarString(propNode, "name"),
            // openMotor stores density in kg/m3; /1000 gives g/cc.
            Density = UnitConversions.ConvertGCC_LBcuIN(ScalarDouble(propNode, "density") / 1000.0),
        };

        // A .ric propellant keeps its ballistic data only in tabs, each covering a pressure band.
        var tabs = (YamlSequenceNode)propNode["tabs"];
        // Every tab becomes its own pressure-range row; the first also sets the propellant's own ballistic
        // coefficients, combustion temperature, specific heat ratio, molar mass and C*.
        int tabIndex = 0;
        // Each element is cast to a mapping, so a malformed tab throws. With an empty tabs list,
        // no Pvp rows are added and the first-tab block never runs, leaving C* at the Propellant's
        // initial value for the warning below.
        foreach (YamlMappingNode tabNode in tabs)
        {
            // Pressures are in Pa, 'a' in m/s/Pa^n, and 't' in kelvin. 'n', 'k' and 'm' are used
            // without conversion.
            double minPressure = ScalarDouble(tabNode, "minPressure");
            double maxPressure = ScalarDouble(tabNode, "maxPressure");
            double ballisticA = ScalarDouble(tabNode, "a");
            double ballisticN = ScalarDouble(tabNode, "n");
            double specificHeatRatio = ScalarDouble(tabNode, "k");
            double combustionTempK = ScalarDouble(tabNode, "t");
            double molarMass = ScalarDouble(tabNode, "m");

            // With n = 0.3, PaPerPsi^0.3 is about 14.18, so the factor is about 39.37 × 14.18 ≈
            // 558. An SI a of 1e-4 therefore becomes about 0.0558 in/s/psi^0.3.
            double aInchPsi = ConvertBurnRateCoefficient(ballisticA, ballisticN);
            double combustionTempR = combustionTempK * RPerK;

            // Each band keeps its own converted limits and coefficients. The rows are added in
            // file order, and their overlap or ordering is not checked.
            var pvp = new Pvp
            {
                PcLow = PaToPsi(minPressure), PcHigh = PaToPsi(maxPressure),
                A = aInchPsi, N = ballisticN,
                CombustionTemp = combustionTempR, SpecificHeatRatio = specificHeatRatio, MolarMass = molarMass,
            };
            prop.PVPs.Add(pvp);

            // Only the first tab sets the propellant-wide values. Later tabs exist only as Pvp
            // rows.
            if (tabIndex == 0)
            {
                // The same -1 first argument is passed to all three setters.
                prop.SetBallisticA(-1, aInchPsi);
                prop.SetBallisticN(-1, ballisticN);
                prop.SetCombustionTemp(-1, combustionTempR);
                prop.SpecificHeatRatio = specificHeatRatio;
                prop.MolarMass = molarMass;
                // C* is computed from the first tab's temperature in Rankine, gamma and molar
                // mass, so it matches the values just set above.
                prop.CStar = Propellant.DeriveCStar(combustionTempR, specificHeatRatio, molarMass);
            }
            tabIndex++;
        }
        // Cleared only after every tab is in place. An exception while reading leaves Loading set,
        // but the object is never returned in that case.
        prop.Loading = false;

        // Added on every successful propellant read, even when C* was never derived because there
        // were no tabs. The value is formatted to whole ft/sec with the invariant culture.
        warnings.Add($"Propellant '{prop.Name}': C* ({prop.CStar.ToString("0", System.Globalization.CultureInfo.InvariantCulture)} ft/sec) was derived from the imported combustion temperature/gamma/molar mass, not read directly - openMotor's own propellant model has no separate C* field. Check it against a known value for this propellant if you have one.");

        return prop;
    }

    /// <summary>openMotor's SI burn-rate coefficient (m/s/Pa^n) -> in/s/psi^n.</summary>
    private static double ConvertBurnRateCoefficient(double aSi, double n) =>
        aSi * InPerM * Math.Pow(PaPerPsi, n);

    /// <summary>
    /// Maps each openMotor grain entry, by its type string, to a Grain, or skips it with a warning.
    /// </summary>
    private static void ReadGrains(YamlMappingNode data, RicImportResult result)
    {
        var grains = (YamlSequenceNode)data["grains"];
        int grainIndex = 0;
        foreach (var grainNode in grains)
        {
            // Incremented before any type check, so numbering is 1-based and counts every entry:
            // the third grain is "#3" even if the second was skipped.
            grainIndex++;
            var grainMap = (YamlMappingNode)grainNode;
            var type = ScalarString(grainMap, "type");
            // Every grain type, including unsupported ones, must have a 'properties' mapping, or
            // the cast fails before the switch is reached.
            var props = (YamlMappingNode)grainMap["properties"];

            // The type names match exactly and are case-sensitive. A differently spelled name
            // falls through to the skip warning.
            switch (type)
            {
                case "BATES": result.Grains.Add(ReadBatesGrain(props)); break;
                case "D Grain": result.Grains.Add(ReadDGrain(props)); break;
                case "Moon Burner": result.Grains.Add(ReadMoonGrain(props)); break;
                case "X Core": result.Grains.Add(ReadXCoreGrain(props)); break;
                case "C Grain": result.Grains.Add(ReadCGrain(props)); break;
                case "Star Grain": result.Grains.Add(ReadStarGrain(props)); break;
                case "Finocyl":
                {
                    // Null means the grain has inverted fins. Its warning has already been added,
                    // and nothing is appended, so later grains move up one position in
                    // result.Grains.
                    var g = ReadFinocylGrain(props, grainIndex, result.Warnings);
                    if (g is not null) result.Grains.Add(g);
                    break;
                }
                // End Burner and Conical both become grain type 10. The End Burner is that type
                // with every core dimension at zero.
                case "End Burner": result.Grains.Add(ReadEndBurnerGrain(props)); break;
                case "Conical": result.Grains.Add(ReadConicalGrain(props)); break;
                case "Rod and Tube": result.Grains.Add(ReadRodTubeGrain(props, grainIndex, result.Warnings)); break;
                case "Custom Grain": result.Grains.Add(ReadCustomGrain(props, grainIndex, result.Warnings)); break;
                // Unsupported types do not stop the import. The remaining grains are still read.
                default:
                    result.Warnings.Add($"Grain #{grainIndex} is openMotor type '{type}', which this reader does not yet import. Skipped.");
                    break;
            }
        }
    }

    /// <summary>
    /// Metres -> inches with the factor used for every imported dimension.
    /// </summary>
    private static double MToIn(double meters) => meters * OpenMotorInPerM;

    /// <summary>
    /// Pascals to psi: 6894.75729 Pa gives exactly 1 psi.
    /// </summary>
    private static double PaToPsi(double pascals) => pascals / PaPerPsi;

    /// <summary>
    /// A cylinder with a plain bore: outer diameter, core diameter and length, all metres converted
    /// to inches.
    /// </summary>
    private static Grain ReadBatesGrain(YamlMappingNode props) => new()
    {
        GrainType = 1,
        Diameter = MToIn(ScalarDouble(props, "diameter")),
        CoreDiameter = MToIn(ScalarDouble(props, "coreDiameter")),
        Length = MToIn(ScalarDouble(props, "length")),
        EndsInhibited = InhibitedEndsToCount(ScalarString(props, "inhibitedEnds")),
    };

    /// <summary>
    /// A D grain has no core diameter. Its slotOffset becomes the Offset.
    /// </summary>
    private static Grain ReadDGrain(YamlMappingNode props) => new()
    {
        GrainType = 2,
        Diameter = MToIn(ScalarDouble(props, "diameter")),
        Length = MToIn(ScalarDouble(props, "length")),
        EndsInhibited = InhibitedEndsToCount(ScalarString(props, "inhibitedEnds")),
        Offset = MToIn(ScalarDouble(props, "slotOffset")),
    };

    /// <summary>
    /// Moon Burner carries a core diameter plus the core's offset from the axis.
    /// </summary>
    private static Grain ReadMoonGrain(YamlMappingNode props) => new()
    {
        GrainType = 3,
        Diameter = MToIn(ScalarDouble(props, "diameter")),
        Length = MToIn(ScalarDouble(props, "length")),
        EndsInhibited = InhibitedEndsToCount(ScalarString(props, "inhibitedEnds")),
        CoreDiameter = MToIn(ScalarDouble(props, "coreDiameter")),
        Offset = MToIn(ScalarDouble(props, "coreOffset")),
    };

    /// <summary>
    /// The X Core's slot width becomes the core diameter and its offset is twice openMotor's slotLength.
    /// </summary>
    private static Grain ReadXCoreGrain(YamlMappingNode props) => new()
    {
        GrainType = 6,
        Diameter = MToIn(ScalarDouble(props, "diameter")),
        Length = MToIn(ScalarDouble(props, "length")),
        EndsInhibited = InhibitedEndsToCount(ScalarString(props, "inhibitedEnds")),
        CoreDiameter = MToIn(ScalarDouble(props, "slotWidth")),
        Offset = 2 * MToIn(ScalarDouble(props, "slotLength")),
    };

    /// <summary>
    /// Example: with a 2 in diameter and a 0.25 in slotOffset, Offset is 1.0 − 0.25 = 0.75 in.
    /// </summary>
    private static Grain ReadCGrain(YamlMappingNode props)
    {
        // The converted diameter is computed once because the Offset calculation needs its half.
        double d = MToIn(ScalarDouble(props, "diameter"));
        return new()
        {
            GrainType = 5,
            Diameter = d,
            Length = MToIn(ScalarDouble(props, "length")),
            EndsInhibited = InhibitedEndsToCount(ScalarString(props, "inhibitedEnds")),
            CoreDiameter = MToIn(ScalarDouble(props, "slotWidth")),
            // The offset is stored as the grain's radius less openMotor's slotOffset.
            Offset = d / 2.0 - MToIn(ScalarDouble(props, "slotOffset")),
        };
    }

    /// <summary>
    /// openMotor gives a point's width and its length. The major width adds a point length on each
    /// side: width 0.2 in and length 0.3 in give 0.2 + 0.6 = 0.8 in.
    /// </summary>
    private static Grain ReadStarGrain(YamlMappingNode props)
    {
        double pointWidth = MToIn(ScalarDouble(props, "pointWidth"));
        double pointLength = MToIn(ScalarDouble(props, "pointLength"));
        return new()
        {
            GrainType = 4,
            Diameter = MToIn(ScalarDouble(props, "diameter")),
            Length = MToIn(ScalarDouble(props, "length")),
            EndsInhibited = InhibitedEndsToCount(ScalarString(props, "inhibitedEnds")),
            StarPoints = (short)ScalarDouble(props, "numPoints"),
            StarMinorWidth = pointWidth,
            StarMajorWidth = pointWidth + 2 * pointLength,
        };
    }

    /// <summary>
    /// PelteTix's Finocyl (grain type 7) has no inverted-fin geometry, so a finocyl with invertedFins set
    /// is skipped with a warning.
    /// </summary>
    private static Grain? ReadFinocylGrain(YamlMappingNode props, int index, List<string> warnings)
    {
        // Only the exact scalar text "true" skips the grain. A missing key, or any other value,
        // imports it as an ordinary finocyl.
        if (props.Children.ContainsKey("invertedFins") && ((YamlScalarNode)props["invertedFins"]).Value == "true")
        {
            warnings.Add($"Grain #{index} is a Finocyl with invertedFins set - PelteTix's Finocyl has no inverted-fin geometry. Skipped.");
            return null;
        }
        // Fin width is stored in Offset and fin count in StarPoints. The short cast truncates, so
        // 6.0 fins become 6.
        return new()
        {
            GrainType = 7,
            Diameter = MToIn(ScalarDouble(props, "diameter")),
            Length = MToIn(ScalarDouble(props, "length")),
            EndsInhibited = InhibitedEndsToCount(ScalarString(props, "inhibitedEnds")),
            CoreDiameter = MToIn(ScalarDouble(props, "coreDiameter")),
            Offset = MToIn(ScalarDouble(props, "finWidth")),
            FinLength = MToIn(ScalarDouble(props, "finLength")),
            StarPoints = (short)ScalarDouble(props, "numFins"),
        };
    }

    /// <summary>
    /// openMotor's 'End Burner' is a solid disc with no bore: the core fields stay 0 and one end is
    /// inhibited.
    /// </summary>
    private static Grain ReadEndBurnerGrain(YamlMappingNode props) => new()
    {
        GrainType = 10,
        Diameter = MToIn(ScalarDouble(props, "diameter")),
        Length = MToIn(ScalarDouble(props, "length")),
        CoreLength = 0,
        CoreDiameter = 0,
        CoreTipDiameter = 0,
        EndsInhibited = 1,
    };

    /// <summary>
    /// openMotor's Conical: a bore tapering from forwardCoreDiameter at the forward end to aftCoreDiameter
    /// at the aft end over the whole grain length.
    /// </summary>
    private static Grain ReadConicalGrain(YamlMappingNode props)
    {
        // Read once so that Length and CoreLength hold the same value and the taper spans the full
        // grain.
        double lengthIn = MToIn(ScalarDouble(props, "length"));
        // The aft core diameter goes to CoreDiameter and the forward one to CoreTipDiameter.
        return new()
        {
            GrainType = 10,
            Diameter = MToIn(ScalarDouble(props, "diameter")),
            Length = lengthIn,
            CoreLength = lengthIn,
            CoreDiameter = MToIn(ScalarDouble(props, "aftCoreDiameter")),
            CoreTipDiameter = MToIn(ScalarDouble(props, "forwardCoreDiameter")),
            EndsInhibited = InhibitedEndsToCount(ScalarString(props, "inhibitedEnds")),
        };
    }

    /// <summary>
    /// openMotor's 'Rod and Tube' is imported as a custom grain: the outer, core and rod circles are handed
    /// to ContourAssembly, which builds the contours. A support diameter has no equivalent and only raises
    /// a warning.
    /// </summary>
    private static Grain ReadRodTubeGrain(YamlMappingNode props, int index, List<string> warnings)
    {
        double diameter = MToIn(ScalarDouble(props, "diameter"));
        double coreDiameter = MToIn(ScalarDouble(props, "coreDiameter"));
        double rodDiameter = MToIn(ScalarDouble(props, "rodDiameter"));
        // supportDiameter is optional and treated as 0 when absent, so older files raise no
        // warning.
        double supportDiameter = props.Children.ContainsKey("supportDiameter") ? MToIn(ScalarDouble(props, "supportDiameter")) : 0;
        if (supportDiameter > 0)
            warnings.Add($"Grain #{index} is a Rod and Tube with a non-zero supportDiameter ({supportDiameter:0.###} in) - PelteTix's Custom grain has no equivalent permanently-excluded region, so it is imported with the rod solid all the way to its axis.");

        // Three concentric circles centred on the axis, in the order outer, core, rod, each with
        // 128 points.
        var circles = new List<List<ShapePoint>>
        {
            GenerateCirclePoints(diameter / 2.0),
            GenerateCirclePoints(coreDiameter / 2.0),
            GenerateCirclePoints(rodDiameter / 2.0),
        };
        var assemblyWarnings = new List<string>();
        // The second argument is an empty list. Any warnings from the assembly are collected
        // separately so they can be prefixed with this grain's number.
        var contours = ContourAssembly.Assemble(circles, new List<List<ShapePoint>>(), assemblyWarnings);
        foreach (var warning in assemblyWarnings)
            warnings.Add($"Grain #{index}: {warning}");

        // Grain type 11 holds a custom shape. Diameter keeps the outer diameter used for the first
        // circle.
        return new()
        {
            GrainType = 11,
            Diameter = diameter,
            Length = MToIn(ScalarDouble(props, "length")),
            EndsInhibited = InhibitedEndsToCount(ScalarString(props, "inhibitedEnds")),
            CustomShape = new CustomGrainShape("Rod and Tube (imported)", contours),
        };
    }

    /// <summary>
    /// Builds a custom shape from the polygons stored in the .ric file.
    /// </summary>
    private static Grain ReadCustomGrain(YamlMappingNode props, int index, List<string> warnings)
    {
        // The casing circle of the grain's diameter is propellant; each openMotor polygon is a void cut from it.
        double diameter = MToIn(ScalarDouble(props, "diameter"));

        // A missing dxfUnit defaults to metres. An unrecognised one throws and aborts the whole
        // import, not just this grain.
        var dxfUnit = props.Children.ContainsKey("dxfUnit") ? ScalarString(props, "dxfUnit") : "m";
        if (!MetersPerLengthUnit.TryGetValue(dxfUnit, out double metersPerUnit))
            throw new NotSupportedException($"Custom Grain #{index} uses dxfUnit '{dxfUnit}', which this reader does not recognize.");

        var pointsNode = (YamlSequenceNode)props["points"];
        // A single polygon raises no warning. Zero polygons also raise none and give a solid disc.
        if (pointsNode.Children.Count > 1)
            warnings.Add($"Grain #{index} is a Custom Grain with {pointsNode.Children.Count} separate polygons - openMotor itself calls multi-polygon custom grains experimental. Each is imported as its own void with no propellant/void nesting between them, matching openMotor's own rasterization.");
        // The propellant circle is always the first contour, and each polygon follows as a Void in
        // file order.
        var contours = new List<ShapeContour> { new ShapeContour(ContourRole.Propellant, GenerateCirclePoints(diameter / 2.0)) };
        foreach (YamlSequenceNode poly in pointsNode)
        {
            var positions = new List<ShapePoint>(poly.Children.Count);
            // Only the first two elements of each point are read. Each point must be a sequence,
            // or the cast fails.
            foreach (YamlSequenceNode pt in poly)
            {
                // Values are scaled to metres first and then to inches. In mm, 25.4 becomes 0.0254
                // m and then 0.99998 in through the rounded factor.
                double x = double.Parse(((YamlScalarNode)pt[0]).Value!, System.Globalization.CultureInfo.InvariantCulture) * metersPerUnit;
                double y = double.Parse(((YamlScalarNode)pt[1]).Value!, System.Globalization.CultureInfo.InvariantCulture) * metersPerUnit;
                positions.Add(new ShapePoint(MToIn(x), MToIn(y)));
            }
            // Polygons are not closed, reordered or checked for self-intersection here. The points
            // are kept as read.
            contours.Add(new ShapeContour(ContourRole.Void, positions));
        }

        return new()
        {
            GrainType = 11,
            Diameter = diameter,
            Length = MToIn(ScalarDouble(props, "length")),
            EndsInhibited = InhibitedEndsToCount(ScalarString(props, "inhibitedEnds")),
            CustomShape = new CustomGrainShape("Custom Grain (imported)", contours),
        };
    }

    /// <summary>Points evenly spaced around a circle of the given radius, 128 by default.</summary>
    private static List<ShapePoint> GenerateCirclePoints(double radius, int segments = 128)
    {
        // Points start at (r, 0) and run counterclockwise in steps of 2π/segments. With 128
        // segments, i = 32 lands at (0, r). The first point is not repeated at the end.
        var points = new List<ShapePoint>(segments);
        for (int i = 0; i < segments; i++)
        {
            double theta = 2.0 * Math.PI * i / segments;
            points.Add(new ShapePoint(radius * Math.Cos(theta), radius * Math.Sin(theta)));
        }
        return points;
    }

    /// <summary>
    /// Top and Bottom both count as one inhibited end, so which end was inhibited is lost. Any
    /// other text throws an InvalidDataException.
    /// </summary>
    private static int InhibitedEndsToCount(string value) => value switch
    {
        "Neither" => 0,
        "Top" or "Bottom" => 1,
        "Both" => 2,
        _ => throw new InvalidDataException($"Unknown openMotor inhibitedEnds value '{value}'."),
    };
}
