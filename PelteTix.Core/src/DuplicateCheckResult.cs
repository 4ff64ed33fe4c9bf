namespace PelteTix.Core;

/// <summary>
/// How a candidate burn-rate point relates to the ones already stored: the strongest relation
/// found, the stored point it relates to, and a message saying what to do about it.
/// </summary>
public sealed class DuplicateCheckResult
{
    public DuplicateKind Kind { get; set; }
    public BurnRateDataPoint Existing { get; set; }
    public string Message { get; set; } = "";

    /// <summary>The same firing recorded again: the stored point should be replaced rather than a
    /// second copy added. The other relations only inform.</summary>
    public bool Blocks => Kind == DuplicateKind.ExactProvenance;

    public static DuplicateCheckResult None() => new DuplicateCheckResult { Kind = DuplicateKind.None };
}
