using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PelteTix.Core;

/// <summary>
/// The saving layer for measured burn-rate points. Each point is one firing: a chamber
/// pressure, a burn rate, and a record of where it came from. A propellant builds up a
/// table of firings that can be refit later, instead of a single fitted (a, n) pair that
/// throws the individual firings away once it has been derived.
/// </summary>
public static class BurnRateData
{
    /// <summary>Two points whose pressure and rate both agree within this fraction are treated as
    /// the same firing recorded twice - 2% is about what a single firing's own reproducibility
    /// amounts to, so anything that close is indistinguishable from a data-entry duplicate rather
    /// than a genuinely new point.</summary>
    public const double ValueTolerance = 0.02;

    /// <summary>How close, as a fraction, the pressures of two firings at the same throat
    /// diameter must be to count as a replicate of each other in the replicate check
    /// below.</summary>
    public const double ReplicatePressureTolerance = 0.10;

    /// <summary>A tiny epsilon for comparing throat diameters - two firings at "the same throat"
    /// are normally written out identically, so this guards only against float noise.</summary>
    public const double ThroatTolerance = 1e-06;

    /// <summary>The minimum ratio between the lowest and highest pressure among the fittable points
    /// before a fit is willing to be more than provisional - two points at 1.0 MPa and 1.1 MPa is
    /// not a measurement of the pressure exponent, it is two firings that happen to be near each
    /// other, and a least-squares line through them will look just as exact as one through two
    /// genuinely distinct pressures. Twice is a judgement, not a theorem - the point is that
    /// *some* minimum exists at all, not that this exact number is right for every
    /// propellant.</summary>
    public const double MinimumPressureRatioForFit = 2.0;

    /// <summary>
    /// How an incoming point relates to what is already in the table, checked before
    /// anything is written down.
    /// </summary>
    public static DuplicateCheckResult CheckForDuplicate(IEnumerable<BurnRateDataPoint> existing,
                                                         BurnRateDataPoint candidate)
    {
        if (existing == null || candidate == null) return DuplicateCheckResult.None();

        // Null entries in the existing table are dropped up front so none of the three checks
        // below has to guard against them.
        var existingList = existing.Where(p => p != null).ToList();
        if (existingList.Count == 0) return DuplicateCheckResult.None();

        // The checks run strongest first: a provenance match wins over a value match, which wins
        // over a same-throat replicate, so a caller only ever sees the most serious relation.
        var sameProvenance = existingList.FirstOrDefault(p =>
            SameText(p.Source, candidate.Source) && SameText(p.Motor, candidate.Motor)
            && !string.IsNullOrWhiteSpace(candidate.Source)); // an empty Source is not a name two points can share - treat them as unrelated
        if (sameProvenance != null)
            return new DuplicateCheckResult
            {
                Kind = DuplicateKind.ExactProvenance,
                Existing = sameProvenance,
                Message = $"This propellant already has a point from firing '{Describe(candidate.Source)}'"
                          + (string.IsNullOrWhiteSpace(candidate.Motor) ? "" : $" in {candidate.Motor}")
                          + $" - {sameProvenance}. Replace it to re-derive under corrected geometry or a different "
                          + "burn-time convention, or cancel. Add it a second time only if these really are two "
                          + "separate firings that happen to share a name.",
            };

        // Both pressure and rate must agree. For example 5.00 MPa against 5.08 MPa differs by
        // 0.08/5.08, about 1.6%, which is inside the 2% tolerance, so the pair counts as
        // near-identical only if the rates also agree.
        var nearIdentical = existingList.FirstOrDefault(p =>
            WithinFraction(p.Pressure, candidate.Pressure, ValueTolerance)
            && WithinFraction(p.Rate, candidate.Rate, ValueTolerance));
        if (nearIdentical != null)
            return new DuplicateCheckResult
            {
                Kind = DuplicateKind.NearIdenticalValues,
                Existing = nearIdentical,
                Message = $"You already have a nearly identical point - {nearIdentical}. If this is a separate "
                          + "firing, adding it is fine and tightens the estimate at that pressure. If it is the "
                          + "same data imported under another name, cancel.",
            };

        // A candidate without a throat diameter (0 or less) never counts as a replicate, because
        // every unrecorded throat would otherwise match every other one.
        var replicate = existingList.FirstOrDefault(p =>
            candidate.ThroatDia > 0
            && Math.Abs(p.ThroatDia - candidate.ThroatDia) <= ThroatTolerance
            && WithinFraction(p.Pressure, candidate.Pressure, ReplicatePressureTolerance));
        if (replicate != null)
            return new DuplicateCheckResult
            {
                Kind = DuplicateKind.SameThroatReplicate,
                Existing = replicate,
                Message = $"Another firing at this throat diameter sits at a similar pressure ({replicate}). "
                          + "That improves confidence in the rate there, but does not help constrain n - for that, "
                          + "add a firing at a distinctly different chamber pressure.",
            };

        // None means the point relates to nothing stored. A null table or null candidate also ends
        // here, as no relation at all.
        return DuplicateCheckResult.None();
    }

    /// <summary>
    /// Add each incoming point to the destination table, skipping any that are exact
    /// duplicates (same non-empty Source + Motor) or near-identical in value - returns what
    /// was actually added and what was skipped, so a caller can report that honestly.
    /// </summary>
    public static MergeResult Merge(List<BurnRateDataPoint> destination, IEnumerable<BurnRateDataPoint> incoming)
    {
        var result = new MergeResult();
        if (destination == null || incoming == null) return result;

        foreach (var candidate in incoming)
        {
            // Points with unusable values are dropped without being recorded in any of the result
            // lists, so they never show up in what is reported.
            if (candidate == null || !candidate.HasUsableValues) continue;

            // Checking against the live destination means two matching points in the same incoming
            // batch also catch each other: the second is compared with the first once that one has
            // been added.
            DuplicateCheckResult duplicate = CheckForDuplicate(destination, candidate);
            if (duplicate.Kind == DuplicateKind.ExactProvenance)
            {
                result.AlreadyPresent.Add(candidate);
            }
            else if (duplicate.Kind == DuplicateKind.NearIdenticalValues)
            {
                result.SkippedAsNearDuplicate.Add(candidate);
            }
            else
            {
                // A clone is stored, so later edits to the incoming objects do not reach the
                // destination table. Added holds the stored copies, not the originals.
                var added = candidate.Clone();
                destination.Add(added);
                result.Added.Add(added);
            }
        }
        return result;
    }

    public sealed class MergeResult
    {
        /// <summary>
        /// Only additions count as a change. Skipped points leave the table exactly as it was.
        /// </summary>
        public bool ChangedAnything => Added.Count > 0;

        /// <summary>Worth telling the user about at all - something was added, or incoming points
        /// were skipped as near-duplicates of ones already stored.</summary>
        public bool WorthTelling => Added.Count > 0 || SkippedAsNearDuplicate.Count > 0;
        public List<BurnRateDataPoint> Added { get; } = new();
        public List<BurnRateDataPoint> AlreadyPresent { get; } = new();

        /// <summary>Near-identical values under a different/blank Source+Motor pairing - see
        /// <see cref="CheckForDuplicate"/>. A caller that wants to surface this for review (rather
        /// than silently drop it) can present exactly this list instead of the count.</summary>
        public List<BurnRateDataPoint> SkippedAsNearDuplicate { get; } = new();
    }

    /// <summary>
    /// Every point in <paramref name="points"/> that would actually enter a fit - included
    /// and with usable values - in arbitrary (stored) order.
    /// </summary>
    public static List<BurnRateDataPoint> Fittable(IEnumerable<BurnRateDataPoint> points) =>
        (points ?? Enumerable.Empty<BurnRateDataPoint>()).Where(p => p != null && p.Include && p.HasUsableValues).ToList();

    /// <summary>
    /// The ratio between the highest and lowest pressure among the fittable points - the
    /// single number that decides whether the pressure exponent is actually determined by
    /// the data or merely extrapolated after the fact. 0 with fewer than two fittable
    /// points.
    /// </summary>
    public static double PressureSpanRatio(IEnumerable<BurnRateDataPoint> points)
    {
        var list = Fittable(points);
        // With fewer than two points there is no span, and the 0 is lower than any real ratio.
        if (list.Count < 2) return 0;
        double lo = list.Min(p => p.Pressure), hi = list.Max(p => p.Pressure);
        // A non-positive lowest pressure would make the ratio meaningless, so 0 is returned
        // instead of a division by zero or a negative value.
        return lo > 0 ? hi / lo : 0;
    }

    /// <summary>
    /// A short plain-English statement of how far from determined a fit over
    /// <paramref name="points"/> is - null when there is nothing to say, because the data
    /// genuinely is decent (three or more fittable points spanning at least
    /// <see cref="MinimumPressureRatioForFit"/> in pressure).
    /// </summary>
    public static string DescribeFitReadiness(IEnumerable<BurnRateDataPoint> points)
    {
        var list = Fittable(points);
        if (list.Count == 0)
            return "No measured points yet. Characterize a static firing and add its result to build up a data set.";

        if (list.Count == 1)
            return "One measured point (" + list[0] + "). Fitting a and n needs at least two firings at "
                   + "distinctly different chamber pressures - one firing pins down the rate at its own "
                   + "operating pressure, but says nothing about the exponent.";

        double ratio = PressureSpanRatio(list);
        // With exactly two points the span is never checked, so two points close together in
        // pressure still get only the provisional message.
        if (list.Count == 2)
            return "Two points give an exact solve with no residual left over, so there is no way to tell a good "
                   + "fit from a bad one. Treat the result as provisional until there is a third.";

        // For example 1.0 MPa to 1.8 MPa gives a ratio of 1.8, below 2.0, so even ten firings in
        // that band produce this message.
        if (ratio < MinimumPressureRatioForFit)
            return $"All {list.Count} points sit within a {ratio.ToString("0.##", CultureInfo.InvariantCulture)}x "
                   + "pressure range, which is too narrow to determine the exponent reliably however many firings "
                   + "there are. Add a firing at a distinctly different chamber pressure to widen it - changing "
                   + "the throat diameter is the usual way to get one.";

        return null;
    }

    /// <summary>
    /// How many distinct throat diameters the fittable points cover; points without a
    /// throat diameter are not counted.
    /// </summary>
    public static int DistinctThroatCount(IEnumerable<BurnRateDataPoint> points)
    {
        var throats = new List<double>();
        foreach (var p in Fittable(points))
        {
            // Points without a throat diameter are left out here, so they do not count as a
            // distinct throat of their own.
            if (p.ThroatDia <= 0) continue;
            // The list is scanned linearly with a tolerance rather than by hashing, because
            // hashing doubles would split values that differ only by float noise.
            if (throats.Any(t => Math.Abs(t - p.ThroatDia) <= ThroatTolerance)) continue;
            throats.Add(p.ThroatDia);
        }
        return throats.Count;
    }

    public static Characterization.BurnRateFitResult FitStoredPoints(IEnumerable<BurnRateDataPoint> points)
    {
        var fittable = Fittable(points);
        // Readiness is computed once, here, and serves both as the failure text below two points
        // and as a caveat after a successful fit.
        string readiness = DescribeFitReadiness(fittable);

        if (fittable.Count < 2)
            return new Characterization.BurnRateFitResult
            {
                PointsUsed = fittable.Count,
                PointsAvailable = (points ?? Enumerable.Empty<BurnRateDataPoint>()).Count(p => p != null),
                FailureMessage = readiness,
            };

        // The available count includes excluded and unusable points, so the result can report how
        // many points the fit left out.
        var fit = Characterization.FitBurnRate(
            fittable.Select(p => (p.Pressure, p.Rate)).ToList(),
            (points ?? Enumerable.Empty<BurnRateDataPoint>()).Count(p => p != null));

        if (!fit.Succeeded)
            return fit;

        // Caveats are collected into one list so that none of them overwrites another.
        var caveats = new List<string>();
        if (fit.Caveat != null)
            caveats.Add(fit.Caveat);

        // A blank Method is read as WebAverage, the same default a fresh or loaded point carries,
        // so a blank entry and an explicit one count as a single method.
        var methods = fittable
            .Select(p => string.IsNullOrWhiteSpace(p.Method) ? "WebAverage" : p.Method.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (methods.Count > 1)
            caveats.Add("These points were derived in more than one way ("
                        + string.Join(", ", methods) + "), which mixes measurements of differing accuracy "
                        + "inside one regression.");

        // With two points only this short sentence is added, not the full readiness text, which
        // would repeat the longer two-point explanation.
        if (fittable.Count == 2)
            caveats.Add("Treat the result as provisional until there is a third.");
        else if (readiness != null && !caveats.Any(c => c.Contains("pressure range")))
            caveats.Add(readiness);

        fit.Caveat = caveats.Count == 0 ? null : string.Join(" ", caveats);
        return fit;
    }

    private static string Describe(string s) => string.IsNullOrWhiteSpace(s) ? "(unnamed)" : s.Trim();

    private static bool SameText(string a, string b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    private static bool WithinFraction(double a, double b, double tolerance)
    {
        if (a <= 0 || b <= 0) return false;
        // Dividing by the larger value makes the test symmetric. Zero or negative values never
        // match, so blank points are not treated as duplicates of each other.
        return Math.Abs(a - b) / Math.Max(a, b) <= tolerance;
    }
}
