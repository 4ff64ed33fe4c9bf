using System;
using System.Collections.Generic;
using PelteTix.Core;
using PelteTix.Thermo;
using PelteTix.Thermo.Ingredients;

namespace PelteTix.UI.Session
{
    /// <summary>Result of a propellant thermochemistry regeneration.</summary>
    public sealed class ThermoRegenerationOutcome
    {
        /// <summary>
        /// Success always carries a Result and no FailureMessage. Failed always carries a message
        /// and no Result.
        /// </summary>
        public bool Applied { get; }
        public string? FailureMessage { get; }
        public ThermoResult? Result { get; }

        private ThermoRegenerationOutcome(bool applied, string? failureMessage, ThermoResult? result)
        {
            Applied = applied;
            FailureMessage = failureMessage;
            Result = result;
        }

        public static ThermoRegenerationOutcome Success(ThermoResult result) =>
            new ThermoRegenerationOutcome(true, null, result);

        public static ThermoRegenerationOutcome Failed(string message) =>
            new ThermoRegenerationOutcome(false, message, null);
    }

    /// <summary>
    /// Application owner of the propellant‑regeneration operation. It assembles ingredients
    /// from the current propellant, invokes the thermochemistry library at the given chamber
    /// pressure and a reference ambient pressure of 14.7 psia, and applies the results.
    ///
    /// <para><b>Application of results.</b> A successful run applies C*, γ, bulk molar
    /// mass, delivered density and the combustion temperature (R) as the erosive combustion
    /// temperature override. A failed analysis leaves the propellant unchanged.</para>
    /// </summary>
    public static class PropellantThermoRegeneration
    {
        /// <summary>The default γ a propellant carries when nothing has changed it.</summary>
        private const double DefaultSpecificHeatRatio = 1.25;
        /// <summary>
        /// How close the property window's own rounded display value must be to the stored
        /// value for the two to count as the same number, relative to the stored value.
        /// </summary>
        private const double DisplayRoundTripTolerance = 1e-6;

        /// <summary>
        /// Whether regeneration should run directly, ask first, or cannot run: no recipe
        /// means <c>NoRecipe</c>; values already generated, or values still at their defaults,
        /// proceed; anything else may be deliberate and is asked about first.
        /// </summary>
        public static ThermoRegenerationDecision Decide(Propellant propellant)
        {
            // Decide checks only that the list is non-empty. A list whose entries are all null or
            // blank-named still passes here, but it fails in Apply.
            if (propellant is null || propellant.Ingredients is null || propellant.Ingredients.Count == 0)
                return ThermoRegenerationDecision.NoRecipe;
            if (propellant.HasGeneratedThermoValues) return ThermoRegenerationDecision.Proceed;
            // Values still at their defaults have nothing to protect.
            return HasValuesOfUnknownOrigin(propellant)
                ? ThermoRegenerationDecision.AskFirst
                : ThermoRegenerationDecision.Proceed;
        }

        /// <summary>
        /// True when the stored thermal set differs from the defaults: a C* or molar mass
        /// has been set, or γ is not the default.
        /// </summary>
        private static bool HasValuesOfUnknownOrigin(Propellant p) =>
            p.CStar > 0d || p.MolarMass > 0d || p.SpecificHeatRatio != 1.25;

        /// <summary>
        /// Replaces a propellant's thermal values with the analysis results: C* (ft/s) →
        /// <see cref="Propellant.CStar"/>, γ → <see cref="Propellant.SpecificHeatRatio"/>,
        /// bulk molar mass → <see cref="Propellant.MolarMass"/>, delivered density (lbm/in³) →
        /// <see cref="Propellant.Density"/>, and the combustion temperature (R) →
        /// <see cref="Propellant.ErosiveCombustionTempOverride"/>.
        /// </summary>
        public static ThermoRegenerationOutcome Apply(
            Propellant propellant,
            double chamberPressurePsi,
            IngredientTable? ingredients,
            DateTime? utcNow = null)
        {
            if (propellant is null) throw new ArgumentNullException(nameof(propellant));
            var thermoIngredients = ToThermoIngredients(propellant);
            // Every entry was null or blank-named, so the analyzer is never called.
            if (thermoIngredients.Count == 0)
                return ThermoRegenerationOutcome.Failed("This propellant has no ingredients.");
            ThermoResult result;
            // Only ThermoAnalysisException becomes a Failed outcome; any other exception
            // propagates to the caller.
            try
            {
                // 14.7 is the reference ambient pressure in psia. A null table falls back to the
                // seed-only table.
                result = PropellantAnalyzer.Analyze(
                    thermoIngredients, chamberPressurePsi, 14.7,
                    ingredients ?? IngredientTable.SeedOnly());
            }
            catch (ThermoAnalysisException ex)
            {
                return ThermoRegenerationOutcome.Failed(ex.Message);
            }
            // Nothing on the propellant is written until the analysis has returned, so a failure
            // never leaves a partial update.
            propellant.CStar = result.CStarFtPerSec;
            propellant.SpecificHeatRatio = result.Gamma;
            propellant.MolarMass = result.MolarMass;
            propellant.Density = result.DensityLbPerIn3;
            propellant.ErosiveCombustionTempOverride = result.CombustionTempR;
            propellant.MarkThermoGenerated(1, utcNow);
            return ThermoRegenerationOutcome.Success(result);
        }

        /// <summary>
        /// For a propellant with generated thermal values: when any typed value differs from
        /// the stored one (beyond the window's display rounding), clears the generation
        /// provenance. Returns true when at least one field actually moved.
        /// </summary>
        public static bool NoteFieldsWritten(Propellant propellant, double cstar, double gamma, double molarMass, double density)
        {
            // Propellants without generated values are never touched, and the call reports false
            // for them.
            if (propellant is null || !propellant.HasGeneratedThermoValues) return false;
            bool moved = Differs(propellant.CStar, cstar)
                         || Differs(propellant.SpecificHeatRatio, gamma)
                         || Differs(propellant.MolarMass, molarMass)
                         || Differs(propellant.Density, density);
            // One field beyond tolerance is enough to clear provenance for the whole thermal set.
            if (moved) propellant.ClearThermoProvenance();
            return moved;
        }

        /// <summary>
        /// The tolerance is relative, with a floor of 1. A stored C* of 5000 allows 0.005; a
        /// density of 0.06 uses the absolute 1e-6.
        /// </summary>
        private static bool Differs(double stored, double written) =>
            Math.Abs(stored - written) > DisplayRoundTripTolerance * Math.Max(1.0, Math.Abs(stored));

        public static IReadOnlyList<ThermoIngredient> ToThermoIngredients(Propellant propellant)
        {
            if (propellant?.Ingredients is null) return Array.Empty<ThermoIngredient>();
            var list = new List<ThermoIngredient>();
            foreach (var i in propellant.Ingredients)
                if (i is not null && !string.IsNullOrWhiteSpace(i.Name))
                    list.Add(new ThermoIngredient(i.Name, i.MassFraction));
            return list;
        }
    }
}
