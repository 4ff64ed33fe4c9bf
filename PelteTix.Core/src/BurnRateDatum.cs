using System;
using System.Data;
using System.Globalization;
using System.Linq;

namespace PelteTix.Core
{
    /// <summary>
    /// Turns a measured test firing - pressure against time - into a (throat, pressure, burn rate)
    /// point for <see cref="BurnRateCalibration"/>.
    ///
    /// The burn rate comes from the burn itself, not from a model of it: burn time (under the chosen
    /// <see cref="BurnTimeConvention"/>) divided into the web thickness the grains were built with.
    /// Mean chamber pressure is averaged over that same window, so the point is internally
    /// consistent - a flat honest average of the pressure that actually drove the burn, rather than
    /// the peak (which only leads) or an instantaneous reading (which rides the transients).
    /// </summary>
    public static class BurnRateDatum
    {
        /// <summary>The fraction the custom burn-time convention defaults to when it has not been
        /// given one of its own right after being chosen.</summary>
        public const double DefaultCustomFraction = 0.05;

        /// <summary>
        /// The convention's burn window, computed from a detached copy of the trace - same result
        /// as extracting the datum.
        /// </summary>
        public static bool TryFindBurnWindow(System.Collections.Generic.IReadOnlyList<(double time, double pressurePsi)> samples,
            BurnTimeConvention convention, double customFraction, out BurnWindow window, out string? error)
        {
            window = null;
            error = null;
            if (samples == null || samples.Count < 2)
            {
                error = "A pressure trace needs at least two points before a burn window can be found in it.";
                return false;
            }
            var trace = new System.Collections.Generic.List<Sample>(samples.Count);
            foreach (var (t, p) in samples)
                trace.Add(new Sample(t, p));
            // The copy is sorted, so the caller's list is never reordered and unsorted input gives
            // the same window as Extract would.
            trace.Sort((a, b) => a.Time.CompareTo(b.Time));
            if (!Validate(trace, out error)) return false;
            if (!TryFindBurnWindow(trace, convention, customFraction, null, out double start, out double end, out error)) return false;
            window = Summarize(trace, start, end);
            return true;
        }

        private static BurnWindow Summarize(System.Collections.Generic.List<Sample> trace, double start, double end)
        {
            // The peak starts at 0, so a window holding only non-positive readings reports a peak
            // of 0.
            double peak = 0;
            int n = 0;
            foreach (var s in trace)
            {
                if (s.Time < start || s.Time > end) continue;
                n++;
                if (s.Pressure > peak) peak = s.Pressure;
            }
            double mean = MeanPressureOver(trace, start, end);
            // Impulse here is mean pressure times window length in psi·s. It is a pressure
            // integral, not a thrust impulse.
            return new BurnWindow { StartTime = start, EndTime = end, PeakPressure = peak, MeanPressure = mean,
                Impulse = mean * (end - start), SampleCount = n };
        }

        /// <summary>
        /// Reads the measured pressure/time trace, measures burn time, and combines it with the
        /// grain web thickness. Never throws on recoverable problems - those come back as a
        /// non-Succeeded result with plain-words advice.
        /// </summary>
        public static BurnRateDatumResult Extract(Motor motor, DataTable? testData,
            BurnTimeConvention convention = BurnTimeConvention.BisectedTailOff,
            double customFraction = DefaultCustomFraction)
        {
            if (motor == null) throw new ArgumentNullException(nameof(motor));
            var result = new BurnRateDatumResult { Convention = convention };

            if (!TryReadTrace(testData, out var trace, out string readError))
            {
                result.FailureMessage = readError;
                return result;
            }
            if (!TryMeasureWeb(motor, result, out double web, out string webError))
            {
                result.FailureMessage = webError;
                return result;
            }
            result.Web = web;
            result.ThroatDia = motor.NozzleDia;
            // A missing throat only adds a warning. It never stops the datum from being extracted.
            if (result.ThroatDia <= 0)
                result.Warnings.Add("This motor has no nozzle throat diameter set, so the stored point cannot record which throat it was fired with. The fit does not need it - what an exponent needs is points at distinctly different chamber pressures - but it is useful provenance, so set it before adding this point if you can.");

            if (!TryFindBurnWindow(trace, convention, customFraction, result.Warnings, out double start, out double end, out string windowError))
            {
                result.FailureMessage = windowError;
                return result;
            }
            result.StartTime = start;
            result.EndTime = end;
            // This is the peak of the whole trace, not just the window. In practice the peak
            // always lies inside the window, because the window is built around the peak index.
            result.PeakPressure = trace.Max(s => s.Pressure);
            result.MeanPressure = MeanPressureOver(trace, start, end);
            if (result.MeanPressure <= 0)
            {
                result.FailureMessage = "The mean chamber pressure over the measured burn works out to zero or less, so there is no operating point to record this burn rate against.";
                return result;
            }
            if (!PeakPressureIsPlausible(result.PeakPressure, out string? plausError))
            {
                result.FailureMessage = plausError;
                return result;
            }

            AddQualityWarnings(trace, result);
            result.Succeeded = true;
            return result;
        }

        /// <summary>
        /// A motor chamber reads over 100 psi in its burn if the trace is genuine - even a small
        /// 1000 N-class unit is on the order of 400+ psi. A peak under atmospheric pressure can
        /// only mean the trace is not chamber pressure in psi at all (raw transducer volts, or a
        /// unit the import left unconverted), and the datum it produced would put the motor's
        /// whole operating range an order of magnitude too low - silently, while reading as valid.
        /// </summary>
        public static bool PeakPressureIsPlausible(double peakPsi, out string? error)
        {
            // 14.7 psi is one standard atmosphere, and any peak at or above it passes.
            if (peakPsi >= 14.7)
            {
                error = null;
                return true;
            }
            error = $"The test data's peak pressure is only {peakPsi:0.##} psi, which is below atmospheric - " +
                "no motor chamber reads that low while it is burning, so this column is almost certainly not chamber pressure in psi." +
                Environment.NewLine + Environment.NewLine +
                "Common causes: the file's second column holds raw transducer volts rather than converted pressure; " +
                "the pressure is in MPa (multiply by 145) or bar (multiply by 14.5); or the columns are in " +
                "a different order - import expects time, pressure, thrust.";
            return false;
        }

        // ----- trace -----

        private readonly struct Sample
        {
            public readonly double Time, Pressure;
            public Sample(double time, double pressure) { Time = time; Pressure = pressure; }
        }

        private static bool TryReadTrace(DataTable? td, out System.Collections.Generic.List<Sample> trace, out string? error)
        {
            trace = null;
            error = null;
            if (td == null || td.Rows.Count < 2)
            {
                error = "No test data set with at least two data points is selected. Import a measured pressure trace and select it first.";
                return false;
            }
            var list = new System.Collections.Generic.List<Sample>(td.Rows.Count);
            foreach (DataRow row in td.Rows)
            {
                // Rows with an unreadable time or pressure are dropped quietly. Only the count
                // left over can fail the read.
                if (TryReadCell(row["Time"], out double t) && TryReadCell(row["Pressure"], out double p))
                    list.Add(new Sample(t, p));
            }
            if (list.Count < 2)
            {
                error = "The selected test data set has fewer than two rows with a readable time and pressure.";
                return false;
            }
            // Imports arrive time-ordered already, but a hand-built set should not have to be.
            list.Sort((a, b) => a.Time.CompareTo(b.Time));
            if (!Validate(list, out error)) return false;
            trace = list;
            return true;
        }

        private static bool Validate(System.Collections.Generic.List<Sample> trace, out string? error)
        {
            error = null;
            // After sorting, equal first and last times mean every sample shares one time.
            if (trace[trace.Count - 1].Time <= trace[0].Time)
            {
                error = "Every point in this pressure trace carries the same time value, so the trace has no duration to measure a burn time over.";
                return false;
            }
            // All later thresholds are fractions of the peak, so a non-positive peak would leave
            // them meaningless.
            if (trace.Max(s => s.Pressure) <= 0)
            {
                error = "This pressure trace has no positive pressure readings.";
                return false;
            }
            return true;
        }

        // ----- web thickness -----

        private static bool TryMeasureWeb(Motor motor, BurnRateDatumResult result, out double web, out string? error)
        {
            web = 0;
            error = null;
            if (motor.GrainCount < 1)
            {
                error = "This motor has no grains, so there is no web thickness to divide by the burn time.";
                return false;
            }
            var webs = motor.GrainCollection.Select(g => g.InitialWebThickness).ToList();
            // The thickest web is used because it burns through last and so sets the end of the
            // burn.
            web = webs.Max();
            if (web <= 0)
            {
                error = "This motor's grains have no web thickness (the geometry gives a web of zero or less), so a measured burn rate cannot be derived from the burn time.";
                return false;
            }
            double thinnest = webs.Min();
            // The mismatch warning needs more than a 1% spread relative to the thickest web. For
            // example, 0.5 in against 0.49 in gives 2%. A non-positive thinnest web skips the
            // warning.
            if (thinnest > 0 && (web - thinnest) / web > 0.01)
                result.Warnings.Add($"This motor's grains do not share a web thickness (thickest {Fmt(web)} in, " +
                    $"thinnest {Fmt(thinnest)} in). The thicker web is used, since it is the last to burn through, but " +
                    "the thinner grains burn out earlier and distort the tail-off - a matched grain set gives a far cleaner measurement.");
            return true;
        }

        // ----- burn window -----

        private static bool TryFindBurnWindow(System.Collections.Generic.List<Sample> trace, BurnTimeConvention convention,
            double customFraction, System.Collections.Generic.List<string>? warnings,
            out double start, out double end, out string? error)
        {
            start = end = 0;
            error = null;
            double peak = trace.Max(s => s.Pressure);
            // The first sample at peak is taken, so with a flat-topped peak the tail-off search
            // starts at the earliest of the tied samples.
            int peakIndex = trace.FindIndex(s => s.Pressure >= peak);

            if (convention == BurnTimeConvention.BisectedTailOff)
            {
                double riseSlope = SteepestPressure(trace, 1, peakIndex, rising: true);
                // The tail search starts one past the peak, so the step into the peak itself is
                // never read as falling.
                double tailSlope = SteepestPressure(trace, peakIndex + 1, trace.Count - 1, rising: false);
                // A steepest-point pressure of zero means that side has no step at all in the
                // wanted direction, so there is nothing to bisect.
                if (riseSlope <= 0 || tailSlope <= 0)
                {
                    error = "This trace has no usable ignition rise or tail-off to bisect - " +
                        "it never climbs and falls the way a static firing does. Try a fixed percent-of-peak burn time convention instead.";
                    return false;
                }
                // Bisected tail-off: ignition is where the rise first reaches half the pressure at
                // its steepest point, and burnout is where the tail last falls through half the
                // pressure at its steepest fall. For example, a steepest rise at 600 psi puts the
                // start at the first crossing of 300 psi.
                start = CrossingTime(trace, 0, peakIndex, riseSlope * 0.5, rising: true);
                end = CrossingTime(trace, peakIndex, trace.Count - 1, tailSlope * 0.5, rising: false);
            }
            else
            {
                double fraction = convention switch
                {
                    BurnTimeConvention.FivePercentOfPeak => 0.05,
                    BurnTimeConvention.TenPercentOfPeak => 0.10,
                    _ => customFraction
                };
                // This check only matters for the custom fraction, since the fixed conventions are
                // always inside the range.
                if (fraction <= 0 || fraction >= 1)
                {
                    error = $"The custom burn time threshold ({Fmt(fraction * 100)}% of peak) must be above 0% and below 100% of peak pressure.";
                    return false;
                }
                double threshold = peak * fraction;
                start = CrossingTime(trace, 0, peakIndex, threshold, rising: true);
                end = CrossingTime(trace, peakIndex, trace.Count - 1, threshold, rising: false);
            }

            if (end <= start)
            {
                error = "The measured burn time works out to zero or less under this convention. " +
                    "Check that the selected test data set really is a single firing's pressure trace.";
                return false;
            }
            // A trace cut off on the way down has no end-of-burn to measure, however hard the
            // falling edge reads against itself - extrapolating the truncation is a choice, not
            // a measurement.
            if (warnings != null && trace[trace.Count - 1].Pressure > peak * 0.2 && end >= trace[trace.Count - 1].Time)
                warnings.Add("This trace still reads " + Fmt(trace[trace.Count - 1].Pressure / peak * 100) +
                    "% of peak pressure at its last data point, so it does not contain the end of the burn - " +
                    "either the recording stopped early, or the tail-off was trimmed off before importing. " +
                    "Burn rate here is web thickness over burn time, which needs the whole burn: with the tail cut, " +
                    "the web is unchanged but the time is short, so this rate is an over-estimate. " +
                    "Import the full trace and let the fit set the transients aside itself - it excludes them from " +
                    "the curve fit anyway, and it needs them for the burn time.");
            return true;
        }

        private static double SteepestPressure(System.Collections.Generic.List<Sample> trace, int from, int to, bool rising)
        {
            double max = 0, atPressure = 0;
            for (int i = Math.Max(1, from); i <= Math.Min(to, trace.Count - 1); i++)
            {
                double dt = trace[i].Time - trace[i - 1].Time;
                if (dt <= 0) continue;
                double slope = (trace[i].Pressure - trace[i - 1].Pressure) / dt;
                if (!rising) slope = -slope;
                if (slope > max)
                {
                    max = slope;
                    atPressure = rising ? trace[i].Pressure : trace[i - 1].Pressure;
                }
            }
            // Returns the pressure at the steepest step, not the slope itself, and 0 when no step
            // moves the wanted way. The bisected convention then halves that pressure to get its
            // threshold.
            return max > 0 ? atPressure : 0;   // returns the pressure where that steepest point sits
        }

        /// <summary>
        /// Time at which the trace crosses a given threshold, between the given index range.
        /// Searched from the start of the range when rising (first crossing: ignition),
        /// from the END of it when falling (last crossing: burnout - the trace can drop through
        /// a given pressure more than once inside the tail-off's noise).
        /// </summary>
        private static double CrossingTime(System.Collections.Generic.List<Sample> trace, int from, int to,
            double threshold, bool rising)
        {
            from = Math.Max(0, from);
            to = Math.Min(to, trace.Count - 1);
            if (rising)
            {
                for (int i = from + 1; i <= to; i++)
                {
                    if (trace[i - 1].Pressure < threshold && trace[i].Pressure >= threshold)
                        return Interpolate(trace[i - 1], trace[i], threshold);
                }
                // No upward crossing inside the range: the window opens at the first sample of the
                // range, which is the trace start when called with index 0.
                return trace[from].Time;
            }
            // Falling: search backwards from the end for the last point still at or above the
            // threshold, then interpolate down across that one crossing.
            for (int i = to; i > from; i--)
            {
                if (trace[i].Pressure < threshold && trace[i - 1].Pressure >= threshold)
                    return Interpolate(trace[i - 1], trace[i], threshold);
            }
            // No falling crossing means the trace never drops below the threshold after the peak,
            // so the window runs to the last sample. The truncation warning below catches this
            // case.
            return trace[to].Time;
        }

        private static double Interpolate(Sample a, Sample b, double threshold)
        {
            double dp = b.Pressure - a.Pressure;
            // Two samples at the same pressure would divide by zero, so the later sample's time
            // stands in for the crossing.
            if (Math.Abs(dp) < 1e-12) return b.Time;
            double f = (threshold - a.Pressure) / dp;
            return a.Time + f * (b.Time - a.Time);
        }

        // ----- mean pressure -----

        /// <summary>
        /// Time-weighted mean of the piecewise-linear pressure trace over [start, end]:
        /// each segment contributes its mean height (the average of its two endpoints) weighted
        /// by the time it spends inside the window, with the segments that straddle a boundary
        /// clipped by interpolating their pressure at that boundary.
        /// Unweighted sample averaging would mean "average of the readings" instead, which
        /// overweights a logger that happens to dump more rows through the burn than through
        /// the quiet parts of the trace.
        /// </summary>
        private static double MeanPressureOver(System.Collections.Generic.List<Sample> trace, double start, double end)
        {
            // Returns 0 for an empty or inverted window, and Extract treats that as a failure
            // rather than dividing by zero.
            double span = end - start;
            if (span <= 0) return 0;
            double area = 0;
            for (int i = 1; i < trace.Count; i++)
            {
                double t0 = trace[i - 1].Time, t1 = trace[i].Time;
                // Segments wholly outside the window add nothing. A segment that straddles a
                // boundary is clipped to [a, b], and its ends are interpolated there.
                if (t1 <= start || t0 >= end) continue;
                double p0 = trace[i - 1].Pressure, p1 = trace[i].Pressure;
                double dt = t1 - t0;
                // Duplicate time stamps give zero-width segments. They are skipped so the division
                // by dt never meets zero.
                if (dt <= 0) continue;
                double a = Math.Max(t0, start), b = Math.Min(t1, end);
                double pa = p0 + (p1 - p0) * (a - t0) / dt;
                double pb = p0 + (p1 - p0) * (b - t0) / dt;
                // Trapezoid area. For example, 400 and 600 psi over 0.1 s adds 50 psi·s.
                area += (pa + pb) / 2.0 * (b - a);
            }
            return area / span;
        }

        // ----- coaching -----

        private static void AddQualityWarnings(System.Collections.Generic.List<Sample> trace, BurnRateDatumResult result)
        {
            // The lowest reading counts only positive values, so zero or negative samples at the
            // window edge cannot make the ratio infinite.
            double lo = double.MaxValue, hi = 0;
            foreach (var s in trace)
            {
                if (s.Time < result.StartTime || s.Time > result.EndTime) continue;
                if (s.Pressure > hi) hi = s.Pressure;
                if (s.Pressure > 0 && s.Pressure < lo) lo = s.Pressure;
            }
            // A ratio above 2 means the pressure more than doubles from the lowest to the highest
            // reading inside the window.
            if (lo < double.MaxValue && lo > 0 && hi / lo > 2.0)
                result.Warnings.Add($"Chamber pressure varies by a factor of {Fmt(hi / lo)} across this burn, so a single " +
                    "mean pressure describes it only loosely. The point is still valid, but a flatter firing gives a sharper one.");

            // Counting is inclusive at both ends, the same as in Summarize, so both report the
            // same sample count for a given window.
            int sampleCount = trace.Count(s => s.Time >= result.StartTime && s.Time <= result.EndTime);
            if (sampleCount < 20)
                result.Warnings.Add($"Only {sampleCount} data points fall inside the measured burn, so the burn time and " +
                    "mean pressure are both coarse. A faster logging rate would tighten this measurement.");
        }

        /// <summary>
        /// The invariant culture keeps the numbers in warnings using a dot decimal whatever the
        /// machine's locale.
        /// </summary>
        private static string Fmt(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

        internal static bool TryReadCell(object cell, out double value)
        {
            value = 0;
            if (cell == null || cell == DBNull.Value) return false;
            if (cell is double d) { value = d; return true; }
            if (cell is float f) { value = f; return true; }
            if (cell is int i) { value = i; return true; }
            // Other cell types are parsed as invariant-culture text without thousands separators,
            // so a comma decimal such as "1,5" is refused rather than read as 15.
            return double.TryParse(Convert.ToString(cell, CultureInfo.InvariantCulture),
                NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
        }
    }
}
