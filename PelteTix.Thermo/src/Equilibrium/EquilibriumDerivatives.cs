using System;
using System.Collections.Generic;

namespace PelteTix.Thermo.Equilibrium;

/// <summary>
/// Derivatives of a converged equilibrium with the composition free to shift: the equilibrium
/// heat capacities, (d ln v / d ln T)_p, (d ln v / d ln p)_T and the isentropic exponent.
/// </summary>
/// <remarks>
/// Two linear systems of the Gibbs-minimisation method are solved at the converged amounts:
/// one for the derivatives with respect to ln T at constant pressure and one with respect to
/// ln p at constant temperature. The unknowns are the element multipliers' derivatives, one
/// per element, the active condensed amounts' derivatives, and d ln n. Amounts are moles per
/// gram of reactant, so the heat capacities come out per gram times R, and per kilogram once
/// multiplied by 8314.51.
/// </remarks>
internal static class EquilibriumDerivatives
{
    /// <summary>R in J/(kmol.K): turns a per-gram sum of moles times Cp/R into J/(kg.K).</summary>
    private const double GasConstantPerKmol = 8314.51;

    internal sealed class Result
    {
        public double CpJPerKgK { get; init; }
        public double CvJPerKgK { get; init; }
        public double IsentropicExponent { get; init; }
        public double OffTransitionIsentropicExponent { get; init; }
        public double DlnVdlnTAtP { get; init; }
        public double DlnVdlnPAtT { get; init; }
    }

    /// <summary>
    /// Derivatives at the converged amounts <paramref name="nj"/> (gases first, then every
    /// condensed product) with the condensed products in <paramref name="active"/> present.
    /// </summary>
    /// <remarks>
    /// While two phases of one substance are held at their transition (<paramref name="jSol"/>
    /// and <paramref name="jLiq"/> both set) the temperature cannot move at constant pressure:
    /// the heat capacity is unbounded and the isentropic exponent reduces to
    /// -1 / (d ln v / d ln p)_T. The other values are then those of the same state with the
    /// liquid folded into the solid, which is also where <see cref="Result.OffTransitionIsentropicExponent"/>
    /// comes from.
    /// </remarks>
    public static Result Compute(ProductSet products, ProductThermoState thermo, double[] nj, List<int> active,
                                 int elementCount, double gasMoles, int jSol, int jLiq)
    {
        if (products is null) throw new ArgumentNullException(nameof(products));
        if (thermo is null) throw new ArgumentNullException(nameof(thermo));
        if (nj is null) throw new ArgumentNullException(nameof(nj));
        if (active is null) throw new ArgumentNullException(nameof(active));

        int ng = products.GasCount;
        var amounts = (double[])nj.Clone();
        var condensed = new List<int>(active);
        bool atTransition = jSol >= 0 && jLiq >= 0;
        if (atTransition)
        {
            // The two phases have the same formula, so their rows would make both systems
            // singular. Only their total counts off the transition.
            amounts[ng + jSol] += amounts[ng + jLiq];
            amounts[ng + jLiq] = 0d;
            condensed.Remove(jLiq);
        }

        double[] dT = SolveSystem(products, thermo, amounts, condensed, elementCount, temperature: true);
        double[] dP = SolveSystem(products, thermo, amounts, condensed, elementCount, temperature: false);
        if (dT is null || dP is null)
        {
            return new Result
            {
                CpJPerKgK = double.NaN, CvJPerKgK = double.NaN, IsentropicExponent = double.NaN,
                OffTransitionIsentropicExponent = double.NaN, DlnVdlnTAtP = double.NaN, DlnVdlnPAtT = double.NaN,
            };
        }

        int c = elementCount;
        int nac = condensed.Count;
        var matrix = products.StoichiometricMatrix;
        double[] h = thermo.EnthalpyOverRT;
        double[] cp = thermo.CpOverR;

        // Cp/R = sum over elements of (sum n a H/RT) dpi/dlnT + condensed H/RT dn/dlnT
        //      + (sum n H/RT) dln n/dlnT + sum n Cp/R + sum over gases of n (H/RT)^2.
        double cpOverR = 0d;
        for (var l = 0; l < c; l++)
        {
            double s = 0d;
            for (var j = 0; j < ng; j++) s += matrix[j][l] * amounts[j] * h[j];
            cpOverR += s * dT[l];
        }
        for (var k = 0; k < nac; k++) cpOverR += h[ng + condensed[k]] * dT[c + k];
        double gasH = 0d;
        for (var j = 0; j < ng; j++) gasH += amounts[j] * h[j];
        cpOverR += gasH * dT[c + nac];
        for (var j = 0; j < amounts.Length; j++) cpOverR += amounts[j] * cp[j];
        for (var j = 0; j < ng; j++) cpOverR += amounts[j] * h[j] * h[j];

        double dlnVdlnT = 1d + dT[c + nac];
        double dlnVdlnP = -1d + dP[c + nac];
        // Cv = Cp + n (dlnV/dlnT)_p^2 / (dlnV/dlnP)_T, with n the gas moles.
        double cvOverR = cpOverR + gasMoles * dlnVdlnT * dlnVdlnT / dlnVdlnP;
        double gammaS = -(cpOverR / cvOverR) / dlnVdlnP;

        return new Result
        {
            CpJPerKgK = cpOverR * GasConstantPerKmol,
            CvJPerKgK = cvOverR * GasConstantPerKmol,
            IsentropicExponent = atTransition ? -1d / dlnVdlnP : gammaS,
            OffTransitionIsentropicExponent = gammaS,
            DlnVdlnTAtP = dlnVdlnT,
            DlnVdlnPAtT = dlnVdlnP,
        };
    }

    /// <summary>
    /// Solves for (dpi, dn condensed, dln n) with respect to ln T at constant p, or ln p at
    /// constant T. Null when the system is singular.
    /// </summary>
    private static double[] SolveSystem(ProductSet products, ProductThermoState thermo, double[] amounts,
                                        List<int> condensed, int elementCount, bool temperature)
    {
        int ng = products.GasCount;
        int c = elementCount;
        int nac = condensed.Count;
        int size = c + nac + 1;
        int rhs = size;
        var matrix = products.StoichiometricMatrix;
        double[] h = thermo.EnthalpyOverRT;
        var g = new double[size, size + 1];

        for (var k = 0; k < c; k++)
        {
            for (var i = 0; i < c; i++)
            {
                double a = 0d;
                for (var j = 0; j < ng; j++) a += matrix[j][k] * matrix[j][i] * amounts[j];
                g[k, i] = a;
            }
            for (var m = 0; m < nac; m++) g[k, c + m] = matrix[ng + condensed[m]][k];

            double akn = 0d, aknh = 0d;
            for (var j = 0; j < ng; j++)
            {
                akn += matrix[j][k] * amounts[j];
                aknh += matrix[j][k] * amounts[j] * h[j];
            }
            g[k, c + nac] = akn;
            // The gas-moles row holds the same sums, with no d ln n term.
            g[c + nac, k] = akn;
            g[k, rhs] = temperature ? -aknh : akn;
        }

        for (var m = 0; m < nac; m++)
        {
            int j = ng + condensed[m];
            for (var i = 0; i < c; i++) g[c + m, i] = matrix[j][i];
            g[c + m, rhs] = temperature ? -h[j] : 0d;
        }

        double gasH = 0d, gas = 0d;
        for (var j = 0; j < ng; j++)
        {
            gasH += amounts[j] * h[j];
            gas += amounts[j];
        }
        g[c + nac, rhs] = temperature ? -gasH : gas;

        if (GaussianElimination.Solve(g) != 0) return null;
        var x = new double[size];
        for (var i = 0; i < size; i++) x[i] = g[i, rhs];
        return x;
    }
}
