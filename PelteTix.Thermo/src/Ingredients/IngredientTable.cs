using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelteTix.Thermo.Data;

namespace PelteTix.Thermo.Ingredients
{
    /// <summary>
    /// The ingredients the simulator and the propellant editor actually see: the built-in table and the user's
    /// overlay, merged by name.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Lookup is by name, case-insensitively, overlay first. An overlay entry of the same name as a built-in
    /// one <i>replaces</i> it; an overlay entry of a new name adds an ingredient. Nothing can be deleted
    /// except an overlay entry, and deleting one only reverts to the built-in default of the same name.
    /// </para>
    /// <para>
    /// Instances are immutable. A change creates a new <see cref="IngredientTable"/>; it never mutates one
    /// already handed out.
    /// </para>
    /// </remarks>
    public sealed class IngredientTable
    {
        // Built-in first, then overlay entries that do not shadow a built-in, in the overlay's file order.
        private readonly IReadOnlyList<Ingredient> _seed;
        private readonly IReadOnlyList<Ingredient> _overlay;
        /// <summary>
        /// Keyed by name case-insensitively, holding the overlay entry wherever one exists.
        /// </summary>
        private readonly IReadOnlyDictionary<string, Ingredient> _resolved;
        private readonly IReadOnlyList<Ingredient> _all;

        /// <summary>
        /// <c>peltetix4_ingredients.xml</c> in the user's Documents folder.
        /// </summary>
        public static string DefaultOverlayPath
        {
            get
            {
#pragma warning disable CA1416
                // SpecialFolderOption.Create creates the Documents folder when it does not exist
                // yet.
                string documents = Environment.GetFolderPath(
                    Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
#pragma warning restore CA1416
                return Path.Combine(documents, "peltetix4_ingredients.xml");
            }
        }

        /// <summary>
        /// Overlay names are expected to be unique: the reader refuses duplicates, and With drops a
        /// match before appending. If two shared a name, lookup would take the later one but All
        /// would list both.
        /// </summary>
        private IngredientTable(IReadOnlyList<Ingredient> seed, IReadOnlyList<Ingredient> overlay)
        {
            _seed = seed;
            _overlay = overlay;

            var byName = new Dictionary<string, Ingredient>(StringComparer.OrdinalIgnoreCase);
            foreach (Ingredient built in seed)
            {
                byName[built.Name] = built;
            }

            foreach (Ingredient user in overlay)
            {
                // Overlay replaces by name (an overlay entry of a *new* name is an addition); anything not
                // overridden keeps its built-in default.
                byName[user.Name] = user;
            }

            _resolved = byName;

            // One position per name: where the built-in stood, with an override in that place; a new overlay
            // name appended after them, in the overlay's file order.
            var seedNames = new HashSet<string>(seed.Select(i => i.Name), StringComparer.OrdinalIgnoreCase);
            // Example: seed [A, B] with overlay [B2 named "B", C] gives All = [A, B2, C].
            _all = seed.Select(i => byName[i.Name])
                .Concat(overlay.Where(i => !seedNames.Contains(i.Name)))
                .ToList();
        }

        /// <summary>A table of the built-in defaults and nothing else, with no file needed.</summary>
        public static IngredientTable SeedOnly()
        {
            return new IngredientTable(SeedIngredients.All, Array.Empty<Ingredient>());
        }

        /// <summary>
        /// Loads the overlay from a file. Returns <see cref="SeedOnly"/> when the file does not exist, which is
        /// not an error: there is no overlay until one is saved. A file that exists but cannot be read
        /// is an <see cref="IngredientFormatException"/>.
        /// </summary>
        public static IngredientTable Load(string overlayPath)
        {
            // A missing file is not created here; SaveOverlay creates it.
            if (string.IsNullOrWhiteSpace(overlayPath) || !File.Exists(overlayPath))
            {
                return SeedOnly();
            }

            // Any IngredientFormatException or I/O error from reading propagates. Nothing falls
            // back to SeedOnly.
            return new IngredientTable(SeedIngredients.All, IngredientReader.ReadFile(overlayPath));
        }

        /// <summary>Every ingredient, built-ins first with overrides in place, then the added ones.</summary>
        public IReadOnlyList<Ingredient> All
        {
            get { return _all; }
        }

        /// <summary>The overlay entries, in file order, for writing back out and for the editor.</summary>
        public IReadOnlyList<Ingredient> Overlay
        {
            get { return _overlay; }
        }

        /// <summary>Looks an ingredient up by name, case-insensitively.</summary>
        public Ingredient Find(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            Ingredient found;
            // Trimmed to match the stored names, which Ingredient trims.
            return _resolved.TryGetValue(name.Trim(), out found) ? found : null;
        }

        /// <summary>Like <see cref="Find"/> but throws when the name is unknown.</summary>
        public Ingredient Require(string name)
        {
            Ingredient found = Find(name);
            if (found == null)
            {
                throw new KeyNotFoundException(
                    "No ingredient named '" + name + "'. Ingredients come from PelteTix's built-in table " +
                    "and from " + Path.GetFileName(DefaultOverlayPath) + ".");
            }

            return found;
        }

        /// <summary>True when the overlay contains an entry replacing a named built-in.</summary>
        public bool IsOverridden(string name)
        {
            return InOverlay(name) && _seed.Any(i => Matches(i, name));
        }

        /// <summary>True when the overlay contains an entry with no built-in of the same name, i.e. a custom ingredient.</summary>
        public bool IsUserAdded(string name)
        {
            return InOverlay(name) && !_seed.Any(i => Matches(i, name));
        }

        /// <summary>The built-in default of this name, or null for a custom one.</summary>
        public Ingredient SeedDefault(string name)
        {
            return string.IsNullOrWhiteSpace(name) ? null : _seed.FirstOrDefault(i => Matches(i, name));
        }

        /// <summary>
        /// A new table with <paramref name="ingredient"/> added, or with the overlay entry of that name
        /// replaced. Names match case-insensitively, so "Aluminium" and "ALUMINIUM" are the same ingredient.
        /// </summary>
        public IngredientTable With(Ingredient ingredient)
        {
            if (ingredient == null)
            {
                throw new ArgumentNullException(nameof(ingredient));
            }

            // The old entry is dropped and the new one appended, so a replaced entry moves to the
            // end of the overlay's file order: [X, Y] with X2 gives [Y, X2]. In All, an override
            // still stays at its built-in's position.
            var overlay = _overlay.Where(i => !Matches(i, ingredient.Name)).Append(ingredient).ToList();
            return new IngredientTable(_seed, overlay);
        }

        /// <summary>
        /// A new table with the overlay entry of this name removed, so that a built-in takes over again.
        /// Removing an entry that is not in the overlay returns this table unchanged.
        /// </summary>
        public IngredientTable Revert(string name)
        {
            if (!InOverlay(name))
            {
                // Returns the same instance, not a copy.
                return this;
            }

            return new IngredientTable(_seed, _overlay.Where(i => !Matches(i, name)).ToList());
        }

        /// <summary>Writes the overlay to a file.</summary>
        public void SaveOverlay(string path)
        {
            // Only overlay entries are written, so names that are not overridden keep following
            // the built-in table.
            IngredientWriter.WriteFile(path, _overlay);
        }

        private bool InOverlay(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && _overlay.Any(i => Matches(i, name));
        }

        private static bool Matches(Ingredient ingredient, string name)
        {
            // A null name matches nothing, since the constructor never lets an ingredient's Name
            // be null.
            return string.Equals(ingredient.Name, name == null ? null : name.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
