using System.Globalization;
using System.Xml;

namespace PelteTix.Core;

/// <summary>
/// Reads and writes a propellant's thermochemistry recipe - its ingredients, the chamber pressure
/// they are analysed at, and when the thermal values were computed from them - as an XML block
/// inside the propellant's element. Additive: a propellant saved without the block reads back
/// unchanged.
/// </summary>
public static class PropellantThermoXml
{
    /// <summary>The element the recipe is stored under.</summary>
    public const string ThermoElement = "Thermo";
    /// <summary>The element each ingredient is stored under.</summary>
    public const string IngredientElement = "Ingredient";

    /// <summary>
    /// Appends the block to the propellant element. Does nothing when the propellant has no
    /// recipe, no analysis pressure and no recorded provenance.
    /// </summary>
    public static void Write(XmlDocument doc, XmlElement propellantElement, Propellant p)
    {
        if (doc == null || propellantElement == null || p == null) return;
        bool hasIngredients = p.Ingredients != null && p.Ingredients.Count > 0;
        if (!hasIngredients && p.ThermoChamberPressurePsi == null && !p.HasGeneratedThermoValues) return;

        var thermo = doc.CreateElement(ThermoElement);
        if (p.ThermoChamberPressurePsi.HasValue)
            thermo.SetAttribute("ChamberPressurePsi", R(p.ThermoChamberPressurePsi.Value));
        if (p.ThermoGeneratedUtc.HasValue)
        {
            thermo.SetAttribute("GeneratedUtc", p.ThermoGeneratedUtc.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            thermo.SetAttribute("DataVersion", p.ThermoDataVersion.ToString(CultureInfo.InvariantCulture));
            if (p.ThermoValuesAreStale) thermo.SetAttribute("Stale", "1");
        }
        if (hasIngredients)
        {
            foreach (var ingredient in p.Ingredients)
            {
                if (ingredient == null) continue;
                var el = doc.CreateElement(IngredientElement);
                el.SetAttribute("Name", ingredient.Name ?? "");
                el.SetAttribute("MassFraction", R(ingredient.MassFraction));
                thermo.AppendChild(el);
            }
        }
        propellantElement.AppendChild(thermo);
    }

    /// <summary>
    /// Reads the block back into the propellant: recipe, analysis pressure and provenance as the
    /// file recorded them. An absent block leaves the propellant as it is.
    /// </summary>
    public static void Read(XmlElement propellantElement, Propellant p)
    {
        if (propellantElement == null || p == null) return;

        XmlElement thermo = null;
        foreach (var child in propellantElement.ChildNodes)
        {
            // Only the first block is read.
            if (child is XmlElement el && el.Name == ThermoElement)
            {
                thermo = el;
                break;
            }
        }
        if (thermo == null) return;

        var ingredients = new List<PropellantIngredient>();
        foreach (var child in thermo.ChildNodes)
        {
            if (!(child is XmlElement el) || el.Name != IngredientElement) continue;
            ingredients.Add(new PropellantIngredient(el.GetAttribute("Name"), ReadDouble(el, "MassFraction") ?? 0));
        }
        p.Ingredients = ingredients;
        p.ThermoChamberPressurePsi = ReadDouble(thermo, "ChamberPressurePsi");

        DateTime? generated = null;
        if (DateTime.TryParse(thermo.GetAttribute("GeneratedUtc"), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out DateTime when))
        {
            generated = when.ToUniversalTime();
        }
        int.TryParse(thermo.GetAttribute("DataVersion"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int version);
        // Set last, so reading the recipe in does not itself count as a change to it.
        p.RestoreThermoProvenance(generated, version, thermo.GetAttribute("Stale") == "1");
    }

    private static string R(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    private static double? ReadDouble(XmlElement el, string name)
    {
        string s = el.GetAttribute(name);
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;
    }
}
