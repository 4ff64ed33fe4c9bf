using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace PelteTix.Core
{
    /// <summary>
    /// Fits the burn law r = a·Pⁿ to one measured firing without running a simulation. The propellant burnt by each
    /// moment follows from the pressure trace - the nozzle mass flow Pc·At·g/c*, scaled so the whole firing burns
    /// the whole grain, plus the gas held in the growing free volume - and the motor's own geometry turns that into
    /// regression depth and burning surface. The burn rate along that depth trace is fitted against pressure over
    /// the steady part of the burn window, with the exponent either free or held.
    /// </summary>
    public static class MeasuredWebTrace
    {
        // The stored-gas term depends on the free volume at the regression depth, which depends on the depth trace;
        // the two are iterated until the depths settle.
        private const int MaxPasses = 25;
        private const double DepthTolerance = 1e-7;
        // Depths at which the geometry is tabulated across the web.
        private const int GeometrySteps = 400;
        // Samples below this fraction of the window's mean pressure are ignition or tail-off, not steady burning.
        private const double SteadyPressureFraction = 0.5;

        private const double PsiToMPa = 0.00689475729;
        private const double InToMm = 25.4;
        private const double In2ToMm2 = 645.16;
        // g·12: lbm·in/(lbf·s²)
        private const double GravityInches = Constants.G_C * 12.0;

        public static MeasuredWebTraceResult Derive(Motor motor, DataTable testData, double cstar, double density,
            BurnTimeConvention convention, double customFraction, double? heldExponent = null)
        {
            if (motor == null)
            {
                throw new ArgumentNullException(nameof(motor));
            }

            var result = new MeasuredWebTraceResult();
            if (!(cstar > 0))
            {
                return Failed(result, "C* must be a positive value. The propellant this fit is based on is missing C* - set it on the Propellant tab first.");
            }
            if (!(density > 0))
            {
                return Failed(result, "Density must be a positive value.");
            }
            if (!(motor.NozzleDia > 0))
            {
                return Failed(result, "This motor has no nozzle throat diameter set. The measured pressure only becomes a mass flow through the throat it was fired with - set it on the Nozzle tab first.");
            }

            BurnRateDatumResult datum = BurnRateDatum.Extract(motor, testData, convention, customFraction);
            result.Datum = datum;
            if (!datum.Succeeded)
            {
                return Failed(result, datum.FailureMessage);
            }
            result.Warnings.AddRange(datum.Warnings);
            if (motor.GrainCollection.Any(g => !g.SurfaceAreaReady))
            {
                return Failed(result, "This motor's grain surfaces come from the erosion pre-pass, which has not run for them yet. Simulate the motor once, then fit again.");
            }

            var trace = new List<(double Time, double Pressure)>();
            foreach (DataRow row in testData.Rows)
            {
                if (BurnRateDatum.TryReadCell(row["Time"], out double time) && BurnRateDatum.TryReadCell(row["Pressure"], out double pressure))
                {
                    trace.Add((time, Math.Max(0, pressure)));
                }
            }
            trace.Sort((x, y) => x.Time.CompareTo(y.Time));
            int count = trace.Count;

            // Propellant volume, burning surface and free volume with every grain regressed to one depth.
            double web = datum.Web;
            double[] propellantVolume = new double[GeometrySteps + 1];
            double[] surface = new double[GeometrySteps + 1];
            double[] freeVolume = new double[GeometrySteps + 1];
            try
            {
                for (int j = 0; j <= GeometrySteps; j++)
                {
                    double depth = web * j / GeometrySteps;
                    foreach (Grain grain in motor.GrainCollection)
                    {
                        grain.BurnDepth = depth;
                    }

                    foreach (Grain grain in motor.GrainCollection)
                    {
                        propellantVolume[j] += grain.VolumePropellant;
                        surface[j] += grain.SurfaceArea;
                    }
                    freeVolume[j] = motor.CoreVolume;
                }
            }
            finally
            {
                foreach (Grain grain in motor.GrainCollection)
                {
                    grain.BurnDepth = 0;
                }
            }

            double initialVolume = propellantVolume[0];
            if (!(initialVolume > 0))
            {
                return Failed(result, "This motor's grains hold no propellant, so there is nothing for the measured trace to have burnt.");
            }
            double propellantMass = density * initialVolume;

            // Gas mass per psi·in³ at the flame temperature: g·12 / RT with RT = (12·c*·Γ)².
            double gamma = motor.GetGrain(1).PropellantObj?.SpecificHeatRatio ?? 0;
            double gasMassFactor = 0;
            if (gamma > 1)
            {
                double bigGamma = Math.Sqrt(gamma) * Math.Pow(2.0 / (gamma + 1.0), (gamma + 1.0) / (2.0 * (gamma - 1.0)));
                double soundSpeed = 12.0 * cstar * bigGamma;
                gasMassFactor = GravityInches / (soundSpeed * soundSpeed);
            }

            // Mass through the nozzle up to each sample, before scaling.
            double throatArea = motor.NozzleThroatArea;
            double[] nozzleMass = new double[count];
            for (int i = 1; i < count; i++)
            {
                double dt = trace[i].Time - trace[i - 1].Time;
                nozzleMass[i] = nozzleMass[i - 1] + (trace[i].Pressure + trace[i - 1].Pressure) / 2.0 * throatArea * Constants.G_C / cstar * dt;
            }
            if (!(nozzleMass[count - 1] > 0))
            {
                return Failed(result, "The pressure trace encloses no area, so it describes no mass leaving the motor.");
            }

            double[] depths = new double[count];
            double[] remaining = new double[count];
            double scale = 1;
            bool converged = false;
            int passes = 0;
            while (passes < MaxPasses && !converged)
            {
                passes++;
                double StoredGas(int i) => gasMassFactor * trace[i].Pressure * Interpolate(freeVolume, depths[i], web);
                double storedAtStart = StoredGas(0);
                // The nozzle flow is scaled so the whole trace burns the whole grain: the scale is the ratio of the
                // c* given to the c* this firing delivered.
                scale = (propellantMass - (StoredGas(count - 1) - storedAtStart)) / nozzleMass[count - 1];
                if (!(scale > 0))
                {
                    return Failed(result, "The gas this trace leaves in the chamber outweighs the propellant, so the trace cannot be normalized against this motor. Check that the pressure column is chamber pressure in psi and the throat matches the firing.");
                }

                double change = 0;
                for (int i = 0; i < count; i++)
                {
                    double burnt = scale * nozzleMass[i] + StoredGas(i) - storedAtStart;
                    remaining[i] = Math.Min(1, Math.Max(0, 1 - burnt / propellantMass));
                    double depth = DepthAtVolume(propellantVolume, remaining[i] * initialVolume, web);
                    change = Math.Max(change, Math.Abs(depth - depths[i]));
                    depths[i] = depth;
                }

                converged = change <= DepthTolerance * web;
            }

            result.Iterations = passes;
            result.Converged = converged;
            if (!converged)
            {
                result.Warnings.Add($"The regression depth along the trace had not settled after {MaxPasses} passes, so the burn rates carry some of that remaining movement.");
            }
            double deliveredCStar = cstar / scale;
            if (Math.Abs(scale - 1) > 0.15)
            {
                result.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Burning this motor's propellant through this trace takes a C* of {0:0} ft/s against the {1:0} ft/s given ({2:0}%). " +
                    "The fit follows the trace either way, but a gap this large usually means the throat, the grain dimensions or the pressure units do not match the firing.",
                    deliveredCStar, cstar, deliveredCStar / cstar * 100));
            }

            var points = new List<(double Pressure, double BurnRate)>();
            for (int i = 0; i < count; i++)
            {
                int before = Math.Max(0, i - 1);
                int after = Math.Min(count - 1, i + 1);
                double span = trace[after].Time - trace[before].Time;
                double rate = span > 0 ? (depths[after] - depths[before]) / span : 0;
                double area = Interpolate(surface, depths[i], web);
                result.Samples.Add((trace[i].Pressure * PsiToMPa, trace[i].Time, remaining[i], depths[i] * InToMm, area * In2ToMm2));

                bool steady = trace[i].Time >= datum.StartTime && trace[i].Time <= datum.EndTime
                              && trace[i].Pressure >= SteadyPressureFraction * datum.MeanPressure
                              && rate > 0 && area > 0 && remaining[i] > 0 && remaining[i] < 1;
                if (steady)
                {
                    points.Add((trace[i].Pressure, rate));
                }
            }

            result.SamplesFitted = points.Count;
            if (points.Count < 2)
            {
                return Failed(result, "Fewer than two points of this trace burn steadily inside the measured burn window, so there is nothing to fit the burn rate to.");
            }

            Characterization.BurnRateFitResult fit = heldExponent.HasValue
                ? FitHeldExponent(points, heldExponent.Value, count)
                : Characterization.FitBurnRate(points, count);
            result.Fit = fit;
            if (!fit.Succeeded)
            {
                return Failed(result, fit.FailureMessage);
            }

            result.ExponentWasHeld = heldExponent.HasValue;
            result.A = fit.A;
            result.N = fit.N;
            result.Succeeded = true;
            return result;
        }

        /// <summary>
        /// Least squares in log space with the slope fixed at n: ln a is the mean of ln r - n·ln P. R² is measured
        /// against the mean of ln r, as the free fit does.
        /// </summary>
        private static Characterization.BurnRateFitResult FitHeldExponent(List<(double Pressure, double BurnRate)> points, double n, int pointsAvailable)
        {
            double lnA = points.Average(p => Math.Log(p.BurnRate) - n * Math.Log(p.Pressure));
            double meanLnR = points.Average(p => Math.Log(p.BurnRate));
            double total = 0, residual = 0;
            foreach (var (pressure, rate) in points)
            {
                double lnR = Math.Log(rate);
                double fitted = lnA + n * Math.Log(pressure);
                total += (lnR - meanLnR) * (lnR - meanLnR);
                residual += (lnR - fitted) * (lnR - fitted);
            }

            double minP = points.Min(p => p.Pressure);
            double spanRatio = minP > 0 ? points.Max(p => p.Pressure) / minP : 0;
            return new Characterization.BurnRateFitResult
            {
                Succeeded = true,
                A = Math.Exp(lnA),
                N = n,
                RSquared = total > 0 ? 1.0 - residual / total : 0.0,
                PointsUsed = points.Count,
                PointsAvailable = pointsAvailable,
                PressureSpanRatio = spanRatio,
                Caveat = Characterization.DescribeFitCaveat(n, spanRatio, points.Count)
            };
        }

        /// <summary>
        /// The depth at which the tabulated propellant volume (falling with depth) comes down to the given volume.
        /// </summary>
        private static double DepthAtVolume(double[] volumes, double volume, double web)
        {
            int last = volumes.Length - 1;
            if (volume >= volumes[0])
            {
                return 0;
            }
            if (volume <= volumes[last])
            {
                return web;
            }

            int low = 0, high = last;
            while (high - low > 1)
            {
                int mid = (low + high) / 2;
                if (volumes[mid] > volume)
                {
                    low = mid;
                }
                else
                {
                    high = mid;
                }
            }

            double drop = volumes[low] - volumes[high];
            double fraction = drop > 0 ? (volumes[low] - volume) / drop : 0;
            return web * (low + fraction) / last;
        }

        /// <summary>
        /// Linear interpolation of a table spaced evenly from depth 0 to the web.
        /// </summary>
        private static double Interpolate(double[] table, double depth, double web)
        {
            int last = table.Length - 1;
            double position = web > 0 ? Math.Min(last, Math.Max(0, depth / web * last)) : 0;
            int low = Math.Min(last - 1, (int)position);
            double fraction = position - low;
            return table[low] + (table[low + 1] - table[low]) * fraction;
        }

        private static MeasuredWebTraceResult Failed(MeasuredWebTraceResult result, string message)
        {
            result.Succeeded = false;
            result.FailureMessage = message;
            return result;
        }
    }
}
