using System;
using System.Collections.Generic;
using System.Linq;
using PelteTix.Thermo.Data;

namespace PelteTix.Thermo.Equilibrium;

/// <summary>
/// The temperature ranges of a product set's condensed species, and which of them are phases of
/// one substance. Indices are condensed indices: condensed product i is species GasCount + i.
/// </summary>
/// <remarks>
/// Phases of one substance share a formula and the name before the phase tag, as NASA's data
/// spells them: KNO3(a), KNO3(b) and KNO3(L).
/// </remarks>
internal sealed class CondensedPhaseTable
{
    private readonly double[] _tLow;
    private readonly double[] _tHigh;
    private readonly IReadOnlyList<int>[] _phases;
    private readonly int[] _rank;

    public CondensedPhaseTable(ProductSet products)
    {
        if (products is null) throw new ArgumentNullException(nameof(products));
        int gasCount = products.GasCount;
        int count = products.CondensedCount;
        _tLow = new double[count];
        _tHigh = new double[count];
        _phases = new IReadOnlyList<int>[count];
        _rank = new int[count];

        for (var i = 0; i < count; i++)
        {
            Species species = products.Species[gasCount + i];
            // A species without fits has NaN bounds, and the solver never admits it.
            _tLow[i] = species.TLowK;
            _tHigh[i] = species.THighK;
        }

        var groups = Enumerable.Range(0, count)
            .GroupBy(i => SubstanceKey(products.Species[gasCount + i]), StringComparer.Ordinal);
        foreach (var group in groups)
        {
            // Ascending temperature range; NaN bounds sort first and are skipped by the solver.
            int[] ordered = group.OrderBy(i => _tLow[i]).ThenBy(i => _tHigh[i]).ToArray();
            for (var r = 0; r < ordered.Length; r++)
            {
                _phases[ordered[r]] = ordered;
                _rank[ordered[r]] = r;
            }
        }
    }

    /// <summary>Lowest temperature of the phase's data, K; NaN when it has none.</summary>
    public double TLow(int condensedIndex) => _tLow[condensedIndex];

    /// <summary>Highest temperature of the phase's data, K; NaN when it has none.</summary>
    public double THigh(int condensedIndex) => _tHigh[condensedIndex];

    /// <summary>Every phase of the same substance, this one included, by ascending temperature range.</summary>
    public IReadOnlyList<int> PhasesOf(int condensedIndex) => _phases[condensedIndex];

    /// <summary>This phase's position within <see cref="PhasesOf"/>.</summary>
    public int RankOf(int condensedIndex) => _rank[condensedIndex];

    private static string SubstanceKey(Species species)
    {
        int open = species.Name.IndexOf('(');
        string stem = open > 0 ? species.Name.Substring(0, open) : species.Name;
        string formula = string.Join(" ", species.Formula
            .OrderBy(f => f.Element, StringComparer.Ordinal)
            .Select(f => f.Element + f.Atoms.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
        return stem + "|" + formula;
    }
}
