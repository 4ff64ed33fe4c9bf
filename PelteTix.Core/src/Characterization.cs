using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading;

namespace PelteTix.Core
{
    /// <summary>
    /// Characterizes a propellant from motor test data. Candidate burn-rate laws
    /// (Vieille's law, r = a·P^n) are simulated on the motor and compared against a real test
    /// firing. The search looks for the coefficients whose predicted trace best matches the
    /// test data. Burn time, peak pressure, average pressure and impulse are all compared, and
    /// burn time carries the largest default weight.
    /// </summary>
    public static class Characterization
    {
        /// <summary>
        /// Row indices into the motor's BurnData array. Time and chamber pressure feed the
        /// candidate trace, and rows 10 and 15 feed the burn-rate regression.
        /// </summary>
        private const int BurnDataTime = 0;
        private const int BurnDataPressure = 2;
        private const int BurnDataRegressionPressure = 10;
        private const int BurnDataBurnRate = 15;

        /// <summary>
        /// The a and n grids are inclusive ranges walked in fixed steps. StepCount turns each range
        /// into a point count. With the defaults, a takes 4 values (0.008, 0.018, 0.028, 0.038) and
        /// n takes 9 (0.20 to 0.60).
        /// </summary>
        public sealed class CharacterizeOptions
        {
            public BurnTimeConvention BurnTime { get; set; }
            public double AStart { get; set; } = 0.008;
            public double AEnd { get; set; } = 0.040;
            public double AStep { get; set; } = 0.010;
            public double NStart { get; set; } = 0.20;
            public double NEnd { get; set; } = 0.60;
            public double NStep { get; set; } = 0.05;

            /// <summary>
            /// Number of additional refinement passes centred on the best coarse candidate.
            /// </summary>
            public int RefinementPasses { get; set; } = 1;
            /// <summary>
            /// Divisor applied to the a and n search steps on each refinement pass.
            /// </summary>
            public double RefinementFactor { get; set; } = 10.0;

            /// <summary>
            /// Lower bound on the burn-rate coefficient a when a refinement pass recentres the
            /// search around the best candidate.
            /// </summary>
            public double AFloor { get; set; } = 0.001;
            /// <summary>
            /// Lower bound on the pressure exponent n, for the same reason as AFloor.
            /// </summary>
            public double NFloor { get; set; } = 0.05;

            /// <summary>
            /// Candidates whose simulation burns longer than this are not scored. A slow-burning
            /// candidate's long tail-off can still yield a plausible-looking burn end far out, which
            /// would describe the decay of a burn that barely happened rather than a real fit.
            /// </summary>
            public double MaxBurnTimeSeconds { get; set; } = 100.0;

            /// <summary>
            /// Once a candidate simulation burns past MaxBurnTimeSeconds (or the engine gives up on
            /// it), the search jumps this many a-steps ahead rather than advancing one a-step at a
            /// time, so a long run of too-slow-burning candidates stays bounded.
            /// </summary>
            public int SkipAheadSteps { get; set; } = 4;

            /// <summary>
            /// Relative weight given to peak-pressure error in the fit score. Burn time carries
            /// the largest default weight, because peak and average pressure alone can land close
            /// while the burn time is still wrong. The defaults total 1.0 across all four weights.
            /// </summary>
            public double WeightPeakPressure { get; set; } = 0.10;
            /// <summary>Relative weight given to average (impulse-per-second) pressure error.</summary>
            public double WeightAvgPressure { get; set; } = 0.05;
            /// <summary>Relative weight given to burn-time error.</summary>
            public double WeightBurnTime { get; set; } = 0.65;
            /// <summary>Relative weight given to total impulse error.</summary>
            public double WeightImpulse { get; set; } = 0.20;

            /// <summary>
            /// Threshold fraction used by the custom burn-time convention.
            /// </summary>
            public double BurnTimeCustomFraction { get; set; } = 0.05;
            /// <summary>
            /// When true, the best candidate found is applied to the motor's grains once the
            /// search finishes.
            /// </summary>
            public bool ApplyBestOnCompletion { get; set; } = true;
        }

        /// <summary>
        /// Features extracted from the measured test data trace itself - what every candidate
        /// simulation is being compared against.
        /// </summary>
        public sealed class TestDataFeatures
        {
            public double PeakPressure { get; set; }
            /// <summary>
            /// Impulse averaged over the burn window.
            /// </summary>
            public double AveragePressure { get; set; }
            public double Impulse { get; set; }
            public double BurnTime { get; set; }
            public double StartTime { get; set; }
            public double EndTime { get; set; }
            public int PointCount { get; set; }
            /// <summary>
            /// False means no burn window could be detected using the currently selected
            /// convention (e.g. custom threshold too strict); falls back to the raw
            /// first-to-last-point span so the search can still proceed.
            /// </summary>
            public bool BurnWindowDetected { get; set; }
            /// <summary>
            /// Detected burn window's duration as a fraction of the whole trace's first-to-last
            /// point span, for a detected window.
            /// </summary>
            public double WindowFractionOfTrace { get; set; } = 1.0;
        }

        /// <summary>
        /// Reads every row of a test-data table, validates it, and extracts features comparable
        /// against a simulation run - peak pressure, average pressure (impulse per second),
        /// impulse and burn time. The burn window is detected with the selected convention; when
        /// none can be detected the whole trace's first-to-last span is used.
        /// </summary>
        public static bool TryExtractTestDataFeatures(
            DataTable testData,
            out TestDataFeatures features,
            out string error,
            BurnTimeConvention convention = BurnTimeConvention.BisectedTailOff,
            double customFraction = 0.05)
        {
            // Both outs are assigned first so that every early return leaves them in a defined
            // state.
            features = null;
            error = null;

            // At least two rows are needed to form even one time interval for the trapezoidal
            // impulse.
            if (testData == null || testData.Rows.Count < 2)
            {
                error = "No test data set with at least two data points is selected.";
                return false;
            }

            // Every row is checked before anything is extracted. Errors accumulate so that a
            // single failure message lists every bad cell, rather than stopping at the first one.
            int n = testData.Rows.Count;
            var errors = new List<string>();
            var samples = new List<(double Time, double Pressure)>(n);
            double peak = 0.0;
            double fullTraceSum = 0.0;
            double fullTraceImpulse = 0.0;
            double previousPressure = 0.0;
            bool previousPressureGood = false;
            double previousTime = 0.0;
            // This flag turns true once any row's time has parsed. previousTime then holds the
            // last time that parsed, so a row with a bad time is skipped over and the next good
            // time is checked against the one before it.
            bool levelPhaseStarted = false;
            for (int i = 0; i < n; i++)
            {
                bool pressureGood = TryReadCell(testData.Rows[i]["Pressure"], out double pressure);
                if (!pressureGood)
                {
                    errors.Add($"Row {i + 1}: pressure value '{testData.Rows[i]["Pressure"]}' is not numeric.");
                }
                else
                {
                    // fullTraceSum is used only when the trace span is not positive. In that case
                    // the fallback average is a plain mean of the samples.
                    fullTraceSum += pressure;
                    if (pressure > peak)
                    {
                        peak = pressure;
                    }
                    if (pressure < 0)
                    {
                        errors.Add($"Row {i + 1}: pressure value {pressure.ToString("G17", CultureInfo.InvariantCulture)} is negative.");
                    }
                }

                if (!TryReadCell(testData.Rows[i]["Time"], out double time))
                {
                    errors.Add($"Row {i + 1}: time value '{testData.Rows[i]["Time"]}' is not numeric.");
                }
                else
                {
                    if (i > 0)
                    {
                        // When row 0's time did not parse, there is nothing to check later rows
                        // against, so each later row reports its own error.
                        if (!levelPhaseStarted)
                        {
                            errors.Add($"Row {i + 1}: time sequence is invalid because the previous row's time could not be read.");
                        }
                        else
                        {
                            double dt = time - previousTime;
                            // Times must strictly increase. A zero or negative dt would make the
                            // trapezoid zero or negative and would break burn-window detection.
                            if (dt <= 0)
                            {
                                errors.Add($"Row {i + 1}: time value {time.ToString("G17", CultureInfo.InvariantCulture)} does not increase from the previous row's {previousTime.ToString("G17", CultureInfo.InvariantCulture)}.");
                            }
                            else
                            {
                                if (pressureGood && previousPressureGood)
                                {
                                    // Trapezoid rule. For example, 100 and 200 psi over 0.1 s adds
                                    // 15 psi·s.
                                    fullTraceImpulse += (pressure + previousPressure) / 2.0 * dt;
                                }
                                else
                                {
                                    errors.Add($"Row {i + 1}: pressure values are missing or invalid, so impulse cannot be computed for this interval.");
                                }
                            }
                        }
                    }

                    // Only rows whose time and pressure both parsed reach the burn-window
                    // detector. Any error still makes the method return before samples is used.
                    if (pressureGood)
                    {
                        samples.Add((time, pressure));
                    }

                    previousTime = time;
                    levelPhaseStarted = true;
                }

                previousPressureGood = pressureGood;
                if (pressureGood)
                {
                    previousPressure = pressure;
                }
            }

            if (errors.Count > 0)
            {
                error = "Test data contains invalid values:"
                        + Environment.NewLine + Environment.NewLine
                        + string.Join(Environment.NewLine, errors);
                return false;
            }

            // These reads cannot fail here, because every row's time already parsed or the method
            // would have returned.
            TryReadCell(testData.Rows[0]["Time"], out double rawStartTime);
            TryReadCell(testData.Rows[n - 1]["Time"], out double rawEndTime);
            double fullTraceBurnTime = rawEndTime - rawStartTime;

            TestDataFeatures candidate;
            // A window of zero length is treated as no detection, so the whole-trace fallback is
            // used instead.
            if (BurnRateDatum.TryFindBurnWindow(samples, convention, customFraction,
                    out BurnWindow window, out string windowReason)
                && window.BurnTime > 0)
            {
                candidate = new TestDataFeatures
                {
                    PeakPressure = window.PeakPressure,
                    AveragePressure = window.MeanPressure,
                    Impulse = window.Impulse,
                    BurnTime = window.BurnTime,
                    StartTime = window.StartTime,
                    EndTime = window.EndTime,
                    PointCount = window.SampleCount,
                    BurnWindowDetected = true,
                    WindowFractionOfTrace = fullTraceBurnTime > 0
                        ? window.BurnTime / fullTraceBurnTime : 1.0
                };
            }
            else
            {
                // Fallback: the whole trace's first-to-last span.
                candidate = new TestDataFeatures
                {
                    PeakPressure = peak,
                    AveragePressure = fullTraceBurnTime > 0 ? fullTraceImpulse / fullTraceBurnTime : fullTraceSum / n,
                    Impulse = fullTraceImpulse,
                    BurnTime = fullTraceBurnTime,
                    StartTime = rawStartTime,
                    EndTime = rawEndTime,
                    PointCount = n,
                    BurnWindowDetected = false,
                    WindowFractionOfTrace = 1.0
                };
            }

            // Score divides by each of these four test values, so each one must be strictly
            // positive. A zero would produce infinite or NaN scores.
            if (candidate.PeakPressure <= 0 || candidate.AveragePressure <= 0
                || candidate.BurnTime <= 0 || candidate.Impulse <= 0)
            {
                error = "Test data has zero or negative peak/average pressure, burn time, or impulse, so there is nothing to fit against.";
                if (candidate.BurnTime <= 0)
                {
                    error += Environment.NewLine + "Cause: the time span from the first to the last data point is zero or negative.";
                }
                else if (candidate.Impulse <= 0)
                {
                    error += Environment.NewLine + "Cause: the computed impulse is zero or negative, which usually means the pressure values or time steps are not producing a positive area under the curve.";
                }

                return false;
            }

            // Reject a peak pressure that is not physically plausible, whichever path produced it.
            if (!BurnRateDatum.PeakPressureIsPlausible(candidate.PeakPressure, out string implausiblePressureReason))
            {
                error = implausiblePressureReason;
                return false;
            }

            features = candidate;
            return true;
        }

        /// <summary>
        /// Runs the search. When a candidate was found and ApplyBestOnCompletion is set, the best
        /// a/n are applied to the motor's grains on return; when no candidate could be simulated
        /// at all, the grains' ballistic overrides are cleared.
        /// </summary>
        public static CharacterizeResult Run(
            Motor motor,
            DataTable testData,
            double cstar,
            double density,
            CharacterizeOptions options = null,
            IProgress<CharacterizeProgress> progress = null,
            CancellationToken ct = default)
        {
            if (motor == null)
            {
                throw new ArgumentNullException(nameof(motor));
            }

            // A null options argument means the defaults are used, both here and in Score.
            options = options ?? new CharacterizeOptions();

            if (motor.GrainCount < 1)
            {
                return Failed("A motor with at least one grain must be defined before a propellant can be characterized.");
            }

            // C* and density come from the propellant this run is based on.
            if (cstar <= 0)
            {
                return Failed("C* must be a positive value. The propellant this run is based on is missing C* - set it on the Propellant tab first.");
            }
            if (density <= 0)
            {
                return Failed("Density must be a positive value.");
            }

            if (!TryExtractTestDataFeatures(testData, out TestDataFeatures testFeatures, out string featureError,
                    options.BurnTime, options.BurnTimeCustomFraction))
            {
                return Failed(featureError);
            }

            // This is set before the search runs, so it stays on the motor even when the search is
            // cancelled or finds nothing.
            motor.TestDataName = testData.TableName;

            // bestScore starts at double.MaxValue, which means no candidate has been scored yet.
            // foundCandidate tests for exactly that value later.
            double bestA = 0.0, bestN = 0.0;
            double bestScore = double.MaxValue;
            TestDataFeatures bestSim = null;
            int simulationsRun = 0;
            bool cancelled = false;
            string failureMessage = null;

            double aStart = options.AStart, aEnd = options.AEnd, aStep = options.AStep;
            double nStart = options.NStart, nEnd = options.NEnd, nStep = options.NStep;
            // Negative RefinementPasses values are clamped, so there is always at least the coarse
            // pass.
            int passCount = 1 + Math.Max(0, options.RefinementPasses);

            for (int pass = 1; pass <= passCount && failureMessage == null && !cancelled; pass++)
            {
                if (pass > 1)
                {
                    // Each refinement pass spans from one old step below the best value to two old
                    // steps above it, and only then shrinks the step. With the defaults and a best
                    // a of 0.028, a runs from 0.018 to 0.048 in steps of 0.001, giving 31 values.
                    // The floors keep a and n from going to zero or below.
                    aStart = Math.Max(options.AFloor, bestA - aStep);
                    aEnd = bestA + aStep * 2.0;
                    nStart = Math.Max(options.NFloor, bestN - nStep);
                    nEnd = bestN + nStep * 2.0;
                    aStep /= options.RefinementFactor;
                    nStep /= options.RefinementFactor;
                }

                // At least 1 for any range, so every pass tries something. A zero or negative
                // step, or an inverted range, collapses to the start value alone.
                int aCount = StepCount(aStart, aEnd, aStep);
                int nCount = StepCount(nStart, nEnd, nStep);
                // This is an upper bound for progress reporting only. Early exits from a row and
                // skip-ahead jumps mean fewer candidates are usually tried.
                int passCandidateCeiling = aCount * nCount;
                int passCandidatesTried = 0;

                for (int ai = 0; ai < aCount && failureMessage == null && !cancelled; ai++)
                {
                    double a = aStart + ai * aStep;
                    // This holds the previous score in this a-row, not the best one. The row stops
                    // as soon as one step makes the score worse.
                    double ceilingForThisA = double.MaxValue;
                    for (int ni = 0; ni < nCount; ni++)
                    {
                        // Cancellation is checked before each candidate, and the token is also
                        // passed into DoBurn. A cancelled run keeps the best candidate found so
                        // far.
                        if (ct.IsCancellationRequested)
                        {
                            cancelled = true;
                            break;
                        }
                        double n = nStart + ni * nStep;
                        // Each candidate overwrites the a/n overrides on every grain. When the
                        // search ends, the grains therefore hold whichever candidate ran last,
                        // unless the best fit is reapplied or the overrides are cleared below.
                        ApplyCandidate(motor, a, n, cstar, density);
                        bool burned;
                        try
                        {
                            burned = motor.DoBurn(bTestData: true, oProgress: null, ct: ct);
                        }
                        catch (OperationCanceledException)
                        {
                            cancelled = true;
                            break;
                        }

                        if (!burned)
                        {
                            // The engine gave up on this candidate. Unless that is a license
                            // refusal, the candidate is skipped and the search jumps ahead in a:
                            // the rest of this a-row shares the same slow-burning a, so
                            // simulating it would be wasted work.
                            if (!SimulationRefusedByLicense())
                            {
                                if (progress != null)
                                {
                                    progress.Report(new CharacterizeProgress
                                    {
                                        A = a,
                                        N = n,
                                        BestA = bestA,
                                        BestN = bestN,
                                        BestScore = bestScore,
                                        Pass = pass,
                                        PassCount = passCount,
                                        SimulationsRun = simulationsRun,
                                        PassCandidateCeiling = passCandidateCeiling,
                                        PassCandidatesTried = passCandidatesTried,
                                        Message = $"a={a:G4} n={n:G4} ran past the engine's maximum burn time - skipping ahead in a"
                                    });
                                }

                                // SkipAheadIn returns an index, and the for loop's ai++ then moves
                                // one past it. The result never goes beyond the last a-row.
                                ai = SkipAheadIn(ai, aCount, options.SkipAheadSteps);
                                break;
                            }

                            // Without a license the engine refuses every candidate, which would
                            // otherwise look like the whole grid timing out.
                            failureMessage = "The simulation engine refused to run - this installation is not activated and the trial simulation limit for this session has been reached. Characterization runs many simulations; activate PelteTix (Help > Activate) to use it.";
                            break;
                        }

                        // These counters are incremented only for simulations that completed.
                        // Refused runs and runs the engine gave up on are not counted.
                        simulationsRun++;
                        passCandidatesTried++;
                        TestDataFeatures simFeatures = MeasureSimulation(motor, testFeatures, options);

                        // The run completed but never came close to a real burn - see
                        // CharacterizeOptions.MaxBurnTimeSeconds for why it is not scored.
                        if (simFeatures.BurnTime > options.MaxBurnTimeSeconds)
                        {
                            if (progress != null)
                            {
                                progress.Report(new CharacterizeProgress
                                {
                                    A = a,
                                    N = n,
                                    BestA = bestA,
                                    BestN = bestN,
                                    BestScore = bestScore,
                                    Pass = pass,
                                    PassCount = passCount,
                                    SimulationsRun = simulationsRun,
                                    PassCandidateCeiling = passCandidateCeiling,
                                    PassCandidatesTried = passCandidatesTried,
                                    Message = $"Burn time {simFeatures.BurnTime:F1}s exceeds the {options.MaxBurnTimeSeconds:F0}s limit - " +
                                              $"skipping ahead in a"
                                });
                            }

                            ai = SkipAheadIn(ai, aCount, options.SkipAheadSteps);
                            break;
                        }

                        // Lower is better, and 0 means every feature matches the test data
                        // exactly.
                        double score = Score(simFeatures, testFeatures, options);
                        // The comparison is strict, so on a tie the earlier candidate (smaller a,
                        // then smaller n) stays the best.
                        bool isNewBest = score < bestScore;
                        if (isNewBest)
                        {
                            bestA = a;
                            bestN = n;
                            bestScore = score;
                            bestSim = simFeatures;
                        }

                        if (progress != null)
                        {
                            progress.Report(new CharacterizeProgress
                            {
                                A = a,
                                N = n,
                                Score = score,
                                BestA = bestA,
                                BestN = bestN,
                                BestScore = bestScore,
                                IsNewBest = isNewBest,
                                Pass = pass,
                                PassCount = passCount,
                                SimulationsRun = simulationsRun,
                                PassCandidateCeiling = passCandidateCeiling,
                                PassCandidatesTried = passCandidatesTried
                            });
                        }

                        // Score tends to fall and then rise as n moves across a given a's ridge;
                        // stopping once the score stops improving lets each a-row end early
                        // rather than always running the full n grid.
                        if (score > ceilingForThisA)
                        {
                            break;
                        }
                        ceilingForThisA = score;
                    }
                }
            }

            // This is true only if at least one candidate reached scoring.
            bool foundCandidate = bestScore < double.MaxValue;
            if (options.ApplyBestOnCompletion && foundCandidate)
            {
                // The best a/n are reapplied because the grains currently hold the last candidate
                // that was tried, not the best one.
                ApplyCandidate(motor, bestA, bestN, cstar, density);
            }
            else if (!foundCandidate)
            {
                // No candidate could be simulated at all - clear the overrides the search set.
                foreach (Grain g in motor.GrainCollection)
                {
                    g.ClearBallisticOverrides();
                }
            }

            return new CharacterizeResult
            {
                Succeeded = foundCandidate && failureMessage == null,
                Cancelled = cancelled,
                FailureMessage = failureMessage ?? (foundCandidate ? null : "No candidate could be simulated, so there is no fit to report."),
                A = bestA,
                N = bestN,
                Score = foundCandidate ? bestScore : 0.0,
                Warning = foundCandidate ? PlausibilityWarning(bestSim, testFeatures) : null,
                SimulationsRun = simulationsRun,
                Features = testFeatures
            };
        }

        // How far past the test trace's peak pressure the best candidate may peak before the fit
        // is flagged with a warning. Below, a best candidate reaching less than 0.4x the measured
        // peak is flagged as well.
        private const double PeakDisagreementFactor = 2.5;

        /// <summary>
        /// Flags a best fit whose simulation never came within the tolerance factor of the
        /// test trace's own peak pressure, whatever the objective function above it says.
        /// </summary>
        /// <returns>
        /// A non-null string describes the finding; null when the fit is plausibly
        /// describing the same firing the test data recorded.
        /// </returns>
        private static string PlausibilityWarning(TestDataFeatures best, TestDataFeatures measured)
        {
            if (best == null || measured == null)
            {
                return null;
            }

            if (best.PeakPressure <= 0 || measured.PeakPressure <= 0)
            {
                return null;
            }

            double ratio = best.PeakPressure / measured.PeakPressure;
            // This is an asymmetric band. The best candidate may peak from 0.4x up to 2.5x the
            // measured peak. For example, 500 psi simulated against 300 psi measured gives 1.67,
            // which is accepted.
            if (ratio >= 0.4 && ratio <= PeakDisagreementFactor)
            {
                return null;
            }

            return "This fit does not reproduce the trace: the best candidate found peaks at "
                   + $"{best.PeakPressure:0.#} psi against the test data's {measured.PeakPressure:0.#} "
                   + $"psi, a factor of {(ratio > 1 ? ratio : 1 / ratio):0.#}."
                   + Environment.NewLine + Environment.NewLine
                   + "The fitted a and n are the best the search could reach, but nothing in the "
                   + "grid came close to the measured pressures, which usually means the two traces "
                   + "are not describing the same firing. Check that the test data's pressure column "
                   + "really is chamber pressure in psi (kPa reads about 7x high, MPa and volts read "
                   + "far too low), and that the motor geometry, throat and C* match the motor that "
                   + "was fired.";
        }

        private static CharacterizeResult Failed(string message) => new CharacterizeResult
        {
            Succeeded = false,
            FailureMessage = message
        };

        /// <summary>
        /// Returns the index the caller's ai++ will advance from. The result is capped at stepCount
        /// - 2, so the next row is at most the last one. It is never below currentIndex, so the
        /// search never moves backwards. For example, with a current index of 1, a skip of 4 and 4
        /// steps, min(5, 2) gives 2, and the next row tried is 3.
        /// </summary>
        private static int SkipAheadIn(int currentIndex, int stepCount, int skipAheadSteps)
        {
            // A negative skip is treated as 0, which means plain one-row advancement.
            if (skipAheadSteps < 0)
            {
                skipAheadSteps = 0;
            }

            return Math.Max(currentIndex, Math.Min(currentIndex + skipAheadSteps, stepCount - 2));
        }

        /// <summary>
        /// True when the simulation engine refuses to run because the installation is not
        /// licensed, so the search stops with a real explanation instead of a misleading
        /// "no valid fit found".
        /// </summary>
        private static bool SimulationRefusedByLicense()
        {
            return !LicenseGate.IsLicensed();
        }

        /// <summary>
        /// Puts a candidate onto the motor: every grain gets the given C* and density, and its
        /// a and n overrides are set to the candidate's values.
        /// </summary>
        private static void ApplyCandidate(Motor motor, double a, double n, double cstar, double density)
        {
            // C* and density are rewritten for every candidate, so a grain whose inputs were
            // changed elsewhere is reset before each simulation.
            ApplyPropellantInputs(motor, cstar, density);
            foreach (Grain grain in motor.GrainCollection)
            {
                grain.SetBallisticAOverride(a);
                grain.SetBallisticNOverride(n);
            }
        }

        /// <summary>
        /// Applies a computed a/n fit to the motor the same way a Characterize candidate run
        /// does. This lets a caller apply a fit computed on one motor geometry to a different one
        /// without re-running the characterization there.
        /// </summary>
        public static void ApplyFit(Motor motor, double a, double n, double cstar, double density)
        {
            ApplyCandidate(motor, a, n, cstar, density);
        }

        /// <summary>
        /// Sets every grain's C* and density together, leaving each grain's a/n overrides
        /// untouched.
        /// </summary>
        public static void ApplyPropellantInputs(Motor motor, double cstar, double density)
        {
            foreach (Grain grain in motor.GrainCollection)
            {
                grain.CStar = cstar;
                grain.Density = density;
            }
        }

        /// <summary>
        /// Measures a just-finished simulation's chamber pressure, impulse and burn time using the
        /// selected burn-window detection, falling back to the whole trace (a plain pressure
        /// maximum and a 5%-of-peak end-of-burn threshold) when no window can be detected.
        /// </summary>
        private static TestDataFeatures MeasureSimulation(
            Motor motor,
            TestDataFeatures reference,
            CharacterizeOptions options)
        {
            // BurnData points run from index 1 up to the upper bound of dimension 1 inclusive, so
            // pointCount is the inclusive last index. Dimension 0 selects the data row.
            int pointCount = ((double[,])motor.BurnData).GetUpperBound(1);
            var trace = new List<(double Time, double Pressure)>(Math.Max(0, pointCount));
            for (int i = 1; i <= pointCount; i++)
            {
                trace.Add((motor.GetBurnDataPoint(BurnDataTime, i),
                           motor.GetBurnDataPoint(BurnDataPressure, i)));
            }

            // This uses the same convention and fraction as the test-data extraction, so simulated
            // and measured features are measured the same way.
            if (BurnRateDatum.TryFindBurnWindow(trace, options.BurnTime,
                    options.BurnTimeCustomFraction, out BurnWindow window, out string windowReason)
                && window.BurnTime > 0)
            {
                return new TestDataFeatures
                {
                    PeakPressure = window.PeakPressure,
                    AveragePressure = window.MeanPressure,
                    Impulse = window.Impulse,
                    BurnTime = window.BurnTime,
                    StartTime = window.StartTime,
                    EndTime = window.EndTime,
                    PointCount = window.SampleCount,
                    BurnWindowDetected = true
                };
            }

            // Fallback: trapezoidal impulse over the whole trace, and end of burn at the first
            // point whose chamber pressure drops below 5% of its peak.
            double peak = 0.0;
            double sum = 0.0;
            // Starting at 1 lets each step form a trapezoid with the point before it. Point 0's
            // pressure is therefore checked for the peak separately after the loop.
            for (int i = 1; i < trace.Count; i++)
            {
                if (trace[i].Pressure > peak)
                {
                    peak = trace[i].Pressure;
                }

                sum += ((trace[i].Pressure + trace[i - 1].Pressure) / 2.0) * (trace[i].Time - trace[i - 1].Time);
            }

            if (trace.Count > 0 && trace[0].Pressure > peak)
            {
                peak = trace[0].Pressure;
            }

            double burnStart = trace.Count > 0 ? trace[0].Time : 0.0;
            double burnEnd = trace.Count > 0 ? trace[trace.Count - 1].Time : 0.0;
            // For example, a 1000 psi peak puts the end of burn at the first later point below 50
            // psi. If no point drops below that, the trace's last time is used.
            double threshold = peak * 0.05;
            bool pastPeak = false;
            for (int i = 1; i < trace.Count; i++)
            {
                if (trace[i - 1].Pressure >= peak)
                {
                    pastPeak = true;
                }
                if (pastPeak && trace[i].Pressure < threshold)
                {
                    burnEnd = trace[i].Time;
                    break;
                }
            }

            double duration = burnEnd - burnStart;
            // A degenerate span borrows the test data's burn time. This keeps the average pressure
            // finite and makes the burn-time error zero for that term.
            if (duration <= 0)
            {
                duration = reference.BurnTime;
            }

            return new TestDataFeatures
            {
                PeakPressure = peak,
                AveragePressure = duration > 0 ? sum / duration : 0.0,
                Impulse = sum,
                BurnTime = duration,
                StartTime = burnStart,
                EndTime = burnEnd,
                PointCount = trace.Count,
                BurnWindowDetected = false
            };
        }

        /// <summary>
        /// Weighted sum of squared relative errors between a candidate simulation's features and
        /// the test data's. Each term is divided by the test value so large-magnitude quantities
        /// (pressure in psi vs burn time in seconds) contribute on a comparable scale. Exposed
        /// publicly so unit tests can exercise the scoring logic without running a full
        /// candidate search.
        /// </summary>
        public static double Score(TestDataFeatures sim, TestDataFeatures test, CharacterizeOptions options)
        {
            options = options ?? new CharacterizeOptions();

            // Every denominator is a test value. TryExtractTestDataFeatures rejects any test data
            // where one of them is zero or negative, which keeps these divisions finite.
            double peakErr = (sim.PeakPressure - test.PeakPressure) / test.PeakPressure;
            double avgErr = (sim.AveragePressure - test.AveragePressure) / test.AveragePressure;
            double burnTimeErr = (sim.BurnTime - test.BurnTime) / test.BurnTime;
            double impulseErr = (sim.Impulse - test.Impulse) / test.Impulse;

            // For example, a burn time 10% long with everything else exact scores 0.65 × 0.01 =
            // 0.0065 under the default weights.
            return options.WeightPeakPressure * peakErr * peakErr
                   + options.WeightAvgPressure * avgErr * avgErr
                   + options.WeightBurnTime * burnTimeErr * burnTimeErr
                   + options.WeightImpulse * impulseErr * impulseErr;
        }

        public sealed class CharacterizeProgress
        {
            public double A { get; set; }
            public double N { get; set; }
            public double Score { get; set; }
            public double BestA { get; set; }
            public double BestN { get; set; }
            public double BestScore { get; set; }
            public bool IsNewBest { get; set; }
            public int Pass { get; set; }
            public int PassCount { get; set; }
            public int SimulationsRun { get; set; }
            public int PassCandidateCeiling { get; set; }
            public int PassCandidatesTried { get; set; }
            public string Message { get; set; }
        }

        public sealed class CharacterizeResult
        {
            public bool Succeeded { get; set; }
            public bool Cancelled { get; set; }
            public string FailureMessage { get; set; }
            public double A { get; set; }
            public double N { get; set; }
            public double Score { get; set; }
            public int SimulationsRun { get; set; }
            public TestDataFeatures Features { get; set; }

            /// <summary>
            /// Non-null for a fit that completed but whose simulation never came anywhere near
            /// the test trace's own peak pressure - surfaced, not failed.
            /// See <see cref="PlausibilityWarning"/>.
            /// </summary>
            public string Warning { get; set; }
        }

        public sealed class BurnRateFitResult
        {
            public bool Succeeded { get; set; }
            public string FailureMessage { get; set; }
            public double A { get; set; }
            public double N { get; set; }
            public double RSquared { get; set; }
            public int PointsUsed { get; set; }

            /// <summary>
            /// How many samples the simulation produced before subsampling - lets the UI report
            /// how much data the fit is built from separately from how much of it was used.
            /// </summary>
            public int PointsAvailable { get; set; }

            /// <summary>
            /// Highest sampled chamber pressure divided by the lowest. A motor that barely
            /// pressurizes reports a tiny ratio, which is enough to put the least-squares
            /// exponent into nonsense territory on perfectly good data.
            /// </summary>
            public double PressureSpanRatio { get; set; }

            /// <summary>
            /// Non-null when the fit came back but the result should not be trusted at face value -
            /// a burn law's exponent must lie strictly between 0 and 1 for the simulation engine's
            /// own pressure solve to be well-posed, and a pressure range this narrow lets the
            /// least-squares regression land outside that for reasons that have nothing to do with
            /// how good the data is.
            /// </summary>
            public string Caveat { get; set; }

            public string QualityDescription
            {
                get
                {
                    // The thresholds are strict. An R² of exactly 0.95 reads as Good, not
                    // Excellent.
                    if (RSquared > 0.95)
                    {
                        return "Excellent fit (R² > 0.95)";
                    }
                    if (RSquared > 0.90)
                    {
                        return "Good fit (R² > 0.90)";
                    }
                    if (RSquared > 0.80)
                    {
                        return "Fair fit (R² > 0.80)";
                    }
                    return "Poor fit (R² < 0.80) - review the test data or the motor geometry";
                }
            }
        }

        /// <summary>
        /// Explains what is suspect about a fitted exponent, or returns null when nothing is
        /// (0 &lt; n &lt; 1 and a non-degenerate pressure span).
        /// </summary>
        internal static string DescribeFitCaveat(double n, double spanRatio, int pointsUsed)
        {
            var reasons = new List<string>();

            // A spanRatio of 0 means the span was not computed, so that case is not reported as
            // narrow.
            if (spanRatio > 0 && spanRatio < 2.0)
            {
                reasons.Add($"these points span only a {spanRatio.ToString("0.##", CultureInfo.InvariantCulture)}x pressure range, which is too narrow to determine the exponent reliably no matter how many points there are or how high R² comes out");
            }

            if (n >= 1.0)
            {
                reasons.Add($"the fitted exponent n = {n.ToString("0.####", CultureInfo.InvariantCulture)} is at or above 1, which no stable solid propellant has - chamber pressure would run away rather than settle, and PelteTix's pressure solve returns an inverted curve above n = 1");
            }
            else if (n <= 0)
            {
                reasons.Add($"the fitted exponent n = {n.ToString("0.####", CultureInfo.InvariantCulture)} is zero or negative, meaning the data says the propellant burns no faster (or slower) at higher pressure - physically implausible, and a sign the fit has nothing real to hold on to");
            }

            // With exactly two points the regression line passes through both of them, so R² is
            // always 1.
            if (pointsUsed == 2)
            {
                reasons.Add("two points give an exact solve with no residual left over, so there is no way to tell a good fit from a bad one");
            }

            return reasons.Count > 0
                ? $"This fit should not be read at face value: {string.Join("; ", reasons)}."
                : null;
        }

        /// <summary>
        /// Curve-fits burn rate against chamber pressure (Vieille's law, r = a·P^n) from the
        /// current simulation's own results - log-log least squares over every sampled point with
        /// a positive chamber pressure and a positive burn rate.
        /// </summary>
        public static BurnRateFitResult FitBurnRate(Motor motor, int sampleInterval = 10)
        {
            if (motor == null)
            {
                throw new ArgumentNullException(nameof(motor));
            }

            // An interval of 1 uses every point. Values below 1 would make the loop stall or run
            // backwards, so they are clamped to 1.
            if (sampleInterval < 1)
            {
                sampleInterval = 1;
            }

            // The pattern test also rejects a null BurnData.
            if (!(motor.BurnData is double[,] data))
            {
                return new BurnRateFitResult
                {
                    FailureMessage = "No simulation data is available. Run a simulation with test data selected first."
                };
            }

            int pointCount = data.GetUpperBound(1);
            var points = new List<(double P, double R)>();
            // Points with a non-positive pressure or burn rate are skipped because their logarithm
            // is undefined. pointCount is reported as the number available, before subsampling and
            // filtering.
            for (int i = 1; i <= pointCount; i += sampleInterval)
            {
                double pressure = motor.GetBurnDataPoint(BurnDataRegressionPressure, i);
                double burnRate = motor.GetBurnDataPoint(BurnDataBurnRate, i);
                if (pressure > 0 && burnRate > 0)
                {
                    points.Add((pressure, burnRate));
                }
            }

            return FitBurnRate(points, pointCount);
        }

        /// <summary>
        /// Log-log least squares over an explicit set of (pressure, burn rate) points - the
        /// actual regression, separated out so it can be exercised without a motor in the way.
        /// </summary>
        public static BurnRateFitResult FitBurnRate(
            IReadOnlyList<(double Pressure, double BurnRate)> points, int pointsAvailable = 0)
        {
            if (points == null || points.Count < 2)
            {
                return new BurnRateFitResult
                {
                    PointsUsed = points?.Count ?? 0,
                    PointsAvailable = pointsAvailable,
                    FailureMessage = "Not enough usable data points for a curve fit - at least two points need both a positive chamber pressure and a positive measured burn rate. Run a simulation with 'Use in simulation' checked and a test data set selected."
                };
            }

            // This fits ln r = ln a + n·ln P as a straight line. For example, the points (100,
            // 0.2) and (400, 0.4) give n = ln 2 / ln 4 = 0.5 and a = 0.02.
            double sumX = 0, sumY = 0, sumXY = 0, sumXX = 0;
            foreach (var (p, r) in points)
            {
                double lnP = Math.Log(p);
                double lnR = Math.Log(r);
                sumX += lnP;
                sumY += lnR;
                sumXY += lnP * lnR;
                sumXX += lnP * lnP;
            }

            int count = points.Count;
            // This equals count² times the variance of ln P. It is near zero only when every point
            // has effectively the same pressure, in which case the slope n is undefined.
            double denominator = count * sumXX - sumX * sumX;
            if (Math.Abs(denominator) < 1e-10)
            {
                return new BurnRateFitResult
                {
                    PointsUsed = count,
                    PointsAvailable = pointsAvailable,
                    FailureMessage = "Cannot fit a curve: every sampled point sits at effectively the same chamber pressure, so there is no pressure range to fit an exponent over."
                };
            }

            double n = (count * sumXY - sumX * sumY) / denominator;
            double lnA = (sumY - n * sumX) / count;
            double a = Math.Exp(lnA);

            double meanLnR = sumY / count;
            double totalSumSquares = 0.0, residualSumSquares = 0.0;
            foreach (var (p, r) in points)
            {
                double lnP = Math.Log(p);
                double lnR = Math.Log(r);
                double fitted = lnA + n * lnP;
                totalSumSquares += (lnR - meanLnR) * (lnR - meanLnR);
                residualSumSquares += (lnR - fitted) * (lnR - fitted);
            }

            // R² is measured in log space, not on the raw burn rates. A zero total sum of squares
            // means every burn rate is identical, and it is reported as 0.
            double rSquared = totalSumSquares > 0 ? 1.0 - (residualSumSquares / totalSumSquares) : 0.0;

            double minP = double.MaxValue, maxP = 0.0;
            foreach (var (p, _) in points)
            {
                if (p < minP) minP = p;
                if (p > maxP) maxP = p;
            }

            // For example, samples from 200 to 300 psi give 1.5, which DescribeFitCaveat flags as
            // too narrow.
            double spanRatio = minP > 0 ? maxP / minP : 0.0;

            return new BurnRateFitResult
            {
                Succeeded = true,
                A = a,
                N = n,
                RSquared = rSquared,
                PointsUsed = count,
                PointsAvailable = pointsAvailable,
                PressureSpanRatio = spanRatio,
                Caveat = DescribeFitCaveat(n, spanRatio, count)
            };
        }

        private static int StepCount(double start, double end, double step)
        {
            if (step <= 0 || end < start)
            {
                return 1;
            }

            // The 1e-9 absorbs floating-point shortfall. For example, (0.60 - 0.20) / 0.05 can
            // come out just under 8, which would drop the last n value without it.
            return (int)Math.Floor((end - start) / step + 1e-9) + 1;
        }

        private static bool TryReadCell(object cell, out double value)
        {
            value = 0.0;
            // Null and DBNull cells count as unreadable, not as zero.
            if (cell == null || cell == DBNull.Value)
            {
                return false;
            }

            if (cell is double d)
            {
                value = d;
                return true;
            }

            if (cell is float f)
            {
                value = f;
                return true;
            }

            if (cell is int i)
            {
                value = i;
                return true;
            }

            // Any other cell type, such as a string or decimal, is parsed with the invariant
            // culture. This means a comma decimal separator does not parse as a decimal point.
            return double.TryParse(Convert.ToString(cell, CultureInfo.InvariantCulture),
                NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
        }
    }
}
