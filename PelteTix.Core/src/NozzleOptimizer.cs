using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PelteTix.Core
{
    /// <summary>
    /// Finds the nozzle exit diameter that gives a motor the most total impulse at one back pressure, or across a
    /// climb, by simulating the motor over a sweep of exit diameters that narrows on the best one. The ideal
    /// closed-form optimum (exit pressure equal to ambient at MEOP) is reported beside it as a reference.
    /// </summary>
    public static class NozzleOptimizer
    {
        // The first pass spans throat to well past the closed-form optimum; each later pass covers one step of the
        // pass before on either side of the best so far, at a quarter of that step.
        private const int CoarsePoints = 11;
        private const int FinePoints = 9;
        private const int PassTotal = 3;

        public sealed class OptimizeOptions
        {
            /// <summary>
            /// Back pressure (psi) the cone is sized for when no climb is given.
            /// </summary>
            public double AmbientPressurePsi { get; set; } = 14.7;

            /// <summary>
            /// Pad elevation (ft); with RampEndAltitudeFt the cone is sized across a climb, the motor's ambient altitude
            /// ramp, instead of at AmbientPressurePsi.
            /// </summary>
            public double? RampStartAltitudeFt { get; set; }
            public double? RampEndAltitudeFt { get; set; }
        }

        public sealed class OptimizeProgress
        {
            public int Pass { get; set; }
            public int PassCount { get; set; }
            public int SimulationsRun { get; set; }
            /// <summary>
            /// An estimate: passes skip diameters already simulated and any below the throat.
            /// </summary>
            public int SimulationCeiling { get; set; }
            public double BestImpulse { get; set; }
            public double BestExitDia { get; set; }
        }

        /// <summary>
        /// One simulated exit diameter (in) and its total impulse (lbf·s).
        /// </summary>
        public sealed class SweepPoint
        {
            public double ExitDia { get; set; }
            public double TotalImpulse { get; set; }
        }

        public sealed class OptimizeResult
        {
            /// <summary>
            /// True when at least the motor as designed and one sweep point were simulated; a cancelled sweep can
            /// succeed with a partial curve.
            /// </summary>
            public bool Succeeded { get; set; }
            public bool Cancelled { get; set; }
            public bool UsedRamp { get; set; }
            public string FailureMessage { get; set; }

            public double BestExitDia { get; set; }
            public double OriginalExitDia { get; set; }
            public double BestExpansionRatio { get; set; }
            public double BestImpulse { get; set; }
            /// <summary>
            /// Fractional impulse gain of the best diameter over the motor as designed (0.02 is 2%).
            /// </summary>
            public double ImpulseGain { get; set; }

            public double ClosedFormExitDia { get; set; }
            public double ClosedFormExpansionRatio { get; set; }
            public double MeopPsi { get; set; }
            /// <summary>
            /// The one back pressure of the closed form: the given ambient, or the pressure at the midpoint of the climb.
            /// </summary>
            public double AmbientPressurePsi { get; set; }
            public double Gamma { get; set; }

            /// <summary>
            /// Diameter step (in) of the last pass; 0 when the sweep stopped before refining.
            /// </summary>
            public double FineStepAchieved { get; set; }
            public double RampStartAltitudeFt { get; set; }
            public double RampEndAltitudeFt { get; set; }
            public int SimulationsRun { get; set; }

            /// <summary>
            /// Every simulated diameter, in ascending order of diameter.
            /// </summary>
            public List<SweepPoint> Points { get; } = new List<SweepPoint>();

            /// <summary>
            /// How far (in) the exit diameter can move either way from the best and still keep (1 - fraction) of
            /// the best impulse, read off the swept curve; the nearer side sets it. 0 without a curve.
            /// </summary>
            public double ToleranceBand(double fraction)
            {
                if (Points.Count < 2 || !(BestImpulse > 0))
                {
                    return 0;
                }

                double threshold = BestImpulse * (1 - fraction);
                int best = 0;
                for (int i = 1; i < Points.Count; i++)
                {
                    if (Math.Abs(Points[i].ExitDia - BestExitDia) < Math.Abs(Points[best].ExitDia - BestExitDia))
                    {
                        best = i;
                    }
                }

                // On a side where the curve never falls below the threshold, the end of the sweep bounds it.
                double lower = Points[0].ExitDia;
                for (int i = best; i > 0; i--)
                {
                    if (Points[i - 1].TotalImpulse < threshold)
                    {
                        lower = Crossing(Points[i - 1], Points[i], threshold);
                        break;
                    }
                }

                double upper = Points[Points.Count - 1].ExitDia;
                for (int i = best; i < Points.Count - 1; i++)
                {
                    if (Points[i + 1].TotalImpulse < threshold)
                    {
                        upper = Crossing(Points[i], Points[i + 1], threshold);
                        break;
                    }
                }

                return Math.Max(0, Math.Min(BestExitDia - lower, upper - BestExitDia));
            }

            private static double Crossing(SweepPoint a, SweepPoint b, double threshold)
            {
                double rise = b.TotalImpulse - a.TotalImpulse;
                if (Math.Abs(rise) < 1e-12)
                {
                    return b.ExitDia;
                }

                return a.ExitDia + (threshold - a.TotalImpulse) / rise * (b.ExitDia - a.ExitDia);
            }
        }

        /// <summary>
        /// Runs the sweep on the motor itself: its exit diameter and ambient settings are changed for the
        /// simulations and put back afterwards, and the motor is then simulated once more as it was, so its burn
        /// data describes its own nozzle again. Cancellation ends the sweep with the points simulated so far.
        /// </summary>
        public static OptimizeResult Run(Motor motor, OptimizeOptions options, IProgress<OptimizeProgress> progress, CancellationToken ct)
        {
            if (motor == null)
            {
                throw new ArgumentNullException(nameof(motor));
            }

            options = options ?? new OptimizeOptions();
            bool usedRamp = options.RampStartAltitudeFt.HasValue && options.RampEndAltitudeFt.HasValue;
            var result = new OptimizeResult
            {
                UsedRamp = usedRamp,
                RampStartAltitudeFt = options.RampStartAltitudeFt ?? 0,
                RampEndAltitudeFt = options.RampEndAltitudeFt ?? 0,
                OriginalExitDia = motor.NozzleExitDia,
                AmbientPressurePsi = usedRamp
                    ? Atmosphere.PressurePsiAtAltitudeFt((options.RampStartAltitudeFt.Value + options.RampEndAltitudeFt.Value) / 2.0)
                    : options.AmbientPressurePsi,
            };

            if (motor.GrainCount < 1)
            {
                return Failed(result, "A motor with at least one grain must be defined before its nozzle can be optimized.");
            }
            if (!(motor.NozzleDia > 0))
            {
                return Failed(result, "Nozzle throat diameter is required before the exit diameter can be optimized.");
            }
            if (!(result.AmbientPressurePsi > 0))
            {
                return Failed(result, "Ambient pressure must be greater than zero. At zero back pressure there is no optimum to find - a bigger cone is always better in a vacuum.");
            }

            double originalExit = motor.NozzleExitDia;
            bool originalRamp = motor.AmbientAltitudeRamp;
            double originalStartFt = motor.AmbientStartAltitudeFt;
            double originalEndFt = motor.AmbientEndAltitudeFt;
            motor.AmbientAltitudeRamp = false;
            double originalAmbient = motor.AmbientPressure;

            double throat = motor.NozzleDia;
            double baseline = 0;
            int simulations = 0;
            int ceiling = 1 + CoarsePoints + (PassTotal - 1) * FinePoints;
            int pass = 0;
            var points = new List<SweepPoint>();
            SweepPoint best = null;

            // False when the motor did not simulate (the failure is recorded on the result) or the sweep was
            // cancelled.
            bool Simulate(double exitDia)
            {
                if (ct.IsCancellationRequested)
                {
                    result.Cancelled = true;
                    return false;
                }

                motor.NozzleExitDia = exitDia;
                bool ok;
                try
                {
                    ok = motor.DoBurn(false, null, ct);
                }
                catch (OperationCanceledException)
                {
                    result.Cancelled = true;
                    return false;
                }

                simulations++;
                if (!ok)
                {
                    result.FailureMessage = !LicenseGate.IsLicensed()
                        ? "The simulation engine refused to run - this installation is not activated. The optimizer runs many simulations; activate PelteTix (Help > Activate) to use it."
                        : $"The motor did not simulate with a {exitDia:0.####} in exit diameter. Run it from the main window to see why.";
                    return false;
                }

                // DoBurn raises an exit narrower than the throat to the throat, so the diameter is read back.
                var point = new SweepPoint { ExitDia = motor.NozzleExitDia, TotalImpulse = motor.TotalImpulse };
                points.Add(point);
                if (best == null || point.TotalImpulse > best.TotalImpulse)
                {
                    best = point;
                }

                progress?.Report(new OptimizeProgress
                {
                    Pass = pass,
                    PassCount = PassTotal,
                    SimulationsRun = simulations,
                    SimulationCeiling = ceiling,
                    BestImpulse = best.TotalImpulse,
                    BestExitDia = best.ExitDia,
                });
                return true;
            }

            try
            {
                if (usedRamp)
                {
                    motor.AmbientAltitudeRamp = true;
                    motor.AmbientStartAltitudeFt = options.RampStartAltitudeFt.Value;
                    motor.AmbientEndAltitudeFt = options.RampEndAltitudeFt.Value;
                }
                else
                {
                    motor.AmbientPressure = options.AmbientPressurePsi;
                }

                // The motor as designed, at the back pressure being optimized for, is the reference for the gain and
                // the source of MEOP and gamma for the closed form.
                pass = 1;
                if (!Simulate(originalExit))
                {
                    return Finish(result, points, best, baseline, throat, simulations);
                }

                baseline = best.TotalImpulse;
                result.MeopPsi = motor.MEOP;
                result.Gamma = motor.AvgSpecHeatRatio;
                result.ClosedFormExpansionRatio = IdealExpansionRatio(result.Gamma, result.MeopPsi, result.AmbientPressurePsi);
                result.ClosedFormExitDia = throat * Math.Sqrt(result.ClosedFormExpansionRatio);

                double lower = throat;
                double upper = Math.Max(Math.Max(result.ClosedFormExitDia * 1.5, best.ExitDia * 1.25), throat * 1.5);
                double step = (upper - lower) / (CoarsePoints - 1);
                var grid = new List<double>();
                for (int i = 0; i < CoarsePoints; i++)
                {
                    grid.Add(lower + i * step);
                }

                for (pass = 1; pass <= PassTotal; pass++)
                {
                    if (pass > 1)
                    {
                        double centre = best.ExitDia;
                        double span = step;
                        step = 2 * span / (FinePoints - 1);
                        grid.Clear();
                        for (int i = 0; i < FinePoints; i++)
                        {
                            grid.Add(centre - span + i * step);
                        }
                    }

                    foreach (double exitDia in grid)
                    {
                        if (exitDia < lower - 1e-12 || points.Any(p => Math.Abs(p.ExitDia - exitDia) < 1e-9))
                        {
                            continue;
                        }

                        if (!Simulate(exitDia))
                        {
                            return Finish(result, points, best, baseline, throat, simulations);
                        }
                    }

                    result.FineStepAchieved = pass > 1 ? step : 0;
                }

                return Finish(result, points, best, baseline, throat, simulations);
            }
            finally
            {
                motor.NozzleExitDia = originalExit;
                motor.AmbientAltitudeRamp = originalRamp;
                motor.AmbientStartAltitudeFt = originalStartFt;
                motor.AmbientEndAltitudeFt = originalEndFt;
                motor.AmbientPressure = originalAmbient;
                if (points.Count > 0)
                {
                    motor.DoBurn(false, null, CancellationToken.None);
                }
            }
        }

        private static OptimizeResult Finish(OptimizeResult result, List<SweepPoint> points, SweepPoint best, double baseline,
            double throat, int simulations)
        {
            result.SimulationsRun = simulations;
            result.Points.AddRange(points.OrderBy(p => p.ExitDia));
            if (best != null)
            {
                result.BestExitDia = best.ExitDia;
                result.BestImpulse = best.TotalImpulse;
                result.BestExpansionRatio = Math.Pow(best.ExitDia / throat, 2);
                result.ImpulseGain = baseline > 0 ? (best.TotalImpulse - baseline) / baseline : 0;
            }

            // The motor as designed plus at least one other diameter make a curve worth showing.
            result.Succeeded = result.FailureMessage == null && points.Count > 1;
            if (!result.Succeeded && result.FailureMessage == null)
            {
                result.FailureMessage = "The sweep was stopped before any exit diameter besides the current one was simulated.";
            }

            return result;
        }

        private static OptimizeResult Failed(OptimizeResult result, string message)
        {
            result.Succeeded = false;
            result.FailureMessage = message;
            return result;
        }

        /// <summary>
        /// Isentropic area ratio whose exit pressure equals ambient at the given chamber pressure; 1 when the
        /// chamber cannot reach a supersonic exit against that ambient (or gamma is not above 1).
        /// </summary>
        internal static double IdealExpansionRatio(double gamma, double chamberPsi, double ambientPsi)
        {
            if (!(gamma > 1) || !(chamberPsi > 0) || !(ambientPsi > 0))
            {
                return 1;
            }

            double pressureRatio = ambientPsi / chamberPsi;
            double criticalRatio = Math.Pow(2 / (gamma + 1), gamma / (gamma - 1));
            if (pressureRatio >= criticalRatio)
            {
                return 1;
            }

            // 1/ε = ((γ+1)/2)^(1/(γ-1)) · (pe/pc)^(1/γ) · sqrt((γ+1)/(γ-1) · (1 - (pe/pc)^((γ-1)/γ)))
            double inverse = Math.Pow((gamma + 1) / 2, 1 / (gamma - 1)) * Math.Pow(pressureRatio, 1 / gamma)
                             * Math.Sqrt((gamma + 1) / (gamma - 1) * (1 - Math.Pow(pressureRatio, (gamma - 1) / gamma)));
            return 1 / inverse;
        }
    }
}
