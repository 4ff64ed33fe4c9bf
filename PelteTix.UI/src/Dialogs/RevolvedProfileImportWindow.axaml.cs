using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PelteTix.Core;

namespace PelteTix.UI.Dialogs;

public partial class RevolvedProfileImportWindow : Window
{
    private DxfProfileImportResult _result;
    private MeridionalOutline _built;
    private bool _loading;

    /// <summary>
    /// How far the drawing has been turned. Each quarter turn here is ninety degrees anticlockwise,
    /// exactly as if the drawing had been picked up and turned.
    /// </summary>
    private int _quarterTurns;

    /// <summary>
    /// The grain being viewed rather than imported. Null on the import path, where the drawing supplies
    /// the profile.
    /// </summary>
    private readonly MeridionalOutline _viewBase;

    /// <summary>
    /// Whether the user has typed a distance from the axis. Until then, re-reading the drawing after
    /// turning it refills the field; once typed into, the field is left alone.
    /// </summary>
    private bool _offsetEdited;

    public RevolvedProfileImportWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// View an existing revolved grain, confirming it is what it should be before it replaces the
    /// profile in use. There is no axis to choose and nothing to rotate - the grain is already a solid
    /// of revolution - so the panel is bare of import controls.
    /// </summary>
    public RevolvedProfileImportWindow(MeridionalOutline existing) : this()
    {
        _viewBase = existing ?? throw new ArgumentNullException(nameof(existing));

        Title = "Revolved Grain Profile";
        IntroText.Text = "The profile this grain is the revolution of, as it was imported. "
            + "The distance from the axis can be changed here; the shape itself comes from the drawing, "
            + "so re-import to change that.";
        AxisPanel.IsVisible = false;
        RotatePanel.IsVisible = false;
        OkButton.Content = "OK";
        UnitsText.Text = "";

        PreviewCanvas.SizeChanged += (_, _) => DrawPreview();
        Recompute();
    }

    public RevolvedProfileImportWindow(DxfProfileImportResult result) : this()
    {
        _result = result ?? throw new ArgumentNullException(nameof(result));

        // The first candidate is preselected.
        _loading = true;
        foreach (var candidate in result.AxisCandidates)
            AxisList.Items.Add(candidate.Label + (candidate.Inferred ? "  (deduced, not drawn)" : ""));
        if (result.AxisCandidates.Count > 0)
            AxisList.SelectedIndex = 0;
        _loading = false;

        UnitsText.Text = "Drawing units: " + result.DetectedUnits;
        PreviewCanvas.SizeChanged += (_, _) => DrawPreview();
        Recompute();
    }

    private void OnAxisChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading) Recompute();
    }

    private void OnAxisOffsetChanged(object sender, TextChangingEventArgs e)
    {
        if (_loading) return;
        _offsetEdited = true;
        Recompute();
    }

    private void OnRotateLeft(object sender, RoutedEventArgs e) => Rotate(1);
    private void OnRotateRight(object sender, RoutedEventArgs e) => Rotate(3);

    private void Rotate(int quarters)
    {
        // Clockwise arrives here as three anticlockwise turns, so the sum stays non-negative and
        // the remainder keeps the count in 0..3. A negative count would make Turn's loop do
        // nothing.
        _quarterTurns = (_quarterTurns + quarters) % 4;
        Recompute();
    }

    /// <summary>
    /// Turn a point about the origin by a number of quarter turns, anticlockwise for positive
    /// <paramref name="quarters"/>.
    /// </summary>
    private static ShapePoint Turn(ShapePoint p, int quarters)
    {
        double x = p.X, y = p.Y;
        for (int i = 0; i < quarters; i++)
        {
            // (x, y) becomes (-y, x), a quarter turn anticlockwise about the origin. For example,
            // (1, 0) becomes (0, 1) and then (-1, 0).
            var nx = -y;
            var ny = x;
            x = nx;
            y = ny;
        }
        return new ShapePoint(x, y);
    }

    private static MeridionalAxis Turn(MeridionalAxis a, int quarters)
    {
        var p1 = Turn(new ShapePoint(a.X1, a.Y1), quarters);
        var p2 = Turn(new ShapePoint(a.X2, a.Y2), quarters);
        return new MeridionalAxis(p1.X, p1.Y, p2.X, p2.Y, a.Label, a.Inferred);
    }

    private void Recompute()
    {
        // Cleared first so that any failure below leaves nothing to preview and nothing for OK to
        // return.
        _built = null;
        var warnings = new List<string>();

        MeridionalOutline profile;
        if (_viewBase != null)
        {
            profile = _viewBase;
        }
        else
        {
            int idx = AxisList.SelectedIndex;
            // The axis list can be empty, or have nothing selected, when no candidate exists.
            if (_result.AxisCandidates.Count == 0 || idx < 0 || idx >= _result.AxisCandidates.Count)
            {
                Fail("No line in this drawing could be the axis of revolution. Draw the centreline as a plain "
                    + "line (or place the half-section above y = 0), then import again.");
                return;
            }

            RotationText.Text = (_quarterTurns * 90) + "°";

            if (!BuildFromDrawing(idx, warnings, out profile))
                return;
        }

        // The distance from the axis starts at what the profile measures, unless the user has typed one.
        // A view keeps the distance the stored grain already carries.
        try
        {
            // Turning the drawing can change what it measures, so the field is refilled until the
            // user types. TextChanging is raised during the write, so _loading keeps it from counting
            // as the user's edit.
            if (!_offsetEdited)
            {
                _loading = true;
                // The field keeps four decimals and is parsed back below. The grain therefore gets
                // the rounded value, for example 0.123456 becomes 0.1235.
                AxisOffsetBox.Text = profile.MinRadius.ToString("0.####", CultureInfo.InvariantCulture);
                _loading = false;
            }

            if (!double.TryParse(AxisOffsetBox.Text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var axisOffset))
            {
                Fail("The distance from the axis has to be a number.");
                return;
            }
            _built = profile.WithMinRadius(axisOffset);
        }
        catch (Exception ex)
        {
            // The exception may come after _loading was set, so it is reset here. Otherwise later
            // typing in the box would be ignored.
            _loading = false;
            Fail(ex.Message);
            return;
        }
        ErrorText.IsVisible = false;
        OkButton.IsEnabled = true;

        MeasuredText.Text = string.Format(CultureInfo.InvariantCulture,
            "Length {0:0.####} in\nOutside diameter {1:0.####} in\nBore at the nozzle face {2:0.####} in\n"
            + "Volume {3:0.####} in³",
            _built.Length, _built.Radius * 2, AftBoreDiameter(_built), _built.Volume());

        // On the view path _result is null, so only this pass's warnings are shown.
        var shown = _viewBase != null ? new List<string>() : new List<string>(_result.Warnings);
        shown.AddRange(warnings);
        WarningText.Text = string.Join("\n", shown);
        WarningText.IsVisible = shown.Count > 0;

        DrawPreview();
    }

    /// <summary>
    /// Rotate the drawing by the turns asked for, then build the profile from it.
    /// </summary>
    private bool BuildFromDrawing(int candidate, List<string> warnings, out MeridionalOutline result)
    {
        result = null;

        var loop = new List<ShapePoint>(_result.Loop.Count);
        foreach (var p in _result.Loop) loop.Add(Turn(p, _quarterTurns));
        var axis = Turn(_result.AxisCandidates[candidate], _quarterTurns);

        try
        {
            // The drawing decides where the grain sits, so min-radius normalisation is left off.
            result = MeridionalProfileAssembly.Build(loop, axis, false, warnings);
            return true;
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
            return false;
        }
    }

    private void Fail(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
        OkButton.IsEnabled = false;
        MeasuredText.Text = "";
        WarningText.IsVisible = false;
        PreviewCanvas.Children.Clear();
    }

    private static double AftBoreDiameter(MeridionalOutline profile)
    {
        var z = new double[profile.Z.Length + 2];
        // The sample is taken a relative 1e-9 of the length short of the aft end, so the station
        // lies inside the grain rather than on its end face. The buffer allows two slots more than
        // the outline has points.
        int n = profile.SpansAt(profile.Length - profile.Length * 1e-9, z);
        // The first value written is taken as the bore radius. With no span there, the bore reads
        // 0.
        return n >= 1 ? z[0] * 2.0 : 0.0;
    }

    /// <summary>
    /// A side view of the revolved solid - the half-section above the axis, and its mirror below.
    /// </summary>
    private void DrawPreview()
    {
        PreviewCanvas.Children.Clear();
        if (_built == null) return;

        double w = PreviewCanvas.Bounds.Width;
        double h = PreviewCanvas.Bounds.Height;
        // Below this size the 16 px margins leave no room to draw. SizeChanged redraws once the
        // canvas has grown.
        if (w <= 20 || h <= 20) return;

        double length = _built.Length;
        double radius = _built.Radius;
        if (length <= 0 || radius <= 0) return;

        // The scale fits both the length and the full diameter inside 16 px margins. For example,
        // a 400×300 canvas with a grain 10 long and 2 in radius gives min(36.8, 67) = 36.8 px per
        // unit, so x0 = 16.
        double scale = Math.Min((w - 32) / length, (h - 32) / (radius * 2));
        double x0 = (w - length * scale) / 2.0;
        double axisY = h / 2.0;

        var outline = new List<Point>();
        for (int i = 0; i < _built.Z.Length; i++)
            outline.Add(new Point(x0 + _built.Z[i] * scale, axisY - _built.R[i] * scale));

        var lower = new List<Point>();
        for (int i = 0; i < _built.Z.Length; i++)
            lower.Add(new Point(x0 + _built.Z[i] * scale, axisY + _built.R[i] * scale));

        PreviewCanvas.Children.Add(new Polygon
        {
            Points = outline,
            Fill = new SolidColorBrush(Color.FromArgb(90, 46, 134, 193)),
            Stroke = new SolidColorBrush(Color.FromRgb(46, 134, 193)),
            StrokeThickness = 1.5,
        });
        PreviewCanvas.Children.Add(new Polygon
        {
            Points = lower,
            Fill = new SolidColorBrush(Color.FromArgb(35, 46, 134, 193)),
            Stroke = new SolidColorBrush(Color.FromArgb(110, 46, 134, 193)),
            StrokeThickness = 1.0,
        });

        // Axis of revolution.
        PreviewCanvas.Children.Add(new Line
        {
            StartPoint = new Point(x0 - 8, axisY),
            EndPoint = new Point(x0 + length * scale + 8, axisY),
            Stroke = new SolidColorBrush(Color.FromArgb(140, 128, 128, 128)),
            StrokeThickness = 1.0,
            StrokeDashArray = new AvaloniaList<double> { 8, 3, 2, 3 },
        });

        PreviewCanvas.Children.Add(Caption("head", x0 - 8, axisY - 15));
        var nozzleLabel = Caption("nozzle", 0, axisY - 15);
        // Left is cleared so that Right takes effect. This puts the caption's right edge 8 px past
        // the aft end, whatever the text width.
        Canvas.SetLeft(nozzleLabel, double.NaN);
        Canvas.SetRight(nozzleLabel, w - (x0 + length * scale + 8));
        PreviewCanvas.Children.Add(nozzleLabel);
    }

    private static TextBlock Caption(string text, double x, double y)
    {
        var t = new TextBlock { Text = text, FontSize = 11, Opacity = 0.7 };
        Canvas.SetLeft(t, x);
        Canvas.SetTop(t, y);
        return t;
    }

    /// <summary>
    /// OK is disabled whenever _built is null, so this returns a built outline. Cancel returns
    /// null.
    /// </summary>
    private void OnOk(object sender, RoutedEventArgs e) => Close(_built);
    private void OnCancel(object sender, RoutedEventArgs e) => Close(null);
}
