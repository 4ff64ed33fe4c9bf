using System.Collections.Generic;

namespace PelteTix.Thermo.Ingredients;

/// <summary>
/// The built-in ingredient table: common oxidizers, fuels, binders and metals of amateur and
/// research solid propellants. Heats of formation are J/mol at 298.15 K for the solid;
/// densities are g/cm3 of the crystal or cast material.
/// </summary>
public static class SeedIngredients
{
    private const string Nbs = "NBS Tables of Chemical Thermodynamic Properties (1982)";
    private const string Janaf = "NIST-JANAF Thermochemical Tables (1998)";
    private const string Nist = "NIST Chemistry WebBook, condensed-phase data";
    private const string Element = "Element in its standard state";

    /// <summary>Every built-in ingredient. Names are unique ignoring case.</summary>
    public static IReadOnlyList<Ingredient> All { get; } = new[]
    {
        // Oxidizers.
        Ingredient.Parse("KNO3", "KNO3", -494630, 2.109, IngredientRole.Oxidizer, Nbs),
        Ingredient.Parse("AP", "NH4ClO4", -295767, 1.95, IngredientRole.Oxidizer, Janaf),
        Ingredient.Parse("Ammonium nitrate", "NH4NO3", -365560, 1.725, IngredientRole.Oxidizer, Nbs),
        Ingredient.Parse("Potassium perchlorate", "KClO4", -432750, 2.524, IngredientRole.Oxidizer, Nbs),
        Ingredient.Parse("Sodium nitrate", "NaNO3", -467850, 2.257, IngredientRole.Oxidizer, Nbs),
        Ingredient.Parse("Strontium nitrate", "Sr(NO3)2", -978220, 2.986, IngredientRole.Oxidizer, Nbs),

        // Sugar and sugar-alcohol fuels.
        Ingredient.Parse("Sorbitol", "C6H14O6", -1353700, 1.489, IngredientRole.Fuel, Nist),
        Ingredient.Parse("Sucrose", "C12H22O11", -2226100, 1.587, IngredientRole.Fuel, Nist),
        Ingredient.Parse("Dextrose", "C6H12O6", -1273300, 1.54, IngredientRole.Fuel, Nist),
        Ingredient.Parse("Fructose", "C6H12O6", -1265600, 1.69, IngredientRole.Fuel, Nist),
        Ingredient.Parse("Erythritol", "C4H10O4", -907000, 1.45, IngredientRole.Fuel, Nist),
        Ingredient.Parse("Xylitol", "C5H12O5", -1118500, 1.52, IngredientRole.Fuel, Nist),
        Ingredient.Parse("Mannitol", "C6H14O6", -1337300, 1.52, IngredientRole.Fuel, Nist),
        Ingredient.Parse("Sulfur", "S", 0, 2.07, IngredientRole.Fuel, Element),
        Ingredient.Parse("Carbon", "C", 0, 2.25, IngredientRole.Fuel, Element),

        // Binders: R-45M HTPB, written per 100 g.
        Ingredient.Parse("HTPB", "C7.3165H10.336O0.1063", 5020.8, 0.922, IngredientRole.Binder,
            "R-45M, Rocket Propulsion Laboratory data (1200 cal/mol)"),

        // Metals.
        Ingredient.Parse("Aluminium", "Al", 0, 2.70, IngredientRole.Metal, Element),
        Ingredient.Parse("Magnesium", "Mg", 0, 1.738, IngredientRole.Metal, Element),
        Ingredient.Parse("Titanium", "Ti", 0, 4.506, IngredientRole.Metal, Element),
        Ingredient.Parse("Zinc", "Zn", 0, 7.14, IngredientRole.Metal, Element),
        Ingredient.Parse("Boron", "B", 0, 2.34, IngredientRole.Metal, Element),

        // Burn-rate catalyst.
        Ingredient.Parse("Iron oxide", "Fe2O3", -824200, 5.24, IngredientRole.Additive, Nbs),
    };
}
