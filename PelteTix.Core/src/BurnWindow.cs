namespace PelteTix.Core;

/// <summary>
/// The contiguous interval of time a measured burn-rate firing is defined over. Kept as
/// plain data (no behavior) so it can be passed around and displayed without dragging
/// anything else along with it.
/// </summary>
public sealed class BurnWindow
{
    /// <summary>Window start time (s).</summary>
    public double StartTime { get; set; }

    /// <summary>Window end time (s).</summary>
    public double EndTime { get; set; }

    /// <summary><see cref="EndTime"/> minus <see cref="StartTime"/> (s).</summary>
    public double BurnTime => EndTime - StartTime;

    /// <summary>Peak pressure measured inside [Start, End] (Pa).</summary>
    public double PeakPressure { get; set; }

    /// <summary>Mean pressure over [Start, End] (Pa).</summary>
    public double MeanPressure { get; set; }

    /// <summary>Area under the pressure curve in [Start, End] (Pa*s).</summary>
    public double Impulse { get; set; }

    /// <summary>How many raw measured samples this window covers.</summary>
    public int SampleCount { get; set; }
}
