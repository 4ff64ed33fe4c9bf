/*
 * Checks the thermochemistry side of the program. Recipes of ingredient names and mass fractions
 * go through PropellantAnalyzer against IngredientTable.SeedOnly(), and the results are checked
 * against bands, not exact values. Recipes that cannot be resolved must throw
 * ThermoAnalysisException. An ingredient overlay saved to XML must load back over the built-in
 * table. A fixed-column ingredient file read by PepcodedReader must sort into kept, conflicting
 * and skipped entries. Each test writes its files under a GUID-named temp path and deletes them in
 * a finally block, so the tests share no state.
 */
using PelteTix.Thermo;
using PelteTix.Thermo.Ingredients;
using Xunit;

namespace PelteTix.Tests;

public class ThermoTests
{
    /// <summary>
    /// Wraps each (name, fraction) pair as a ThermoIngredient and analyses the list with 1000, the
    /// pressure in psi that the first test's name gives, and 14.7. It uses only the seed table, so
    /// no overlay file on disk can move the results.
    /// </summary>
    private static ThermoResult Analyze(params (string Name, double Fraction)[] recipe) =>
        PropellantAnalyzer.Analyze(
            recipe.Select(r => new ThermoIngredient(r.Name, r.Fraction)).ToList(),
            1000, 14.7, IngredientTable.SeedOnly());

    [Fact]
    public void AnalyzesSugarAndCompositePropellantsAtOneThousandPsi()
    {
        // The fractions 0.65 + 0.35 make up the whole mass. Besides the bands, a condensed
        // K2CO3(L) product must appear among the equilibrium products.
        var knsb = Analyze(("KNO3", 0.65), ("Sorbitol", 0.35));
        Assert.InRange(knsb.CStarFtPerSec, 2940, 3040);
        Assert.InRange(knsb.CombustionTempR, 2830, 2930);
        Assert.InRange(knsb.Gamma, 1.11, 1.15);
        Assert.InRange(knsb.MolarMass, 38, 42);
        Assert.InRange(knsb.IdealIspSeconds, 145, 160);
        Assert.Contains(knsb.Products, p => p.Name == "K2CO3(L)" && p.IsCondensed);

        // The fractions 0.68 + 0.14 + 0.18 sum to 1. This recipe also checks density in lb/in³ and
        // requires condensed AL2O3(L).
        var apcp = Analyze(("AP", 0.68), ("HTPB", 0.14), ("Aluminium", 0.18));
        Assert.InRange(apcp.CStarFtPerSec, 5050, 5350);
        Assert.InRange(apcp.CombustionTempR, 5900, 6350);
        Assert.InRange(apcp.Gamma, 1.10, 1.20);
        Assert.InRange(apcp.IdealIspSeconds, 250, 275);
        Assert.InRange(apcp.DensityLbPerIn3, 0.062, 0.065);
        Assert.Contains(apcp.Products, p => p.Name == "AL2O3(L)" && p.IsCondensed);
    }

    [Fact]
    public void RefusesARecipeItCannotResolve()
    {
        // An unknown ingredient name must throw, and the message has to carry that name so the
        // user can tell which entry failed.
        var unknown = Assert.Throws<ThermoAnalysisException>(() => Analyze(("KNO3", 0.65), ("Unobtainium", 0.35)));
        Assert.Contains("Unobtainium", unknown.Message);

        // Both names resolve here, so the throw comes from the all-zero fractions alone.
        Assert.Throws<ThermoAnalysisException>(() => Analyze(("KNO3", 0.0), ("Sorbitol", 0.0)));
    }

    [Fact]
    public void OverlayIsWrittenAndReadBackOverTheBuiltInTable()
    {
        string path = Path.Combine(Path.GetTempPath(), "peltetix-overlay-" + Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            // The lower-case "kno3" overrides the built-in KNO3 with density 2.0, and Glycerol is
            // new to the seed table. Each With returns a table that the next call extends, and
            // only the overlay entries are saved.
            IngredientTable.SeedOnly()
                .With(Ingredient.Parse("kno3", "KNO3", -494000, 2.0, IngredientRole.Oxidizer))
                .With(Ingredient.Parse("Glycerol", "C3H8O3", -668600, 1.261, IngredientRole.Plasticizer, "test"))
                .SaveOverlay(path);

            var table = IngredientTable.Load(path);
            // Loading the file puts those two overlay entries back on top of the built-in table.
            // Lookups ignore case ("KNO3" finds "kno3", "glycerol" finds "GLYCEROL").
            Assert.Equal(2, table.Overlay.Count);
            Assert.True(table.IsOverridden("KNO3"));
            Assert.Equal(2.0, table.Find("KNO3").DensityGPerCm3);
            Assert.True(table.IsUserAdded("GLYCEROL"));
            var glycerol = table.Find("glycerol");
            Assert.Equal("C3H8O3", glycerol.FormulaText);
            Assert.Equal(-668600, glycerol.HeatOfFormationJPerMol);
            Assert.Equal(IngredientRole.Plasticizer, glycerol.Role);
            // The override replaces KNO3 rather than adding a second entry, so only Glycerol
            // raises the total, by exactly one.
            Assert.Equal(IngredientTable.SeedOnly().All.Count + 1, table.All.Count);

            // This overlay entry gives a Species and no formula or heat of formation, yet it still
            // resolves through Find. Its ToReactant(500) enthalpy must fall in the 4000–6000 J/mol
            // band.
            File.WriteAllText(path, "<Ingredients Version=\"1\"><Ingredient Name=\"Al powder\" Species=\"AL(cr)\" Density=\"2.7\"/></Ingredients>");
            var hot = IngredientTable.Load(path).Find("Al powder").ToReactant(500);
            Assert.InRange(hot.EnthalpyJPerMol, 4000, 6000);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ReadsAPepIngredientFileAndRefusesOneThatIsNot()
    {
        // Lays out one fixed-column record: the id right-aligned in 4 columns and padded to 9, the
        // name padded to 30, the formula to 32, the heat right-aligned in 6, a space, then the
        // density.
        static string Entry(int id, string name, string formula, string heat, string density) =>
            id.ToString().PadLeft(4).PadRight(9) + name.PadRight(30) + formula.PadRight(32) + heat.PadLeft(6) + " " + density;

        string path = Path.Combine(Path.GetTempPath(), "peltetix-pep-" + Guid.NewGuid().ToString("N") + ".daf");
        try
        {
            // The two header lines start with '*' and '+'. Of the four records, the mercury
            // compound and the second Sorbitol, which differs in case and heat, exercise the skip
            // and the conflict paths.
            File.WriteAllLines(path, new[]
            {
                "*  PROPELLANT INGREDIENTS",
                "+  NO.    NAME                          FORMULA                         CAL/G  LB/IN3",
                Entry(1, "AMMONIUM PERCHLORATE", "  1N   4H   1CL  4O", "-602", ".0704"),
                Entry(2, "SORBITOL", "  6C  14H   6O", "-1776", ".0538"),
                Entry(3, "MERCURY FULMINATE", "  1HG  2C   2N   2O", "229", ".1600"),
                Entry(4, "Sorbitol", "  6C  14H   6O", "-1700", ".0538"),
            });

            var import = PepcodedReader.ReadFile(path);
            // Only ammonium perchlorate and one Sorbitol come through. The formula columns become
            // NH4ClO4, and units are converted. For example, -602 cal/g × 4.184 × about 117.5
            // g/mol ≈ -296 kJ/mol, and 0.0704 lb/in³ ≈ 1.95 g/cm³.
            Assert.Equal(2, import.Ingredients.Count);
            var ap = import.Ingredients[0];
            Assert.Equal("AMMONIUM PERCHLORATE", ap.Name);
            Assert.Equal("NH4ClO4", ap.FormulaText);
            Assert.InRange(ap.HeatOfFormationJPerMol, -297000, -295000);
            Assert.InRange(ap.DensityGPerCm3, 1.94, 1.96);

            // The two Sorbitol entries form one conflict that keeps both heats; dividing J/g by
            // 4.184 gives back the file's -1776 and -1700 cal/g. The mercury record is the single
            // skipped entry, and Details names Hg.
            var conflict = Assert.Single(import.Conflicts);
            Assert.Equal(-1776, conflict.First.HeatOfFormationJPerGram / 4.184, 3);
            Assert.Equal(-1700, conflict.Second.HeatOfFormationJPerGram / 4.184, 3);
            Assert.Single(import.Skipped);
            Assert.Contains("Hg", import.Details());

            // An ingredient XML file is not in this format, so it must throw rather than return an
            // empty import.
            File.WriteAllText(path, "<Ingredients Version=\"1\"/>\n");
            Assert.Throws<PepcodedFormatException>(() => PepcodedReader.ReadFile(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
