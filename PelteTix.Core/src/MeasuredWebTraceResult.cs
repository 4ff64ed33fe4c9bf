namespace PelteTix.Core;

/// <summary>
/// The result of fitting timed measurements of a grain to the burn law a = A·Pⁿ: the fitted
/// parameters, the per-grain reference set the fit produced, and the samples and warnings
/// behind them.
/// </summary>
public sealed class MeasuredWebTraceResult
{
    /// <summary>False when the trace could not be fitted - <see cref="FailureMessage"/> says
    /// why.</summary>
    public bool Succeeded { get; set; }
    /// <summary>
    /// This stays null unless set. Check Succeeded before relying on it.
    /// </summary>
    public string FailureMessage { get; set; }

    /// <summary>
    /// The coefficient of a = A·Pⁿ. For example, A = 2 and n = 0.5 at P = 4 give a = 2·√4 = 4, in
    /// the samples' units.
    /// </summary>
    public double A { get; set; }
    /// <summary>
    /// When ExponentWasHeld is true, this is the prior exponent passed through unchanged, and only
    /// A was updated.
    /// </summary>
    public double N { get; set; }

    /// <summary>How many iterations the fit used.</summary>
    public int Iterations { get; set; }

    /// <summary>True when the fit converged within tolerance.</summary>
    public bool Converged { get; set; }

    /// <summary>True when the trace's own pressure spread was too limited to identify n,
    /// so the exponent was held at its prior and only A was updated.</summary>
    public bool ExponentWasHeld { get; set; }

    /// <summary>How many usable samples fed this trace's fit.</summary>
    public int SamplesFitted { get; set; }

    /// <summary>The underlying fit result behind A/N/Datum, kept intact for a detail view.</summary>
    public Characterization.BurnRateFitResult Fit { get; set; }

    /// <summary>The per-grain reference set this trace produced.</summary>
    public BurnRateDatumResult Datum { get; set; }

    /// <summary>The normalized samples this trace was built from, in time order.</summary>
    public List<(double pressureMPa, double timeSeconds, double remainingFraction, double distRegressionMm,
                 double subsurfaceAreaMm2)> Samples { get; } =
        new List<(double pressureMPa, double timeSeconds, double remainingFraction, double distRegressionMm,
                  double subsurfaceAreaMm2)>();

    /// <summary>Notes for the operator about the normalization and fit.</summary>
    public List<string> Warnings { get; } = new List<string>();
}
