using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteTix.Thermo.Equilibrium;

/// <summary>
/// Solves for the chemical composition at equilibrium for a fixed pair of thermodynamic variables.
/// Holds the elemental composition constant and minimizes Gibbs free energy subject to pressure
/// and one other fixed quantity - temperature, enthalpy or entropy - recovering the chemical
/// composition, temperature, and the derived thermodynamic properties at that state.
/// </summary>
/// <remarks>
/// Gibbs free energy is minimized subject to elemental conservation by a damped Newton iteration.
/// Condensed products are added, dropped or switched between phases once the gas-phase iteration
/// converges; a two-phase product may be held in both phases at once at its transition temperature.
/// </remarks>
public sealed class EquilibriumSolver
{
    /// <summary>Log-space threshold below the total moles under which a gas product is treated as absent while iterating.</summary>
    private const double SizeLn = 18.420681;

    /// <summary>Wider log-space threshold used once the iteration has converged.</summary>
    private const double XSizeLn = 25.328436;

    /// <summary>Lower log-space cutoff below which a product is reported as absent.</summary>
    private const double LogMin = -87.0;

    /// <summary>Log-space limit used when damping the step of a trace gas product.</summary>
    private const double DampingFactor = -9.2103404;

    /// <summary>Lower temperature limit at which a condensed product is admitted regardless of the current temperature.</summary>
    private const double DatabaseFloorK = 200d;

    /// <summary>
    /// Maximum times the solver will drop a condensed phase to recover from a singular Newton
    /// matrix, per <see cref="Solve(ReactantMixture, EquilibriumProblem, bool)"/> call.
    /// </summary>
    private const int MaxSingularCorrections = 8;

    private readonly ProductSet _products;
    private readonly ProductThermoState _thermo;
    private readonly CondensedPhaseTable _phases;
    /// <summary>
    /// Gas species fill indices 0 to _gasCount - 1 in the species list and in _nj. Condensed
    /// product i always lives at _gasCount + i.
    /// </summary>
    private readonly int _gasCount;
    private readonly int _condensedCount;
    private readonly int _elementCount;

    // All working arrays are sized once and reused across every iteration and every Solve call.
    private readonly double[] _lnNj;
    /// <summary>
    /// Covers every species. _lnNj, _muG and _dlnNj cover gases only.
    /// </summary>
    private readonly double[] _nj;
    private readonly double[] _muG;
    private readonly double[] _dlnNj;
    /// <summary>
    /// Indexed by position in _active, not by condensed product index.
    /// </summary>
    private readonly double[] _dnjC;
    /// <summary>
    /// Element multipliers read from the solved system. They also price candidate condensed
    /// products in TestCondensed.
    /// </summary>
    private readonly double[] _pi;
    /// <summary>
    /// Target element moles per kg of reactant. These are refilled on every Solve call.
    /// </summary>
    private readonly double[] _b0;

    private double _n;
    private double _t;
    private double _dlnN;
    private double _dlnT;
    /// <summary>
    /// Holds SizeLn while iterating, XSizeLn just after a convergence, and 80 after a singular
    /// correction until the next convergence.
    /// </summary>
    private double _tsize;
    private bool _converged;
    private bool _constantTemperature;

    // Condensed-phase bookkeeping, mirroring GRASP's jsol/jliq/jswitch.
    private int _jSol;
    private int _jLiq;
    private int _jSwitch;
    private int _lastAdded;

    /// <summary>
    /// Condensed indices in the order of their matrix rows, c + k. New phases go in at the front.
    /// </summary>
    private readonly List<int> _active = new();
    /// <summary>
    /// Set only by Succeeded and cleared by Failed and InitializeGuess, so a resume always starts
    /// from a converged state.
    /// </summary>
    private bool _hasConvergedState;

    public int MaxIterations { get; set; } = 50;

    /// <summary>
    /// Solve mutates these shared arrays, so one instance must not run two Solve calls at once.
    /// </summary>
    public EquilibriumSolver(ProductSet products)
    {
        _products = products ?? throw new ArgumentNullException(nameof(products));
        _gasCount = products.GasCount;
        _condensedCount = products.CondensedCount;
        _elementCount = products.Elements.Count;
        _thermo = new ProductThermoState(products);
        _phases = new CondensedPhaseTable(products);

        _lnNj = new double[_gasCount];
        _nj = new double[products.Species.Count];
        _muG = new double[_gasCount];
        _dlnNj = new double[_gasCount];
        // At least one slot, so the array exists even when there are no condensed products.
        _dnjC = new double[Math.Max(1, _condensedCount)];
        _pi = new double[_elementCount];
        _b0 = new double[_elementCount];
    }

    /// <summary>Equilibrium state for one reactant mixture.</summary>
    public EquilibriumResult Solve(ReactantMixture mixture, EquilibriumProblem problem)
        => Solve(mixture, problem, continueFromPrevious: false);

    /// <summary>
    /// Equilibrium state for one reactant mixture, optionally resuming this solver's previous
    /// converged answer as the initial guess in place of the usual 3800 K one.
    /// </summary>
    /// <remarks>
    /// <paramref name="continueFromPrevious"/> is meant for callers stepping through many closely
    /// spaced states, where the previous answer is a better starting point than the default guess.
    /// </remarks>
    public EquilibriumResult Solve(ReactantMixture mixture, EquilibriumProblem problem, bool continueFromPrevious)
    {
        if (mixture is null) throw new ArgumentNullException(nameof(mixture));
        // Positive pressure is required because the chemical potentials use ln(P / n).
        if (problem.PressureBar <= 0)
            throw new ArgumentOutOfRangeException(nameof(problem), problem.PressureBar, "Pressure must be positive.");

        for (var i = 0; i < _elementCount; i++)
            _b0[i] = mixture.MolesPerKgOf(_products.Elements[i]);

        _constantTemperature = problem.IsConstantTemperature;
        // A failed previous call clears _hasConvergedState, so this falls back to a cold start.
        if (continueFromPrevious && _hasConvergedState)
            ResumeGuess(problem);
        else
            InitializeGuess(problem);

        // condensedClearance is -1 when no product is barred. After a singular correction it bars
        // the dropped product from being added straight back.
        int sinceCorrection = 0, singularCorrections = 0, convergedCount = 0, condensedClearance = -1;
        // sinceCorrection restarts on every correction or phase change, so this total cap bounds
        // the loop. For example, 50 iterations and 3 condensed products allow 250 in all.
        int budget = MaxIterations * (2 + _condensedCount);
        int totalIterations = 0;
        while (sinceCorrection < MaxIterations && totalIterations < budget)
        {
            sinceCorrection++;
            totalIterations++;

            var matrix = AssembleMatrix(problem);
            int singularEquation = GaussianElimination.Solve(matrix);
            // A nonzero value is the 1-based equation whose pivot was zero.
            if (singularEquation != 0)
            {
                singularCorrections++;
                if (singularCorrections > MaxSingularCorrections)
                    return Failed(problem, $"The Newton matrix stayed singular through {MaxSingularCorrections} attempts to " +
                        "correct it by dropping condensed phases. This usually means two elements are " +
                        "present in a fixed ratio in every product, leaving their amounts individually " +
                        "undetermined.", totalIterations);

                int dropped = CorrectSingular(singularEquation);
                if (dropped < 0)
                    return Failed(problem, $"The Newton matrix became singular at equation {singularEquation} and no condensed " +
                        "phase could be dropped to fix it. This usually means two elements are present " +
                        "in a fixed ratio in every product, leaving their amounts individually undetermined.", totalIterations);
                // The iterate is left untouched. Only the active set shrank, so the matrix is
                // rebuilt without taking a step.
                condensedClearance = dropped;
                sinceCorrection = 0;
                continue;
            }

            // ExtractStep must run first. HasConverged then judges this step's _dlnNj against the
            // amounts after it.
            ExtractStep(matrix, problem);
            ApplyStep(problem);

            if (!HasConverged(problem))
                continue;

            convergedCount++;
            // With n = 30, ln n = 3.40, so species down to log moles -21.93 now count, against
            // -15.02 while iterating.
            _tsize = XSizeLn;

            // Re-derived from the log amounts at the wider converged threshold rather than
            // carried from the damped iterate above.
            RecomputeAmounts();

            // With 4 elements, the 13th convergence ends the call.
            if (convergedCount > 3 * Math.Max(1, _elementCount))
                return Failed(problem, "Converged repeatedly without settling on a set of condensed phases - the solver is " +
                    "cycling between two phase sets rather than choosing one.", totalIterations);

            // TestCondensed clears _converged whenever it changes the phase set, so success is
            // returned only once the set is stable.
            _converged = true;
            TestCondensed(condensedClearance);
            if (_converged)
                return Succeeded(problem, totalIterations);

            // Restore the narrower iteration threshold before iterating with the new phase set.
            sinceCorrection = 0;
            _tsize = SizeLn;
        }

        return Failed(problem, $"Did not converge in {totalIterations} iterations (reached {_t:0.} K).", totalIterations);
    }

    // ----------------------------------------------------------------------------------
    // Initial guess
    // ----------------------------------------------------------------------------------

    private void InitializeGuess(EquilibriumProblem problem)
    {
        // Total gas moles start at 0.1, split evenly. With 10 gas species, each starts at 0.01,
        // which is log -4.605.
        _n = 0.1;
        // Enthalpy and entropy problems start from 3800 K.
        _t = problem.IsConstantTemperature ? problem.State1 : 3800d;
        _tsize = SizeLn;
        _converged = false;

        _active.Clear();
        _jSol = -1;
        _jLiq = -1;
        _jSwitch = -1;
        _lastAdded = -1;

        double equalShare = _n / _gasCount;
        double lnEqualShare = Math.Log(equalShare);
        for (var j = 0; j < _gasCount; j++)
        {
            _lnNj[j] = lnEqualShare;
            _nj[j] = equalShare;
        }
        for (var j = _gasCount; j < _nj.Length; j++)
            _nj[j] = 0d;

        Array.Clear(_pi, 0, _pi.Length);
        Array.Clear(_dlnNj, 0, _dlnNj.Length);
        Array.Clear(_dnjC, 0, _dnjC.Length);
        _dlnN = 0d;
        _dlnT = 0d;
        _thermo.EvaluateAt(_t, includeCondensed: false);
        _hasConvergedState = false;
    }

    /// <summary>
    /// Resumes from this solver's previous converged state, with none of the checks
    /// <see cref="InitializeGuess"/> performs for a cold start.
    /// </summary>
    /// <remarks>
    /// The active condensed set is kept. A two-phase pair held open at the previous state is
    /// merged back into its solid phase and the temperature guess is lowered slightly, so the
    /// phase selection is decided afresh for the new state.
    /// </remarks>
    private void ResumeGuess(EquilibriumProblem problem)
    {
        _tsize = SizeLn;
        _converged = false;
        _jSwitch = -1;
        _lastAdded = -1;

        // Both indices set means a two-phase pair was held. The liquid amount is folded into the
        // solid before deactivation zeroes it, so no mass is lost.
        if (_jSol >= 0 && _jLiq >= 0)
        {
            _nj[_gasCount + _jSol] += _nj[_gasCount + _jLiq];
            Deactivate(_jLiq);
            // HoldBothPhases had pinned _t to the lower upper limit of the pair. Starting 5 K
            // below it makes the selection decide afresh.
            _t -= 5d;
        }
        _jSol = -1;
        _jLiq = -1;

        // For any other problem type the previous temperature is used as the guess.
        if (problem.IsConstantTemperature)
            _t = problem.State1;

        // Succeeded used the LogMin cutoff. This restores the iteration threshold from the
        // retained _lnNj and _n.
        RecomputeAmounts();
        Array.Clear(_pi, 0, _pi.Length);
        Array.Clear(_dlnNj, 0, _dlnNj.Length);
        Array.Clear(_dnjC, 0, _dnjC.Length);
        _dlnN = 0d;
        _dlnT = 0d;
        _thermo.EvaluateAt(_t, includeCondensed: true);
    }

    // ----------------------------------------------------------------------------------
    // One Newton step
    // ----------------------------------------------------------------------------------

    /// <summary>Builds the augmented Newton system for the current iterate.</summary>
    private double[,] AssembleMatrix(EquilibriumProblem problem)
    {
        // Rows 0..c-1 are element balances, then one row per active condensed phase, then the
        // total-moles row at typec. An energy or entropy row follows unless the temperature is
        // fixed. Column typeng2 is the right-hand side.
        bool constT = problem.IsConstantTemperature;
        int ng = _gasCount;
        int nac = _active.Count;
        int c = _elementCount;
        int typec = c + nac;
        int typeng = typec + 1;
        int typeng2 = typec + 1 + (constT ? 0 : 1);

        // Example: 3 elements, 1 active phase and constant enthalpy give typec 4, typeng 5 and a 6
        // x 7 matrix. At constant temperature, typeng equals the right-hand-side column, which is
        // why every temperature column write is guarded.
        var stif = new double[typeng2, typeng2 + 1];

        // A gas species whose log moles fall more than the size threshold below the log of the
        // total moles is treated as absent when forming the matrix, so that a negligible species
        // cannot drive the matrix singular; its log moles are still carried for the next iteration.
        double sizeThreshold = Math.Log(_n) - _tsize;
        var njEff = new double[ng];
        for (var i = 0; i < ng; i++)
        {
            njEff[i] = _lnNj[i] > sizeThreshold ? Math.Exp(_lnNj[i]) : 0d;
            // Dimensionless chemical potential, mu/RT. It uses the unfiltered log moles, so even a
            // species below the threshold keeps a defined potential.
            _muG[i] = _thermo.EnthalpyOverRT[i] - _thermo.EntropyOverR[i] + _lnNj[i] + Math.Log(problem.PressureBar / _n);
        }

        // Element totals use the filtered gas amounts plus the current condensed amounts.
        double[] eval = EvaluationAmounts(njEff);
        double[] thermal = _products.ElementAmounts(eval);
        var splus = new double[c];
        for (var j = 0; j < c; j++)
            splus[j] = _b0[j] - thermal[j];
        // Residual of the total-moles equation: the estimate n minus the sum of counted gas moles.
        double rplus = _n - njEff.Sum();

        // matrix[i][l] is the count of element l in species i, with rows in species index order.
        var matrix = _products.StoichiometricMatrix;
        var cnj = new double[ng];
        for (var l = 0; l < c; l++)
        {
            for (var i = 0; i < ng; i++)
                cnj[i] = njEff[i] * matrix[i][l];

            for (var j = 0; j < c; j++)
            {
                double a = 0d;
                for (var i = 0; i < ng; i++) a += cnj[i] * matrix[i][j];
                stif[l, j] = a;
            }

            double sumCnj = cnj.Sum();
            // This coupling to the dlnN column is written symmetrically into both row and column.
            stif[l, typec] = sumCnj;
            stif[typec, l] = sumCnj;

            if (!constT)
            {
                double ch = 0d;
                for (var i = 0; i < ng; i++) ch += cnj[i] * _thermo.EnthalpyOverRT[i];
                stif[l, typeng] = ch;
            }

            double mu = splus[l];
            for (var i = 0; i < ng; i++) mu += cnj[i] * _muG[i];
            stif[l, typeng2] = mu;
        }

        for (var k = 0; k < nac; k++)
        {
            // Condensed rows follow _active order. ExtractStep reads _dnjC in the same order.
            int i = ng + _active[k];
            int row = c + k;
            var stoich = matrix[i];
            for (var l = 0; l < c; l++)
            {
                stif[row, l] = stoich[l];
                stif[l, c + k] = stoich[l];
            }

            if (!constT)
                stif[row, typeng] = _thermo.EnthalpyOverRT[i];

            // The right-hand side is the pure phase's G/RT.
            stif[row, typeng2] = _thermo.EnthalpyOverRT[i] - _thermo.EntropyOverR[i];
        }

        int continuity = typec;
        stif[continuity, typec] = -rplus;
        if (!constT)
        {
            double ch = 0d;
            for (var i = 0; i < ng; i++) ch += njEff[i] * _thermo.EnthalpyOverRT[i];
            stif[continuity, typeng] = ch;
        }
        double muRow = 0d;
        for (var i = 0; i < ng; i++) muRow += njEff[i] * _muG[i];
        stif[continuity, typeng2] = rplus + muRow;

        if (!constT)
        {
            int energy = typeng;
            double bh;
            double[] muExtra;

            // The mixing term is added only for gases present. Condensed entropy uses the raw
            // condensed amounts.
            if (problem.IsConstantEntropy)
            {
                double s1Gas = 0d;
                for (var i = 0; i < ng; i++)
                    if (njEff[i] > 0) s1Gas += njEff[i] * (_thermo.EntropyOverR[i] - _lnNj[i] - Math.Log(problem.PressureBar / _n));
                for (var k = 0; k < nac; k++)
                {
                    int i = ng + _active[k];
                    s1Gas += _nj[i] * _thermo.EntropyOverR[i];
                }
                // State1 is compared with a sum of moles times S/R, so for an entropy problem it
                // must be given in those units.
                bh = problem.State1 - s1Gas;

                for (var i = 0; i < ng; i++)
                    cnj[i] = njEff[i] * (_thermo.EnthalpyOverRT[i] - _muG[i]);
                muExtra = _thermo.EntropyOverR;
            }
            else
            {
                double hs1 = 0d;
                for (var i = 0; i < eval.Length; i++) hs1 += eval[i] * _thermo.EnthalpyOverRT[i];
                // State1 / T is compared with a sum of moles times H/RT, so for an enthalpy
                // problem State1 must be moles times H/R.
                bh = problem.State1 / _t - hs1;

                for (var i = 0; i < ng; i++)
                    cnj[i] = njEff[i] * _thermo.EnthalpyOverRT[i];
                muExtra = _thermo.EnthalpyOverRT;
            }

            for (var j = 0; j < c; j++)
            {
                double a = 0d;
                for (var i = 0; i < ng; i++) a += cnj[i] * matrix[i][j];
                stif[energy, j] = a;
            }
            for (var k = 0; k < nac; k++)
                stif[energy, c + k] = muExtra[ng + _active[k]];

            stif[energy, typec] = ng > 0 ? cnj.Take(ng).Sum() : 0d;

            double hs2 = 0d;
            for (var i = 0; i < eval.Length; i++) hs2 += eval[i] * _thermo.CpOverR[i];
            double hs3 = 0d;
            for (var i = 0; i < ng; i++) hs3 += cnj[i] * _thermo.EnthalpyOverRT[i];
            stif[energy, typeng] = hs2 + hs3;

            double hs4 = 0d;
            for (var i = 0; i < ng; i++) hs4 += cnj[i] * _muG[i];
            stif[energy, typeng2] = bh + hs4;

            // Only the entropy row carries the total-moles residual.
            if (problem.IsConstantEntropy)
                stif[energy, typeng2] += rplus;
        }

        return stif;
    }

    /// <summary>Filtered gas amounts followed by the current condensed amounts.</summary>
    private double[] EvaluationAmounts(double[] njEff)
    {
        var eval = new double[_nj.Length];
        Array.Copy(njEff, eval, _gasCount);
        for (var j = _gasCount; j < _nj.Length; j++) eval[j] = _nj[j];
        return eval;
    }

    /// <summary>Reads the Newton step's unknowns out of the solved system and forms each gas product's step.</summary>
    private void ExtractStep(double[,] solved, EquilibriumProblem problem)
    {
        // The row count is also the index of the right-hand-side column, which now holds the
        // solution.
        int typem = solved.GetLength(0);
        int nac = _active.Count;
        int c = _elementCount;
        int typec = c + nac;

        for (var l = 0; l < c; l++) _pi[l] = solved[l, typem];
        for (var k = 0; k < nac; k++) _dnjC[k] = solved[c + k, typem];
        _dlnN = solved[typec, typem];
        _dlnT = problem.IsConstantTemperature ? 0d : solved[typec + 1, typem];

        var matrix = _products.StoichiometricMatrix;
        for (var i = 0; i < _gasCount; i++)
        {
            double sum = 0d;
            for (var l = 0; l < c; l++) sum += matrix[i][l] * _pi[l];
            // The gas step follows from the element multipliers. Condensed steps come directly
            // from _dnjC.
            _dlnNj[i] = -_muG[i] + _dlnN + sum + _dlnT * _thermo.EnthalpyOverRT[i];
        }
    }

    /// <summary>
    /// Step length of at most 1, chosen so that the largest log change in temperature, total moles
    /// or any significant gas product stays within 2, and so that a trace product rising quickly
    /// does not pass the <see cref="DampingFactor"/> limit.
    /// </summary>
    private double DampingFactorFor()
    {
        double lp = Math.Log(_n);
        // Changes in temperature and total moles are weighted 5x. For example, dlnT = 0.8 gives 4,
        // which limits the step to 0.5.
        double rlxa = Math.Max(5d * Math.Abs(_dlnT), 5d * Math.Abs(_dlnN));
        double rlxd = 1d, rlx = 1d;

        for (var i = 0; i < _gasCount; i++)
        {
            // Only rising species can limit the step.
            if (_dlnNj[i] <= 0d) continue;

            // This is a trace species, below ln n - SizeLn.
            if (_lnNj[i] - lp + SizeLn <= 0d)
            {
                // Keeps a trace species' log relative to ln n from rising past DampingFactor. For
                // example, a species at -25 rising 20 faster than n gives |-9.21 + 25| / 20 =
                // 0.79.
                double dm = Math.Abs(_dlnNj[i] - _dlnN);
                if (dm >= -DampingFactor)
                    rlxd = Math.Min(rlxd, Math.Abs(DampingFactor - _lnNj[i] + lp) / dm);
            }
            else if (_dlnNj[i] > rlxa) rlxa = _dlnNj[i];
        }

        // A significant species with dlnNj = 4 gives a step of 0.5.
        rlx = rlxa > 2d ? 2d / rlxa : 1d;
        return Math.Min(1d, Math.Min(rlx, rlxd));
    }

    /// <summary>Applies one damped Newton step.</summary>
    private void ApplyStep(EquilibriumProblem problem)
    {
        double rlx = DampingFactorFor();
        double lp = Math.Log(_n);
        double sizeThreshold = lp - _tsize;

        for (var i = 0; i < _gasCount; i++)
        {
            // The log is updated even for uncounted species, so they can re-enter later.
            _lnNj[i] += rlx * _dlnNj[i];
            _nj[i] = _lnNj[i] > sizeThreshold ? Math.Exp(_lnNj[i]) : 0d;
        }
        for (var k = 0; k < _active.Count; k++)
            _nj[_gasCount + _active[k]] += rlx * _dnjC[k];

        // Total moles and temperature move in log space, so they stay positive.
        _n = Math.Exp(lp + rlx * _dlnN);
        if (!problem.IsConstantTemperature)
            _t = Math.Exp(Math.Log(_t) + rlx * _dlnT);

        // Properties are refreshed at the new temperature before the next matrix.
        _thermo.EvaluateAt(_t, includeCondensed: true);
    }

    /// <summary>
    /// Convergence test: every product's step is small relative to the total amount, element
    /// balance is honored, and temperature and entropy (for a constant-entropy problem) are within
    /// their own tolerances.
    /// </summary>
    private bool HasConverged(EquilibriumProblem problem)
    {
        double totalNow = _nj.Sum();
        if (totalNow <= 0d) return false;

        // Example: with 40 total moles, a step of at most 0.0002 moles per product passes.
        const double dxTol = 0.000005;
        for (var i = 0; i < _gasCount; i++)
            if (_nj[i] * Math.Abs(_dlnNj[i]) / totalNow > dxTol) return false;

        for (var k = 0; k < _active.Count; k++)
            if (Math.Abs(_dnjC[k]) / totalNow > dxTol) return false;

        double nprod2 = 0d;
        for (var i = 0; i < _gasCount; i++) nprod2 += _nj[i];
        if (nprod2 <= 0d) return false;
        if (Math.Abs(_n * _dlnN / nprod2) > dxTol) return false;

        var sj = _products.ElementAmounts(_nj);
        const double bTol = 0.000001;
        double bMax = _b0.Max();
        for (var l = 0; l < _elementCount; l++)
        {
            // Trace elements with b0 <= 1e-6 are skipped. The tolerance scales with the largest
            // element, so b0 max 30 allows 3e-5.
            if (_b0[l] <= bTol) continue;
            if (Math.Abs(_b0[l] - sj[l]) > bTol * bMax) return false;
        }

        // 1e-4 in log temperature is about 0.01%.
        if (!problem.IsConstantTemperature && Math.Abs(_dlnT) > 0.0001) return false;

        if (problem.IsConstantEntropy)
        {
            double pp = Math.Log(problem.PressureBar / _n);
            double s1 = 0d;
            for (var i = 0; i < _gasCount; i++)
                if (_nj[i] > 0d) s1 += _nj[i] * (_thermo.EntropyOverR[i] - _lnNj[i] - pp);
            for (var k = 0; k < _active.Count; k++)
            {
                int i = _gasCount + _active[k];
                s1 += _nj[i] * _thermo.EntropyOverR[i];
            }
            // Tolerance is in the same units as State1.
            if (Math.Abs(problem.State1 - s1) > 0.00005) return false;
        }

        return true;
    }

    /// <summary>
    /// Re-derives every gas product's amount from its log moles at the current size threshold.
    /// Condensed amounts are left as they are.
    /// </summary>
    private void RecomputeAmounts()
    {
        double lp = Math.Log(_n);
        double sizeThreshold = lp - _tsize;
        for (var i = 0; i < _gasCount; i++)
            _nj[i] = _lnNj[i] > sizeThreshold ? Math.Exp(_lnNj[i]) : 0d;
    }

    // ----------------------------------------------------------------------------------
    // Condensed-phase selection
    // ----------------------------------------------------------------------------------

    /// <summary>
    /// Decides whether to drop, switch or add a condensed phase at the converged iterate.
    /// The product at <paramref name="singularIndex"/>, last dropped to resolve a singular matrix,
    /// is not added back.
    /// </summary>
    private void TestCondensed(int singularIndex)
    {
        if (_condensedCount == 0) return;

        if (_active.Count > 0)
        {
            // Finds the active phase with the most negative moles times cp/R. Zero also qualifies.
            // Only one phase is dropped per convergence.
            double ymin = 0d;
            int kmin = -1;
            for (var k = 0; k < _active.Count; k++)
            {
                int i = _active[k];
                double cpOverRTimesN = _nj[_gasCount + i] * _thermo.CpOverR[_gasCount + i];
                if (cpOverRTimesN > ymin) continue;
                ymin = cpOverRTimesN;
                kmin = i;
            }

            if (kmin >= 0)
            {
                // Dropping either half of a held pair cancels the pair.
                if (kmin == _jSol || kmin == _jLiq) _jSol = _jLiq = -1;
                Deactivate(kmin);
                _converged = false;
                return;
            }
        }

        // Phase checks run only if nothing was dropped. Any change ends this pass with no
        // addition.
        if (CheckCondensedPhases()) return;

        double ystar = 0d;
        int istar = -1;
        var matrix = _products.StoichiometricMatrix;
        for (var i = 0; i < _condensedCount; i++)
        {
            if (_active.Contains(i)) continue;
            double tlow = _phases.TLow(i);
            double thigh = _phases.THigh(i);
            if (double.IsNaN(tlow) || double.IsNaN(thigh)) continue;
            // A product whose low limit is exactly DatabaseFloorK is admitted even below it.
            if (!(_t >= tlow || tlow == DatabaseFloorK)) continue;
            if (_t > thigh) continue;

            int j = _gasCount + i;
            double piSum = 0d;
            for (var l = 0; l < _elementCount; l++) piSum += matrix[j][l] * _pi[l];
            // (G/RT - sum of a times pi) per unit molar mass. A negative value means forming the
            // product lowers the Gibbs energy.
            double term = (_thermo.EnthalpyOverRT[j] - _thermo.EntropyOverR[j] - piSum)
                          / _products.Species[j].MolarMassGPerMol;

            // Only a negative term makes a species worth adding; the most negative one is chosen.
            if (term >= ystar) continue;
            if (term >= 0d)   continue;
            if (i == singularIndex) continue;
            ystar = term;
            istar = i;
        }

        // No candidate leaves istar at -1. Terms between -1e-12 and 0 are also ignored.
        if (Math.Abs(ystar) < 1e-12) return;

        // Front insertion makes the new phase row c of the next matrix.
        ActivateFront(istar);
        _lastAdded = istar;
        _converged = false;
    }

    /// <summary>
    /// Checks the already-active condensed phases against the temperature ranges of their other
    /// phases, swapping a phase, holding two phases at once, or dropping a phase whose ranges the
    /// temperature has left well behind. Returns true if anything changed.
    /// </summary>
    private bool CheckCondensedPhases()
    {
        for (var k = 0; k < _active.Count; k++)
        {
            int i = _active[k];
            // Both members of a held pair are left alone here.
            if (i == _jSol || i == _jLiq) continue;

            double tlow = _phases.TLow(i);
            double thigh = _phases.THigh(i);

            double maxThigh = 0d;
            var phases = _phases.PhasesOf(i);
            int rank = _phases.RankOf(i);

            for (var l = 0; l < phases.Count; l++)
            {
                int u = phases[l];
                // jdiff is the distance in the phase list between the active phase and candidate
                // u.
                int jdiff = rank - l;
                double thighU = _phases.THigh(u);
                if (thighU > maxThigh) maxThigh = thighU;
                // The first phase whose upper limit still reaches T decides the outcome.
                if (_t > thighU) continue;

                // The active phase is still the right one, so nothing changes for this product.
                if (jdiff == 0) break;
                if (Math.Abs(jdiff) > 1)
                {
                    SwapPhase(i, u);
                    return true;
                }
                // The product just swapped away from is held together with this one rather than
                // swapped back.
                if (u == _jSwitch && !_constantTemperature)
                {
                    HoldBothPhases(i, u, thigh, _phases.THigh(u));
                    return true;
                }
                // More than 50 K outside its own range swaps outright. For example, T = 2360 K
                // with thigh = 2300 K swaps.
                if (_constantTemperature || _t < tlow - 50d || _t > thigh + 50d)
                {
                    SwapPhase(i, u);
                    return true;
                }
                HoldBothPhases(i, u, thigh, _phases.THigh(u));
                return true;
            }

            // For example, a highest upper limit of 2000 K drops the product above 2400 K.
            if (_t > 1.2 * maxThigh)
            {
                Deactivate(i);
                _jSwitch = _jSol = _jLiq = -1;
                _converged = false;
                return true;
            }
        }
        return false;
    }

    private void SwapPhase(int from, int to)
    {
        // Keeps the new phase in the same slot, so the matrix row order is unchanged.
        int slot = _active.IndexOf(from);
        if (slot < 0) slot = 0;
        _active.Remove(from);
        _active.Insert(Math.Min(slot, _active.Count), to);

        // The whole amount moves to the new phase.
        _nj[_gasCount + to] = _nj[_gasCount + from];
        _nj[_gasCount + from] = 0d;

        // Remembered so that a move back holds both phases instead.
        _jSwitch = from;
        _jSol = _jLiq = -1;
        _converged = false;
    }

    private void HoldBothPhases(int active, int other, double highActive, double highOther)
    {
        // T is pinned to the lower upper limit. The phase with the higher limit is labelled the
        // liquid.
        _t = Math.Min(highActive, highOther);
        if (highActive > highOther)
        {
            _jSol = other;
            _jLiq = active;
        }
        else
        {
            _jSol = active;
            _jLiq = other;
        }

        ActivateFront(other);

        // The amount is split evenly. For example, 2.0 moles becomes 1.0 in each phase, keeping
        // the total.
        double half = 0.5 * _nj[_gasCount + active];
        _nj[_gasCount + other] = half;
        _nj[_gasCount + active] = half;

        _converged = false;
    }

    /// <summary>
    /// Drops a condensed phase after a singular matrix at an element-conservation row or a
    /// condensed-phase row, treating that phase as redundant. Returns the index of the product
    /// dropped, or <c>-1</c> if nothing could be dropped.
    /// </summary>
    private int CorrectSingular(int singularEquation)
    {
        if (_active.Count == 0) return -1;
        var matrix = _products.StoichiometricMatrix;

        // Prefer the smallest active phase containing the element of the singular row; otherwise
        // the phase of the singular condensed row, then the last phase added.
        int condensedKInRow;
        int product = -1;

        // Equation numbers are 1-based. 1..c are element rows, and c+1..c+nac are condensed rows.
        if (singularEquation >= 1 && singularEquation <= _elementCount)
        {
            int element = singularEquation - 1;
            double limit = double.MaxValue;
            for (var k = 0; k < _active.Count; k++)
            {
                int i = _active[k];
                // Only phases that contain the singular row's element are candidates.
                if (Math.Abs(matrix[_gasCount + i][element]) <= 1e-8) continue;
                // With <=, a tie goes to the later phase in _active.
                if (_nj[_gasCount + i] <= limit)
                {
                    limit = _nj[_gasCount + i];
                    product = i;
                }
            }
        }
        else if (singularEquation > _elementCount && singularEquation <= _elementCount + _active.Count)
        {
            condensedKInRow = singularEquation - _elementCount - 1;
            product = _active[condensedKInRow];
        }

        // Also covers the total-moles and energy rows.
        if (product < 0 && _lastAdded >= 0 && _active.Contains(_lastAdded))
            product = _lastAdded;
        if (product < 0) return -1;

        Deactivate(product);
        _jSwitch = product;
        if (product == _jSol || product == _jLiq) _jSol = _jLiq = -1;
        _converged = false;
        // This stays in force until the next convergence resets it. For example, n = 30 gives a
        // threshold of about -76.6.
        _tsize = 80d;   // widen the size threshold while resolving the singularity
        return product;
    }

    private void ActivateFront(int condensedIndex)
    {
        if (_active.Contains(condensedIndex)) return;
        _active.Insert(0, condensedIndex);
    }

    private void Deactivate(int condensedIndex)
    {
        _active.Remove(condensedIndex);
        // Zeroing removes the amount. Callers that must keep mass fold it elsewhere first.
        _nj[_gasCount + condensedIndex] = 0d;
    }

    // ----------------------------------------------------------------------------------
    // Convergence output
    // ----------------------------------------------------------------------------------

    private EquilibriumResult Succeeded(EquilibriumProblem problem, int iterations)
    {
        _hasConvergedState = true;
        // Reported amounts use LogMin rather than the size threshold, so traces below it still
        // appear.
        for (var i = 0; i < _gasCount; i++)
            _nj[i] = _lnNj[i] > LogMin ? Math.Exp(_lnNj[i]) : 0d;

        double gasMoles = 0d;
        for (var i = 0; i < _gasCount; i++) gasMoles += _nj[i];

        double totalMass = 0d;
        for (var i = 0; i < _nj.Length; i++) totalMass += _nj[i] * _products.Species[i].MolarMassGPerMol;
        double totalMoles = 0d;
        for (var i = 0; i < _nj.Length; i++) totalMoles += _nj[i];

        var products = new List<ProductAmount>();
        for (var i = 0; i < _nj.Length; i++)
        {
            // Zero amounts are left out of the list.
            if (_nj[i] <= 0d) continue;
            products.Add(new ProductAmount(
                _products.Species[i],
                _nj[i],
                _nj[i] / totalMoles,
                _products.IsGas(i) ? _nj[i] / gasMoles : 0d,
                _nj[i] * _products.Species[i].MolarMassGPerMol / totalMass));
        }
        // Largest first. MoleFractionOf and ToString read this order.
        products.Sort((a, b) => b.MolesPerKg.CompareTo(a.MolesPerKg));

        // Frozen heat capacities, with the composition held fixed.
        double frozenCpJPerKgK = 0d;
        for (var i = 0; i < _nj.Length; i++) frozenCpJPerKgK += _nj[i] * _thermo.CpOverR[i];
        // 8.31451 * 1000 below is the same constant. Only gas moles enter cp - cv.
        frozenCpJPerKgK *= 8314.51;   // R = 8314.51 J/(kmol.K)
        double frozenCvJPerKgK = frozenCpJPerKgK - gasMoles * 8.31451 * 1000d;

        // _jSol and _jLiq tell the derivatives which pair is held.
        var derivatives = EquilibriumDerivatives.Compute(_products, _thermo, _nj, _active, _elementCount, gasMoles, _jSol, _jLiq);

        return new EquilibriumResult(
            converged: true, failureReason: string.Empty,
            temperatureK: _t, pressureBar: problem.PressureBar,
            gasMolesPerKg: gasMoles,
            enthalpyJPerKg: _thermo.EnthalpyJPerKg(_nj),
            entropyJPerKgK: _thermo.EntropyJPerKgK(_nj, gasMoles, problem.PressureBar),
            frozenCpJPerKgK: frozenCpJPerKgK,
            frozenCvJPerKgK: frozenCvJPerKgK,
            equilibriumCpJPerKgK: derivatives.CpJPerKgK,
            equilibriumCvJPerKgK: derivatives.CvJPerKgK,
            isentropicExponent: derivatives.IsentropicExponent,
            offTransitionIsentropicExponent: derivatives.OffTransitionIsentropicExponent,
            dlnVdlnTAtP: derivatives.DlnVdlnTAtP,
            dlnVdlnPAtT: derivatives.DlnVdlnPAtT,
            condensedMassFraction: CondensedMassFraction(totalMass),
            isAtPhaseTransition: _jSol >= 0 && _jLiq >= 0,
            products: products,
            iterations: iterations);
    }

    private double CondensedMassFraction(double totalMass)
    {
        if (totalMass <= 0d) return 0d;
        double condensedMass = 0d;
        for (var i = _gasCount; i < _nj.Length; i++)
            if (_nj[i] > 0d) condensedMass += _nj[i] * _products.Species[i].MolarMassGPerMol;
        return condensedMass / totalMass;
    }

    private EquilibriumResult Failed(EquilibriumProblem problem, string reason, int iterations)
    {
        // Clears resumption, so the next continueFromPrevious call starts cold.
        _hasConvergedState = false;
        // gasMolesPerKg carries the last iterate, so MolarMassGPerMol still yields a number.
        return new EquilibriumResult(
            converged: false, failureReason: reason,
            temperatureK: _t, pressureBar: problem.PressureBar,
            gasMolesPerKg: _n,
            enthalpyJPerKg: double.NaN, entropyJPerKgK: double.NaN,
            frozenCpJPerKgK: double.NaN, frozenCvJPerKgK: double.NaN,
            equilibriumCpJPerKgK: double.NaN, equilibriumCvJPerKgK: double.NaN, isentropicExponent: double.NaN,
            offTransitionIsentropicExponent: double.NaN,
            dlnVdlnTAtP: double.NaN, dlnVdlnPAtT: double.NaN,
            condensedMassFraction: double.NaN, isAtPhaseTransition: false,
            products: Array.Empty<ProductAmount>(),
            iterations: iterations);
    }
}
