using System;

namespace PelteTix.Core
{
    /// <summary>One progress update from a long geometry job: the phase it is in and how far along.</summary>
    public sealed class ProgressReport
    {
        public ProgressReport(string phase, double percent, int step = 0, int stepCount = 0,
            int propellantPixels = 0, double burningSurface = 0, TimeSpan elapsed = default, string? message = null)
        {
            Phase = phase;
            Percent = percent;
            Step = step;
            StepCount = stepCount;
            PropellantPixels = propellantPixels;
            BurningSurface = burningSurface;
            Elapsed = elapsed;
            Message = message;
        }

        public string Phase { get; }

        /// <summary>How far the job is, 0 to 100.</summary>
        public double Percent { get; }

        /// <summary>The burn-back step reached, when the job steps through one.</summary>
        public int Step { get; }
        public int StepCount { get; }

        /// <summary>Propellant pixels still unburnt at <see cref="Step"/>.</summary>
        public int PropellantPixels { get; }
        /// <summary>The burning surface at <see cref="Step"/>, in the job's own units.</summary>
        public double BurningSurface { get; }

        /// <summary>Time since the job started.</summary>
        public TimeSpan Elapsed { get; }
        public string? Message { get; }
    }
}
