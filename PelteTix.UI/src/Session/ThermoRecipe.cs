using System.Linq;
using PelteTix.Core;

namespace PelteTix.UI.Session;

/// <summary>
/// Helpers for the Thermo-tab recipe grid: checking rows, turning them into ingredients and back.
/// </summary>
public static class ThermoRecipe
{
    /// <summary>
    /// One editable row of the recipe grid. Both values are strings on purpose: the text is parsed
    /// only when the calculation is actually run, so a half-typed or empty row is accepted meanwhile.
    /// </summary>
    public sealed class Row
    {
        public string Name { get; set; } = "";
        public string Amount { get; set; } = "";

        public Row() { }

        public Row(string name, string amount)
        {
            Name = name ?? "";
            Amount = amount ?? "";
        }
    }

    /// <summary>A row the user has not touched yet - no name and no amount.</summary>
    public static bool IsBlank(Row? row)
    {
        return row == null || (string.IsNullOrWhiteSpace(row.Name) && string.IsNullOrWhiteSpace(row.Amount));
    }

    /// <summary>
    /// Turns the grid into the ingredient list PelteTix.Thermo analyses, with the amounts
    /// renormalised to mass fractions, or says in one line why it cannot.
    /// </summary>
    public static bool TryBuild(System.Collections.Generic.IEnumerable<Row> rows,
                                out System.Collections.Generic.List<PropellantIngredient>? ingredients,
                                out string? error)
    {
        ingredients = null;
        error = null;
        // A null sequence counts as empty, and blank or null rows are dropped first, so spare
        // empty grid rows never raise an error.
        var filled = (rows ?? System.Linq.Enumerable.Empty<Row>()).Where(r => !IsBlank(r)).ToList();
        if (filled.Count == 0)
        {
            error = "Add at least one ingredient.";
            return false;
        }
        var parsed = new System.Collections.Generic.List<(string Name, double Amount)>();
        foreach (var row in filled)
        {
            string name = (row.Name ?? "").Trim();
            string text = (row.Amount ?? "").Trim();
            // Rows are checked in grid order and the first failing row is the one reported.
            if (name.Length == 0) { error = "An amount of " + text + " has no ingredient chosen beside it."; return false; }
            if (text.Length == 0) { error = "'" + name + "' has no amount."; return false; }

            double amount;
            // Current culture first, because that is what the user's keyboard types; invariant
            // as a fallback so a pasted "8.5" still works on a comma-decimal locale.
            if (!double.TryParse(text, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.CurrentCulture, out amount)
                && !double.TryParse(text, System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out amount))
            {
                error = "'" + text + "' is not a number (for " + name + ").";
                return false;
            }
            // NaN compares false against 0 and less, so without this NaN slips through.
            if (double.IsNaN(amount) || double.IsInfinity(amount) || amount < 0)
            {
                error = "'" + name + "' needs an amount of zero or more.";
                return false;
            }
            parsed.Add((name, amount));
        }
        // Names are compared ignoring case, so "Sugar" and "sugar" count as one ingredient listed
        // twice.
        var dup = parsed.GroupBy(p => p.Name, System.StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (dup != null) { error = "'" + dup.Key + "' is listed more than once. Combine the rows into one amount."; return false; }

        // Amounts need not add up to 100; each is divided by the total. Entering 65, 25, 10 (total
        // 100) and 13, 5, 2 (total 20) both give 0.65, 0.25, 0.10.
        double total = parsed.Sum(p => p.Amount);
        if (total <= 0) { error = "Every ingredient is at zero - there is nothing to analyse."; return false; }

        // Zero rows are dropped.
        ingredients = parsed.Where(p => p.Amount > 0)
                            .Select(p => new PropellantIngredient(p.Name, p.Amount / total))
                            .ToList();
        return true;
    }

    /// <summary>Lists back into rows, for loading a saved recipe.</summary>
    public static System.Collections.Generic.List<Row> ToRows(System.Collections.Generic.IEnumerable<PropellantIngredient> ingredients)
    {
        // Null ingredients and ingredients without a name are left out.
        return (ingredients ?? System.Linq.Enumerable.Empty<PropellantIngredient>())
            .Where(i => i != null && !string.IsNullOrWhiteSpace(i.Name))
            .Select(i => new Row(i.Name, FormatPercent(i.MassFraction)))
            .ToList();
    }

    /// <summary>
    /// Written in the current culture, the culture TryBuild parses first, with up to four decimals:
    /// 0.65 gives "65" and 0.123456 gives "12.3456". Loading and then building again renormalises
    /// these percents by their total of about 100, so the fractions come back unchanged.
    /// </summary>
    public static string FormatPercent(double massFraction)
        => (massFraction * 100).ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);
}
