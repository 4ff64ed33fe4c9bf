namespace PelteTix.Thermo.Ingredients;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PelteTix.Thermo.Data;

/// <summary>
/// Parses chemical formulae.
/// </summary>
/// <remarks>
/// Grammar: element symbols (a capital letter followed by any lowercase letters), optionally
/// followed by a subscript, with parenthesised groups and square brackets allowed, subscripts
/// and all. Subscripts may be fractional.
/// </remarks>
public static class ChemicalFormula
{
    /// <summary>
    /// Total count of each element across the whole formula, coefficients and subscripts folded in,
    /// in first-appearance order.
    /// </summary>
    /// <exception cref="FormatException">
    /// If the formula is malformed, or names an element this build of the chemistry model does
    /// not contain.
    /// </exception>
    public static IReadOnlyList<ElementCount> Parse(string formula)
    {
        // Whitespace-only input is rejected here. Whitespace inside a formula fails the
        // element-symbol check instead.
        if (string.IsNullOrWhiteSpace(formula))
        {
            throw new FormatException("A chemical formula cannot be empty.");
        }

        // The comparison is ordinal, so "Co" and "CO" stay distinct; "CO" reads as C then O.
        var totals = new Dictionary<string, double>(StringComparer.Ordinal);
        var order = new List<string>();
        // Nested calls share the same string, so every position in an error message counts from
        // the start of the whole formula.
        Accumulate(formula, 0, formula.Length, multiplier: 1.0, totals, order, formula);

        // Repeats are summed in first-appearance order. For example, "CH3COOH" gives C 2, H 4, O
        // 2.
        return order.Select(element => new ElementCount(element, totals[element])).ToList();
    }

    /// <summary>
    /// As <see cref="Parse"/>, but returning <c>false</c> on any formula this reader cannot
    /// resolve rather than throwing.
    /// </summary>
    public static bool TryParse(string formula, out IReadOnlyList<ElementCount> parsed)
    {
        // Both exception types count as an unreadable formula. Any other exception still
        // propagates.
        try
        {
            parsed = Parse(formula);
            return true;
        }
        catch (FormatException)
        {
            parsed = null!;
            return false;
        }
        catch (KeyNotFoundException)
        {
            parsed = null!;
            return false;
        }
    }

    /// <summary>Renders a composition as a conventional formula string.</summary>
    public static string Format(IEnumerable<ElementCount> formula)
    {
        if (formula is null)
        {
            throw new ArgumentNullException(nameof(formula));
        }

        var builder = new StringBuilder();
        foreach (ElementCount count in formula)
        {
            builder.Append(count.Element);
            // A count of exactly 1 is left implicit. Others print with up to six decimals, so 0.5
            // prints as "0.5".
            if (count.Atoms != 1.0)
            {
                builder.Append(count.Atoms.ToString("0.######", CultureInfo.InvariantCulture));
            }
        }

        return builder.ToString();
    }

    private static void Accumulate(string formula, int start, int end, double multiplier,
                                   IDictionary<string, double> totals, ICollection<string> order, string context)
    {
        int index = start;
        while (index < end)
        {
            char current = formula[index];

            // The group's subscript follows its closing bracket and scales everything inside.
            // Nesting multiplies, so "[Fe(CN)6]2" gives C 12 and N 12.
            if (current == '(' || current == '[')
            {
                int close = MatchingBracket(formula, index, end, context);
                double groupMultiplier = ReadCount(formula, close + 1, end, out int afterGroup);
                Accumulate(formula, index + 1, close, multiplier * groupMultiplier, totals, order, context);
                index = afterGroup;
                continue;
            }

            // A closer reached here has no opener inside the current range.
            if (current == ')' || current == ']')
            {
                throw new FormatException($"Unbalanced '{current}' at position {index} in formula '{context}'.");
            }

            if (!char.IsUpper(current))
            {
                throw new FormatException(
                    $"Expected an element symbol at position {index} in formula '{context}', found '{current}'. " +
                    "Element symbols start with a capital letter ('Cl', not 'cl' or 'CL').");
            }

            // A symbol is one capital and every lowercase letter after it. It is checked against
            // the atomic weights just below, not here.
            int symbolEnd = index + 1;
            while (symbolEnd < end && char.IsLower(formula[symbolEnd]))
            {
                symbolEnd++;
            }

            string element = formula.Substring(index, symbolEnd - index);

            // Resolve before reading the count, so an unknown symbol is reported as such
            // rather than as the subscript that reading it would have choked on.
            AtomicWeights.Require(element);

            // A missing subscript counts as 1, and the enclosing group multipliers apply on top.
            double count = ReadCount(formula, symbolEnd, end, out index) * multiplier;

            if (!totals.ContainsKey(element))
            {
                order.Add(element);
                totals[element] = 0.0;
            }

            totals[element] += count;
        }
    }

    private static double ReadCount(string formula, int start, int end, out int next)
    {
        int index = start;
        // Only digits and dots are consumed. A sign or exponent is left to fail as the next
        // element symbol, and "1.2.3" fails to parse below.
        while (index < end && (char.IsDigit(formula[index]) || formula[index] == '.'))
        {
            index++;
        }

        next = index;

        // With no digits the position is unchanged.
        if (index == start)
        {
            return 1.0;
        }

        string token = formula.Substring(start, index - start);
        // The invariant culture keeps '.' as the decimal point whatever the user's locale.
        if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double count))
        {
            throw new FormatException($"'{token}' in formula '{formula}' is not a number.");
        }

        // Zero is refused as well as negatives, so "H0" throws.
        if (count <= 0.0)
        {
            throw new FormatException($"Subscript '{token}' in formula '{formula}' must be greater than zero.");
        }

        return count;
    }

    private static int MatchingBracket(string formula, int open, int end, string context)
    {
        // Both bracket kinds share one depth counter. The first character is the opener, so the
        // depth starts counting from 1.
        int depth = 0;
        for (int index = open; index < end; index++)
        {
            char current = formula[index];
            if (current == '(' || current == '[')
            {
                depth++;
            }
            else if (current == ')' || current == ']')
            {
                depth--;
                if (depth == 0)
                {
                    return index;
                }
            }
        }

        // The end of the range was reached with the depth still above zero.
        throw new FormatException($"Unclosed '{formula[open]}' at position {open} in formula '{context}'.");
    }
}
