using System;

namespace PelteTix.Thermo.Equilibrium;

/// <summary>
/// Gaussian elimination with pivoting for the solver's augmented Newton system.
/// </summary>
/// <remarks>
/// Uses scaled partial pivoting - rows only, never columns - so the order of the unknowns is
/// preserved.
/// </remarks>
internal static class GaussianElimination
{
    /// <summary>The "no pivot available" sentinel.</summary>
    private const double BigNumber = 1e25;

    /// <summary>
    /// Solves an (N x N+1) augmented system in place.
    /// </summary>
    /// <param name="augmented">
    /// The augmented system: N equations, with the right-hand side in the last of N+1 columns.
    /// </param>
    /// <returns>
    /// <c>0</c> if no zero pivot was encountered (the last column of <paramref name="augmented"/>
    /// now holds the solution), otherwise the 1-based row of the first zero pivot encountered.
    /// </returns>
    public static int Solve(double[,] augmented)
    {
        if (augmented is null) throw new ArgumentNullException(nameof(augmented));

        int n = augmented.GetLength(0);
        if (augmented.GetLength(1) != n + 1)
            throw new ArgumentException($"Expected an augmented matrix of {n} x {n + 1}, got {n} x {augmented.GetLength(1)}.",
                nameof(augmented));

        // The last row is not pivoted here. It is checked below.
        for (var k = 0; k < n - 1; k++)
        {
            int pivotRow = FindPivot(augmented, k);
            // The 1-based row is returned for CorrectSingular.
            if (pivotRow < 0)
                return k + 1;

            // Swapped unconditionally; a self-swap leaves the row unchanged.
            for (var i = k; i <= n; i++)
                (augmented[pivotRow, i], augmented[k, i]) = (augmented[k, i], augmented[pivotRow, i]);

            // The diagonal itself is left in place. Back substitution reads only columns to its
            // right.
            for (var i = k + 1; i <= n; i++)
                augmented[k, i] /= augmented[k, k];

            // Column k below the pivot is not zeroed. It is never read again.
            for (var i = k + 1; i < n; i++)
            {
                for (var j = k + 1; j <= n; j++)
                    augmented[i, j] -= augmented[i, k] * augmented[k, j];
            }
        }

        // Only an exact zero counts as singular.
        if (augmented[n - 1, n - 1] == 0d)
            return n;

        augmented[n - 1, n] /= augmented[n - 1, n - 1];
        augmented[n - 1, n - 1] = 1d;

        for (var k = n - 2; k >= 0; k--)
        {
            for (var i = k + 1; i < n; i++)
                augmented[k, n] -= augmented[k, i] * augmented[i, n];
        }

        return 0;
    }

    /// <summary>
    /// Row pivot search: for each candidate row, the ratio of its largest element to its
    /// candidate-column element; chooses the smallest such ratio's row.
    /// </summary>
    private static int FindPivot(double[,] g, int n)
    {
        int rows = g.GetLength(0);

        int ipiv = -1;
        double pivmax = BigNumber;

        for (var i = n; i < rows; i++)
        {
            // The ratio of the row's largest entry, right-hand side included, to the candidate is
            // smallest for the best pivot. For example, a pivot of 2 and a row max of 4 gives 2.
            double absElem = Math.Abs(g[i, n]);
            double ratio = BigNumber;

            if (absElem != 0d)
            {
                ratio = 0d;
                for (var j = n + 1; j <= rows; j++)
                    ratio = Math.Max(ratio, Math.Abs(g[i, j]));
                ratio /= absElem;
            }

            // A zero candidate keeps BigNumber and never wins, so an all-zero column returns -1.
            if (ratio < pivmax)
            {
                pivmax = ratio;
                ipiv = i;
            }
        }

        return ipiv;
    }
}
