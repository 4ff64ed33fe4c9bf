/*
 * Turns ingredients into the XML that IngredientReader reads: an Ingredients root stamped with the
 * reader's current version and a header comment, then one Ingredient element per entry in the
 * order given. WriteFile writes the whole document under a ".tmp" name beside the target and only
 * then moves it over the path, so a failure while writing leaves the earlier file as it was. Every
 * entry is written with Formula and HeatOfFormation, never Species, so an ingredient loaded from a
 * species reads back as a plain formula entry. Numbers use the invariant culture, matching how the
 * reader parses them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace PelteTix.Thermo.Ingredients
{
    /// <summary>Writes an ingredient file.</summary>
    public static class IngredientWriter
    {
        /// <summary>Writes ingredients to a text stream.</summary>
        public static void Write(TextWriter writer, IEnumerable<Ingredient> ingredients)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            if (ingredients == null)
            {
                throw new ArgumentNullException(nameof(ingredients));
            }

            // Stamping CurrentVersion means the reader's check, which refuses only newer versions,
            // accepts the file.
            var root = new XElement("Ingredients", new XAttribute("Version", IngredientReader.CurrentVersion));
            root.Add(new XComment(
                " PelteTix's ingredient overlay: entries you have added, and entries that override the built-in " +
                "table by name. Safe to hand-edit. HeatOfFormation is J/mol at 298.15 K; Density is g/cm3. " +
                "Deleting an entry reverts to the built-in one. "));

            foreach (Ingredient ingredient in ingredients)
            {
                root.Add(Element(ingredient));
            }

            new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(writer);
        }

        /// <summary>Writes ingredients to a file with <see cref="UTF8Encoding"/> (no BOM), via a temporary file and a rename.</summary>
        public static void WriteFile(string path, IEnumerable<Ingredient> ingredients)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("A path is required.", nameof(path));
            }

            // Resolving the full path first gives a bare name such as "x.xml" a real directory;
            // GetDirectoryName alone would return an empty string.
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string temporary = path + ".tmp";
            using (var writer = new StreamWriter(temporary, false, new UTF8Encoding(false)))
            {
                Write(writer, ingredients);
            }

            // The true flag lets the move replace an existing overlay file.
            File.Move(temporary, path, true);
        }

        private static XElement Element(Ingredient ingredient)
        {
            var element = new XElement("Ingredient",
                new XAttribute("Name", ingredient.Name),
                new XAttribute("Formula", ingredient.FormulaText),
                new XAttribute("HeatOfFormation", Number(ingredient.HeatOfFormationJPerMol)),
                new XAttribute("Density", Number(ingredient.DensityGPerCm3)));

            // A missing Role reads back as Other, so leaving the attribute out for Other keeps the
            // round trip exact.
            if (ingredient.Role != IngredientRole.Other)
            {
                element.Add(new XAttribute("Role", ingredient.Role.ToString()));
            }

            if (!string.IsNullOrWhiteSpace(ingredient.Source))
            {
                element.Add(new XAttribute("Source", ingredient.Source));
            }

            return element;
        }

        private static string Number(double value)
        {
            // "R", not any fixed digit count, so that a saved value reads back exactly.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
