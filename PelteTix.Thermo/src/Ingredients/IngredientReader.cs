using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using PelteTix.Thermo.Data;

namespace PelteTix.Thermo.Ingredients
{
    /// <summary>
    /// Raised when an ingredient file is present but cannot be read.
    /// </summary>
    public sealed class IngredientFormatException : Exception
    {
        /// <summary>Creates an exception for the named fault.</summary>
        public IngredientFormatException(string message) : base(message)
        {
        }

        /// <summary>Creates an exception for the named fault, keeping the XML or format error beneath it.</summary>
        public IngredientFormatException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>Reads an ingredient file.</summary>
    public static class IngredientReader
    {
        /// <summary>The newest format version this build reads: <c>1</c>.</summary>
        public const int CurrentVersion = 1;

        /// <summary>Reads a document from text. <paramref name="origin"/> is only for error messages.</summary>
        public static IReadOnlyList<Ingredient> Read(TextReader reader, string origin = null)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            XDocument document;
            try
            {
                // Line info is kept so At can name the line of a faulty element.
                document = XDocument.Load(reader, LoadOptions.SetLineInfo);
            }
            catch (XmlException e)
            {
                // Wrapped so that callers catch one exception type for any unreadable content. The
                // XML error is kept as the inner exception.
                throw new IngredientFormatException(Describe(origin) + " is not valid XML: " + e.Message, e);
            }

            return Read(document, origin);
        }

        /// <summary>Reads a document from a file.</summary>
        public static IReadOnlyList<Ingredient> ReadFile(string path)
        {
            // Only the content is checked here. A missing or unreadable file surfaces as the I/O
            // exception from StreamReader, which is why IngredientTable.Load checks File.Exists
            // first.
            using (var reader = new StreamReader(path))
            {
                return Read(reader, path);
            }
        }

        /// <summary>
        /// Reads a document that has already been parsed.
        /// </summary>
        /// <remarks>
        /// Two things are refused outright rather than repaired: a duplicate name, and a Species that is not in
        /// <see cref="SpeciesTable"/>.
        /// </remarks>
        public static IReadOnlyList<Ingredient> Read(XDocument document, string origin = null)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            XElement root = document.Root;
            // An empty document or any other root element is refused.
            if (root == null || root.Name.LocalName != "Ingredients")
            {
                throw new IngredientFormatException(Describe(origin) + " has no <Ingredients> root element.");
            }

            // A missing Version means the current one. Versions up to CurrentVersion are all read
            // the same way; newer ones are refused.
            int version = (int?)root.Attribute("Version") ?? CurrentVersion;
            if (version > CurrentVersion)
            {
                throw new IngredientFormatException(
                    Describe(origin) + " declares version " + version + ", but this build understands " +
                    "version " + CurrentVersion + ". It was probably written by a newer PelteTix.");
            }

            // Only direct <Ingredient> children are read, and other elements are ignored. ToList
            // parses every entry here, so the first malformed entry throws before duplicates are
            // checked.
            var ingredients = root.Elements("Ingredient").Select(e => ReadOne(e, origin)).ToList();

            // A file with two ingredients of one name is ambiguous. Refuse it, naming the file.
            var duplicate = ingredients
                .GroupBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);
            // Names are compared after the trim in Ingredient's constructor and
            // case-insensitively, the same rule IngredientTable looks up by. So "AP" and " ap "
            // collide.
            if (duplicate != null)
            {
                throw new IngredientFormatException(
                    Describe(origin) + " lists '" + duplicate.Key + "' more than once. Names identify an " +
                    "ingredient, so each has to appear at most once in a file.");
            }

            return ingredients;
        }

        private static Ingredient ReadOne(XElement element, string origin)
        {
            string name = (string)element.Attribute("Name");
            // Checked here rather than left to the Ingredient constructor, so that the message
            // names the file and line.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new IngredientFormatException("An <Ingredient> in " + Describe(origin) + At(element) + " has no Name.");
            }

            string where = "Ingredient '" + name + "' in " + Describe(origin) + At(element);

            // Density is required everywhere, with or without Species.
            double density = ReadRequiredDouble(element, "Density", where);
            // Density and Role are parsed before the Species branch, so a bad value in either is
            // reported even on a Species entry.
            IngredientRole role = ReadRole(element, where);
            string source = (string)element.Attribute("Source");

            string speciesName = (string)element.Attribute("Species");
            string formula = (string)element.Attribute("Formula");

            // A blank Species counts as absent, and the entry is then read by Formula.
            if (!string.IsNullOrWhiteSpace(speciesName))
            {
                // Species *is* the identity. Also stating a Formula or a HeatOfFormation could only disagree
                // with what the table holds, and there would be no way to choose; refuse it.
                if (formula != null || element.Attribute("HeatOfFormation") != null)
                {
                    // Any Formula attribute counts here, even an empty one.
                    throw new IngredientFormatException(
                        where + " gives both Species and Formula/HeatOfFormation. Pick one: Species takes both " +
                        "from NASA's data, and stating them again could only disagree with it.");
                }

                return FromSpecies(speciesName, name, density, role, source, where);
            }

            if (string.IsNullOrWhiteSpace(formula))
            {
                throw new IngredientFormatException(where + " has neither Species nor Formula.");
            }

            // HeatOfFormation is required only on this path. Species entries take it from the
            // table.
            double heat = ReadRequiredDouble(element, "HeatOfFormation", where);
            try
            {
                // Formula parse failures and the constructor's argument checks, including a
                // density of zero or below, come back as IngredientFormatException naming the
                // entry.
                return Ingredient.Parse(name, formula, heat, density, role, source);
            }
            catch (Exception e) when (e is FormatException || e is KeyNotFoundException || e is ArgumentException)
            {
                throw new IngredientFormatException(where + ": " + e.Message, e);
            }
        }

        private static Ingredient FromSpecies(
            string speciesName, string name, double density, IngredientRole role, string source, string where)
        {
            var species = SpeciesTable.Find(speciesName);
            if (species == null)
            {
                throw new IngredientFormatException(
                    where + " names species '" + speciesName + "', which is not in the embedded " +
                    "thermodynamic data. Species names are case-sensitive and are NASA's own (AL(cr), KNO3(a), C(gr)).");
            }

            // The table's formula and enthalpy are copied into a plain Ingredient. Only the species
            // name is kept, for ToReactant; writing it out still produces a Formula entry.
            return new Ingredient(name, species.Formula, species.HeatOfFormationJPerMol, density, role, source) { SpeciesName = speciesName };
        }

        private static double ReadRequiredDouble(XElement element, string attribute, string where)
        {
            string text = (string)element.Attribute(attribute);
            if (text == null)
            {
                throw new IngredientFormatException(where + " has no " + attribute + ".");
            }

            double value;
            // Parsed with invariant culture and NumberStyles.Float: "1.5e3" reads, but "1,5" and
            // thousands separators do not.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                throw new IngredientFormatException(
                    where + " has " + attribute + "=\"" + text + "\", which is not a number. Use a decimal point, " +
                    "whatever the machine's regional settings say.");
            }

            return value;
        }

        private static IngredientRole ReadRole(XElement element, string where)
        {
            string text = (string)element.Attribute("Role");
            if (string.IsNullOrWhiteSpace(text))
            {
                return IngredientRole.Other;
            }

            IngredientRole role;
            // Case-insensitive, so any casing of an enum name matches.
            if (!Enum.TryParse(text, true, out role))
            {
                throw new IngredientFormatException(
                    where + " has Role=\"" + text + "\", which is not one of: " +
                    string.Join(", ", Enum.GetNames(typeof(IngredientRole))) + ".");
            }

            return role;
        }

        private static string Describe(string origin)
        {
            return string.IsNullOrEmpty(origin) ? "the ingredient file" : "'" + origin + "'";
        }

        private static string At(XElement element)
        {
            // Every XElement implements IXmlLineInfo. HasLineInfo is false when the document was
            // built in memory or loaded without SetLineInfo, and then no line is named.
            var info = (IXmlLineInfo)element;
            return info.HasLineInfo() ? " (line " + info.LineNumber + ")" : string.Empty;
        }
    }
}
