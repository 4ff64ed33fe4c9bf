using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Threading;

namespace PelteTix.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// One grain's editable fields, one editor per cell.
    /// </summary>
    // One DataGrid row. Every field is a plain string ("" = empty); the
    // shared enable rules are recomputed on every PropertyChanged.
    public sealed class GrainRow : INotifyPropertyChanged
    {
        // Fires on a change of Inhibited, Type or Propellant; the other
        // fields go through Set without committing.
        private readonly Action<GrainRow, string> _commit;

        /// <summary>Refill in progress: changes made while it is set
        /// do not commit.</summary>
        internal bool Rendering;

        public GrainRow(
            Action<GrainRow, string> commit,
            IReadOnlyList<string> typeChoices,
            IEnumerable<string> propellantChoices)
        {
            _commit = commit;
            TypeChoices = typeChoices;
            PropellantChoices = propellantChoices;
        }

        public IReadOnlyList<string> TypeChoices { get; }
        public IEnumerable<string> PropellantChoices { get; }

        /// <summary>The empty bottom row used to add a grain.</summary>
        public bool IsPhantom { get; private set; }

        /// <summary>
        /// The phantom row has a null commit, and Commit calls it through ?., so edits on the
        /// phantom never commit.
        /// </summary>
        public static GrainRow Phantom(
            IReadOnlyList<string> typeChoices, IEnumerable<string> propellantChoices)
            => new(null!, typeChoices, propellantChoices) { IsPhantom = true };

        public int Index { get; set; }

        /// <summary>Row header: the grain number, or "+" on the phantom row.</summary>
        public string IndexText => IsPhantom ? "+" : Index.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public string Length { get => _length; set => Set(ref _length, value); }
        public string Diameter { get => _diameter; set => Set(ref _diameter, value); }
        public string Core { get => _core; set => Set(ref _core, value); }
        public string Offset { get => _offset; set => Set(ref _offset, value); }
        public string FinLength { get => _finLength; set => Set(ref _finLength, value); }
        public string Points { get => _points; set => Set(ref _points, value); }
        public string CoreAft { get => _coreAft; set => Set(ref _coreAft, value); }
        public string CoreLen { get => _coreLen; set => Set(ref _coreLen, value); }
        public string FinWFwd { get => _finWFwd; set => Set(ref _finWFwd, value); }
        public string FinWAft { get => _finWAft; set => Set(ref _finWAft, value); }

        // Inhibited / Type / Propellant are combo-backed: outside a refill
        // an empty value is ignored, and a real change commits.
        public string Inhibited
        {
            get => _inhibited;
            set
            {
                // During a refill an empty value passes through, so a cell can be cleared. Outside
                // a refill it is dropped before Set, so no event fires either.
                if (Ignorable(value)) return;
                if (Set(ref _inhibited, value)) Commit(nameof(Inhibited));
            }
        }

        public string Type
        {
            get => _type;
            set
            {
                if (Ignorable(value)) return;
                if (Set(ref _type, value)) Commit(nameof(Type));
            }
        }

        public string Propellant
        {
            get => _propellant;
            set
            {
                if (Ignorable(value)) return;
                if (Set(ref _propellant, value)) Commit(nameof(Propellant));
            }
        }

        /// <summary>Re-flag Propellant as changed so the cell re-reads the
        /// ComboBox's current ItemsSource.</summary>
        internal void RenotifyPropellant()
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Propellant)));

        // Per-row geometry-error mark. Display-only: never committed.
        public string GeometryError
        {
            get => _geometryError;
            set
            {
                // HasGeometryError is derived from this field, so it is re-announced only when the
                // error text actually changes.
                if (Set(ref _geometryError, value))
                    PropertyChanged?.Invoke(
                        this, new PropertyChangedEventArgs(nameof(HasGeometryError)));
            }
        }

        public bool HasGeometryError => !(string.IsNullOrEmpty(_geometryError));

        private string _length = "", _diameter = "", _core = "", _offset = "";
        private string _finLength = "", _points = "";
        private string _inhibited = "", _type = "", _propellant = "";
        private string _geometryError = "";
        private string _coreAft = "", _coreLen = "", _finWFwd = "", _finWAft = "";

        // See Inhibited/Type/Propellant above.
        private bool Ignorable(string? incoming)
            => !Rendering && string.IsNullOrEmpty(incoming);

        private void Commit(string field)
        {
            // Set has already raised PropertyChanged, so the grid still updates during a refill.
            // Only the commit is held back.
            if (Rendering) return;
            _commit?.Invoke(this, field);
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, which is then used for both the
        /// event and the commit field.
        /// </summary>
        private bool Set(ref string field, string? value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            value ??= "";
            // Null is turned into "" first, so null and "" count as the same value. An unchanged
            // value raises no PropertyChanged and returns false, so the combo setters do not
            // commit.
            if (field == value) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>One row of the custom thrust curve grid: time plus a
    /// pressure and a thrust reading.</summary>
    public sealed class TestDataRow
    {
        public double Time { get; set; }
        public double Pressure { get; set; }
        public double Thrust { get; set; }
    }

    private readonly struct PropellantFieldValues
    {
        public double Density { get; init; }
        public double CStar { get; init; }
        public double BurnRateCoefficient { get; init; }
        public double PressureExponent { get; init; }
        public double SpecHeat { get; init; }
        public double MolarMass { get; init; }
        public double? ErosiveBetaOverride { get; init; }
        public double? ErosiveViscosityOverride { get; init; }
        public double? ErosivePrandtlOverride { get; init; }
        public double? ErosiveSurfaceTempOverride { get; init; }
        public double? ErosiveSolidSpecificHeatOverride { get; init; }
        public double? ErosiveCombustionTempOverride { get; init; }
        public double? ErosiveRoughnessOverride { get; init; }
        public string? Notes { get; init; }
    }

    /// <summary>
    /// Marshals progress reports to the UI thread with rate limiting:
    /// posts at most every 50 ms (always for the 100% report). The
    /// reported value is the total 0..100 (erosion 0-90, motor 90-100).
    /// </summary>
    private sealed class UiPostingProgress : IProgress<int>
    {
        // The erosion phase reports 0..90, the motor phase 90..100.
        private const int ErosionPhaseUpperBound = 90;

        private readonly MainWindow _window;
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        /// <summary>
        /// Starting 1000 ms in the past makes the first report post at once, since now minus -1000
        /// is always at least 50.
        /// </summary>
        private long _lastPostMs = -1000;

        public UiPostingProgress(MainWindow window)
        {
            _window = window;
        }

        public void Report(int value)
        {
            long now = _sw.ElapsedMilliseconds;
            // Drops a report that comes under 50 ms after the last post. A value of 100 or more
            // always posts, so the final 100% is never lost. Example: reports at 10 ms and 40 ms
            // after a post at 0 ms are dropped; one at 55 ms posts.
            if (now - _lastPostMs < 50 && value < 100)
                return;
            // The timestamp is taken when the post is queued, not when the UI runs it.
            _lastPostMs = now;
            // The lambda captures this call's value, so each post shows the figure it was queued
            // with.
            Dispatcher.UIThread.Post(() =>
            {
                // A report that lands after the run has ended would overwrite its outcome.
                if (!_window.SimProgress.IsVisible) return;
                // Exactly 90 already counts as the motor phase and shows "Simulating".
                string phase = value < ErosionPhaseUpperBound
                    ? "Calculating grain erosion"
                    : "Simulating";
                _window.SimProgress.Value = value;
                _window.StatusText.Text = $"{phase}... {value}%";
                _window.PlotProgress.Value = value;
                _window.PlotProgressText.Text = $"{phase}...";
                _window.PlotProgressDetail.Text = $"{value}%";
            });
        }
    }
}
