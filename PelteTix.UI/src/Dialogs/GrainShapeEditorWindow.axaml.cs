using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PelteTix.Core;
using SkiaSharp;

namespace PelteTix.UI.Dialogs;

public partial class GrainShapeEditorWindow : Window
{
	private const int PreviewPx = 400;

	private readonly ObservableCollection<string> _featureSummaries = new ObservableCollection<string>();
	private GrainShapeDesign _design;
	private Func<double, string> _fmtLinear;
	private Func<string, double, double> _parseLinear;
	private string _unitLabel = "in";
	private bool _loading;
	private int _selectedFeature = -1;

	private CancellationTokenSource _diagnosticsCts;

	private bool _dragging;
	private int _dragFeatureIndex = -1;
	private int _dragCopyIndex;
	private double _dragHeadingDegrees;

	public GrainShapeDesign Result { get; private set; }

	public GrainShapeEditorWindow()
	{
		InitializeComponent();
	}

	public GrainShapeEditorWindow(GrainShapeDesign design, double grainDiameter,
		Func<double, string> fmtLinear, Func<string, double, double> parseLinear, string unitLabel)
		: this()
	{
		_fmtLinear = fmtLinear ?? (v => v.ToString("0.####", CultureInfo.InvariantCulture));
		_parseLinear = parseLinear ?? ((s, fallback) =>
			double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : fallback);
		_unitLabel = unitLabel ?? "in";

		// The passed design is never edited here, and Result is set only on OK, so Cancel discards
		// every edit.
		_design = design != null ? design.Clone() : StarterDesign(grainDiameter);

		// Suppress the change handlers while populating so the controls do not
		// normalise what the user is looking at behind their back.
		_loading = true;
		OuterKindCombo.ItemsSource = new[] { "Circle", "Polygon" };
		OuterKindCombo.SelectedIndex = _design.OuterKind == ShapeOuterKind.Polygon ? 1 : 0;
		OuterDiameterBox.Text = _fmtLinear(_design.OuterDiameter);
		OuterSidesBox.Text = _design.OuterSides.ToString(CultureInfo.InvariantCulture);
		OuterRotationBox.Text = Deg(_design.OuterRotationDegrees);
		OuterDiameterLabel.Text = "Diameter (" + _unitLabel + "):";
		FeatureList.ItemsSource = _featureSummaries;
		_loading = false;

		RefreshFeatureList(_design.Features.Count > 0 ? 0 : -1);
		Rebuild();
	}

	/// <summary>
	/// A plausible starting point: a circular outer wall with one central hole, so
	/// the first preview shows something recognisable rather than a blank square.
	/// </summary>
	private static GrainShapeDesign StarterDesign(double grainDiameter)
	{
		// A non-positive grain diameter falls back to 1.0 so the starter hole has a positive size.
		double outer = grainDiameter > 0 ? grainDiameter : 1.0;
		var design = new GrainShapeDesign { OuterDiameter = outer };
		design.Features.Add(new ShapeFeature
		{
			Kind = ShapeFeatureKind.Holes,
			Count = 1,
			Width = outer / 3.0,
			InnerRadius = 0
		});
		return design;
	}

	private ShapeFeature Selected
		=> _selectedFeature >= 0 && _selectedFeature < _design.Features.Count ? _design.Features[_selectedFeature] : null;

	// ==================== Outer wall ====================

	private void OnOuterKindChanged(object sender, SelectionChangedEventArgs e) => OnOuterChanged();

	private void OnOuterTextChanged(object sender, TextChangedEventArgs e) => OnOuterChanged();

	private void OnOuterChanged()
	{
		if (_loading)
			return;
		_design.OuterKind = OuterKindCombo.SelectedIndex == 1 ? ShapeOuterKind.Polygon : ShapeOuterKind.Circle;
		// Each parser gets the current value as its fallback, so a half-typed "-" or an empty box
		// keeps the old value instead of resetting the design.
		_design.OuterDiameter = _parseLinear(OuterDiameterBox.Text, _design.OuterDiameter);
		_design.OuterSides = ParseInt(OuterSidesBox.Text, _design.OuterSides);
		_design.OuterRotationDegrees = ParseDeg(OuterRotationBox.Text, _design.OuterRotationDegrees);
		Rebuild();
	}

	// ==================== Features ====================

	private void RefreshFeatureList(int selectIndex)
	{
		bool wasLoading = _loading;
		// Assigning SelectedIndex raises OnFeatureSelected, which must not run while the list is
		// being refilled.
		_loading = true;
		try
		{
			_featureSummaries.Clear();
			foreach (var f in _design.Features)
				_featureSummaries.Add(Describe(f));

			// A past-the-end request is clamped to the last item. With no features this yields -1,
			// which clears the selection and disables the field panel.
			if (selectIndex >= _design.Features.Count)
				selectIndex = _design.Features.Count - 1;
			_selectedFeature = selectIndex;
			FeatureList.SelectedIndex = selectIndex;
		}
		finally
		{
			_loading = wasLoading;
		}

		LoadSelectedIntoFields();
	}

	private string Describe(ShapeFeature f)
	{
		string count = f.Count == 1 ? "hole " : "holes ";
		if (f.Kind == ShapeFeatureKind.Holes)
		{
			string at = f.InnerRadius > 0 ? " on a " + _fmtLinear(f.InnerRadius) + " radius" : " centred";
			return f.Count + " " + count + _fmtLinear(f.Width) + " across" + at;
		}
		string slot = f.Count == 1 ? "slot " : "slots ";
		return f.Count + " " + slot + _fmtLinear(f.Width) + " wide, " + _fmtLinear(f.InnerRadius) + " to " + _fmtLinear(f.OuterRadius)
			+ (f.TiltDegrees != 0 ? ", tilted " + Deg(f.TiltDegrees) + "°" : "")
			+ (f.RoundEnds ? ", rounded" : "");
	}

	/// <summary>Copies the selected feature into the field panel, suppressing change handlers.</summary>
	private void LoadSelectedIntoFields()
	{
		ShapeFeature f = Selected;
		bool hasFeature = f != null;
		FeatureFields.IsEnabled = hasFeature;
		RemoveFeatureButton.IsEnabled = hasFeature;
		DuplicateFeatureButton.IsEnabled = hasFeature;
		if (!hasFeature)
			return;

		bool wasLoading = _loading;
		// Setting Text and the slider below raises TextChanged and ValueChanged. Without the flag,
		// OnFeatureFieldChanged would parse half-refreshed boxes and write them back into the
		// feature. The flag's previous value is restored rather than cleared, so a caller that
		// already set it keeps it.
		_loading = true;
		try
		{
			bool isSlot = f.Kind == ShapeFeatureKind.Slots;
			WidthLabel.Text = (isSlot ? "Width (" : "Diameter (") + _unitLabel + "):";
			InnerLabel.Text = (isSlot ? "Slot start (" : "Centre radius (") + _unitLabel + "):";
			OuterLabel.Text = "Slot end (" + _unitLabel + "):";
			OuterLabel.IsVisible = isSlot;
			OuterBox.IsVisible = isSlot;
			RoundEndsCheck.IsVisible = isSlot;
			// Tilt is only meaningful for a slot - a hole is round and has no orientation.
			TiltLabel.IsVisible = isSlot;
			TiltSlider.IsVisible = isSlot;
			TiltValueText.IsVisible = isSlot;

			CountBox.Text = f.Count.ToString(CultureInfo.InvariantCulture);
			WidthBox.Text = _fmtLinear(f.Width);
			InnerBox.Text = _fmtLinear(f.InnerRadius);
			OuterBox.Text = _fmtLinear(f.OuterRadius);
			RotationBox.Text = Deg(f.RotationDegrees);
			// The slider's range is -180..180 in the markup. A stored tilt outside it is shown
			// clamped on the slider, while the text shows the stored value.
			TiltSlider.Value = Math.Max(TiltSlider.Minimum, Math.Min(TiltSlider.Maximum, f.TiltDegrees));
			TiltValueText.Text = Deg(f.TiltDegrees) + "°";
			RoundEndsCheck.IsChecked = f.RoundEnds;
		}
		finally
		{
			_loading = wasLoading;
		}
	}

	private void OnFeatureSelected(object sender, SelectionChangedEventArgs e)
	{
		if (_loading)
			return;
		// Clearing the list reports -1. Ignoring it keeps _selectedFeature on the feature being
		// edited.
		if (FeatureList.SelectedIndex < 0)
			return;
		_selectedFeature = FeatureList.SelectedIndex;
		LoadSelectedIntoFields();
	}

	private void OnFeatureTextChanged(object sender, TextChangedEventArgs e) => OnFeatureFieldChanged();

	private void OnRoundEndsChanged(object sender, RoutedEventArgs e) => OnFeatureFieldChanged();

	private void OnTiltSliderChanged(object sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
	{
		if (_loading)
			return;
		ShapeFeature f = Selected;
		if (f == null || f.Kind != ShapeFeatureKind.Slots)
			return;
		f.TiltDegrees = TiltSlider.Value;
		TiltValueText.Text = Deg(f.TiltDegrees) + "°";
		// Only this summary entry is replaced, so the list is not rebuilt and the selection is
		// kept.
		int idx = _selectedFeature;
		if (idx >= 0 && idx < _featureSummaries.Count)
			_featureSummaries[idx] = Describe(f);
		Rebuild();
	}

	private void OnFeatureFieldChanged()
	{
		if (_loading)
			return;
		ShapeFeature f = Selected;
		if (f == null)
			return;
		f.Count = ParseInt(CountBox.Text, f.Count);
		f.Width = _parseLinear(WidthBox.Text, f.Width);
		f.InnerRadius = _parseLinear(InnerBox.Text, f.InnerRadius);
		if (f.Kind == ShapeFeatureKind.Slots)
		{
			f.OuterRadius = _parseLinear(OuterBox.Text, f.OuterRadius);
			f.RoundEnds = RoundEndsCheck.IsChecked == true;
		}
		f.RotationDegrees = ParseDeg(RotationBox.Text, f.RotationDegrees);

		int idx = _selectedFeature;
		if (idx >= 0 && idx < _featureSummaries.Count)
			_featureSummaries[idx] = Describe(f);
		Rebuild();
	}

	private void OnAddHole(object sender, RoutedEventArgs e)
	{
		_design.Features.Add(new ShapeFeature
		{
			Kind = ShapeFeatureKind.Holes,
			Count = 1,
			Width = _design.OuterDiameter / 5.0,
			InnerRadius = 0
		});
		RefreshFeatureList(_design.Features.Count - 1);
		Rebuild();
	}

	private void OnAddSlot(object sender, RoutedEventArgs e)
	{
		// Defaults scale with the grain. A 4-unit diameter gives four slots 0.25 wide, running
		// from radius 0.5 to 1.4.
		double outer = _design.OuterDiameter / 2.0;
		_design.Features.Add(new ShapeFeature
		{
			Kind = ShapeFeatureKind.Slots,
			Count = 4,
			Width = outer / 8.0,
			InnerRadius = outer / 4.0,
			OuterRadius = outer * 0.7
		});
		RefreshFeatureList(_design.Features.Count - 1);
		Rebuild();
	}

	private void OnDuplicateFeature(object sender, RoutedEventArgs e)
	{
		ShapeFeature f = Selected;
		if (f == null)
			return;
		_design.Features.Insert(_selectedFeature + 1, f.Clone());
		RefreshFeatureList(_selectedFeature + 1);
		Rebuild();
	}

	private void OnRemoveFeature(object sender, RoutedEventArgs e)
	{
		int idx = _selectedFeature;
		if (idx < 0 || idx >= _design.Features.Count)
			return;
		_design.Features.RemoveAt(idx);
		// Removing shifts the next feature into idx, so the selection stays put. It moves to the
		// last item when the removed one was last, and becomes -1 once the list is empty.
		RefreshFeatureList(Math.Min(idx, _design.Features.Count - 1));
		Rebuild();
	}

	// ==================== Ok / Cancel / Export ====================

	private void OnOk(object sender, RoutedEventArgs e)
	{
		string error = ValidateNow();
		if (error != null)
		{
			ShowError(error);
			return;
		}
		Result = _design;
		Close();
	}

	private void OnCancel(object sender, RoutedEventArgs e)
	{
		Result = null;
		Close();
	}

	private async void OnExportDxfClicked(object sender, RoutedEventArgs e)
	{
		IStorageProvider sp = StorageProvider;
		IStorageFile file = await sp.SaveFilePickerAsync(new FilePickerSaveOptions
		{
			Title = "Export grain cross-section to DXF",
			DefaultExtension = "dxf",
			FileTypeChoices = new[]
			{
				new FilePickerFileType("AutoCAD DXF (*.dxf)") { Patterns = new[] { "*.dxf" } }
			}
		});
		if (file == null)
			return;
		string path = file.TryGetLocalPath();
		// A file from a provider with no local path is skipped without a message.
		if (string.IsNullOrEmpty(path))
			return;
		ExportDxf(path);
	}

	/// <summary>Writes the current (valid) shape to a DXF file.</summary>
	internal void ExportDxf(string path)
	{
		// Validated here as well because this internal method can be called without going through
		// Rebuild.
		string error = ValidateNow();
		if (error != null)
		{
			ShowError(error);
			return;
		}
		try
		{
			DxfExport.Save(path, _design.Compile("Custom"));
			DiagnosticsText.Text = "Exported to " + Path.GetFileName(path) + ".";
		}
		catch (Exception ex)
		{
			ShowError("Could not export: " + ex.Message);
		}
	}

	// ==================== Preview & diagnostics ====================

	private void Rebuild()
	{
		// The polygon-only controls stay collapsed for a circular outer wall rather
		// than greying out, so the no-op fields are not a distraction.
		bool polygon = _design.OuterKind == ShapeOuterKind.Polygon;
		OuterSidesLabel.IsVisible = polygon;
		OuterSidesBox.IsVisible = polygon;
		OuterRotationLabel.IsVisible = polygon;
		OuterRotationBox.IsVisible = polygon;

		// Validation runs before Compile and drawing, so an invalid design never reaches the
		// rasterizer. ShowError also enables or disables OK.
		string validationError = ValidateNow();
		ShowError(validationError);
		if (validationError != null)
		{
			PreviewImage.Source = null;
			PreviewCaption.Text = "";
			DiagnosticsText.Text = "";
			return;
		}

		CustomGrainShape shape = _design.Compile("Custom");
		Grain preview = PreviewGrain(shape);
		try
		{
			using (var bitmap = new SKBitmap(PreviewPx, PreviewPx, SKColorType.Bgra8888, SKAlphaType.Unpremul))
			{
				preview.ToBitmap(bitmap);
				PreviewImage.Source = ToAvaloniaBitmap(bitmap);
			}
		}
		catch (Exception ex)
		{
			PreviewImage.Source = null;
			ShowError("Could not draw this shape: " + ex.Message);
			return;
		}

		int voidCount = 0;
		foreach (ShapeContour c in shape.Contours)
			if (c.Role == ContourRole.Void)
				voidCount++;
		PreviewCaption.Text = string.Format(CultureInfo.InvariantCulture,
			"{0} contours ({1} void{2}) · fits {3} {4} · drawn at the same scale the simulation rasterizes",
			shape.Contours.Length, voidCount, voidCount == 1 ? "" : "s",
			_fmtLinear(shape.MaxRadius() * 2.0), _unitLabel);

		ScheduleDiagnostics(shape);
	}

	/// <summary>
	/// A throwaway Grain used only for drawing the preview and for the shape
	/// analysis. The diameter is the outer wall, so the shape drawn is one that fits it.
	/// </summary>
	private Grain PreviewGrain(CustomGrainShape shape)
	{
		return new Grain
		{
			GrainType = 11,
			Diameter = _design.OuterDiameter,
			Length = 1.0,
			CustomShape = shape
		};
	}

	private string ValidateNow()
	{
		string designError = _design.Validate();
		if (designError != null)
			return designError;
		CustomGrainShape shape = _design.Compile("Custom");
		return shape.Validate(_design.OuterDiameter,
			Grain.ShapeFitToleranceFor(_design.OuterDiameter));
	}

	private void ShowError(string error)
	{
		ErrorText.Text = error ?? "";
		ErrorText.IsVisible = error != null;
		OkButton.IsEnabled = error == null;
	}

	// ----- Fully checking a shape is expensive, so it is done off the UI thread -----

	/// <summary>
	/// Analysing a shape is the most expensive thing this dialog does, so rebuilds
	/// within a few hundred milliseconds of each other coalesce: each one cancels the
	/// one before it, and only the final resting value is analysed. The work runs off
	/// the UI thread and results are applied back on it.
	/// </summary>
	private void ScheduleDiagnostics(CustomGrainShape shape)
	{
		CancellationTokenSource previous = _diagnosticsCts;
		// The new source is installed before the old one is cancelled, so _diagnosticsCts always
		// belongs to the latest request.
		_diagnosticsCts = new CancellationTokenSource();
		if (previous != null)
		{
			previous.Cancel();
			previous.Dispose();
		}
		CancellationToken token = _diagnosticsCts.Token;

		DiagnosticsText.Text = "Checking shape...";
		// Built here on the UI thread, so the background task works from this grain rather than
		// from _design, which later edits keep changing.
		Grain grain = PreviewGrain(shape);
		_ = Task.Run(async () =>
		{
			try
			{
				// This delay is the debounce. A rebuild within 350 ms cancels it, and the earlier
				// shape is never analysed.
				await Task.Delay(350, token).ConfigureAwait(false);
				List<ShapeDiagnostic> diagnostics = grain.AnalyseShape(token);
				if (token.IsCancellationRequested)
					return;
				var sb = new StringBuilder();
				foreach (ShapeDiagnostic d in diagnostics)
				{
					if (sb.Length > 0)
						sb.Append('\n');
					sb.Append("⚠ ").Append(d.Message);
				}
				string text = sb.Length > 0 ? sb.ToString() : "No problems found with this cross-section.";
				await Dispatcher.UIThread.InvokeAsync(
					() =>
					{
						// Checked again on the UI thread because a newer rebuild can cancel this
						// token after analysis finishes. Without the check, a stale result could
						// overwrite the newer "Checking shape..." text.
						if (!token.IsCancellationRequested)
							DiagnosticsText.Text = text;
					});
			}
			catch (OperationCanceledException)
			{
				// A later edit superseded this one. Expected.
			}
			catch (Exception ex)
			{
				await Dispatcher.UIThread.InvokeAsync(
					() =>
					{
						if (!token.IsCancellationRequested)
							DiagnosticsText.Text = "Could not check this shape: " + ex.Message;
					});
			}
		});
	}

	private static Bitmap ToAvaloniaBitmap(SKBitmap src)
	{
		using (var ms = new MemoryStream())
		{
			src.Encode(ms, SKEncodedImageFormat.Png, 100);
			// Encode leaves the stream at its end; rewinding lets the Bitmap read the PNG from the
			// first byte.
			ms.Position = 0;
			return new Bitmap(ms);
		}
	}

	// ==================== Click-to-place hit testing ====================

	/// <summary>Preview pixels per design unit.</summary>
	private double PreviewScale
		=> _design.OuterDiameter > 0 ? PreviewPx / _design.OuterDiameter : 0;

	/// <summary>Converts a preview pixel (top-left origin, 400x400) to design space, whose origin is the grain centre.</summary>
	private (double X, double Y) ToDesignSpace(Point p)
	{
		double scale = PreviewScale;
		// A non-positive diameter maps every pixel to the centre instead of dividing by zero.
		if (scale <= 0)
			return (0, 0);
		// Y is not flipped: design-space y grows downward like pixel y, so Atan2 angles here run
		// clockwise on screen. Hit testing and dragging both use this frame. A 4-unit diameter
		// gives 100 px per unit, so pixel (300, 200) maps to (1, 0).
		return ((p.X - PreviewPx / 2.0) / scale, (p.Y - PreviewPx / 2.0) / scale);
	}

	/// <summary>
	/// How close, in design space, a press must land to count as grabbing a
	/// feature's copy: six preview pixels' worth, at the current zoom.
	/// </summary>
	private double HitToleranceInches
		=> PreviewScale > 0 ? 6.0 / PreviewScale : 0;

	/// <summary>
	/// Which copy of which feature a press landed on, if any: a hole's disc, or a
	/// slot's rectangle. When several are within reach, the nearest one wins.
	/// </summary>
	private bool TryHitTest(double dx, double dy, out int featureIndex, out int copyIndex)
	{
		featureIndex = -1;
		copyIndex = -1;
		double tolerance = HitToleranceInches;
		double best = double.MaxValue;
		for (int i = 0; i < _design.Features.Count; i++)
		{
			ShapeFeature f = _design.Features[i];
			// This also keeps the per-copy angle below from dividing by zero.
			if (f.Count < 1)
				continue;
			for (int c = 0; c < f.Count; c++)
			{
				// Copies are spread evenly from the feature's rotation. Count 3 at 10° puts copies
				// at 10°, 130° and 250°.
				double copyRotationRadians = (f.RotationDegrees * Math.PI / 180.0) + (2.0 * Math.PI * c) / f.Count;
				double ex;
				double ey;
				bool inside;
				if (f.Kind == ShapeFeatureKind.Holes)
				{
					double cx = f.InnerRadius * Math.Cos(copyRotationRadians);
					double cy = f.InnerRadius * Math.Sin(copyRotationRadians);
					double radial = Math.Sqrt((dx - cx) * (dx - cx) + (dy - cy) * (dy - cy));
					ex = radial;
					ey = 0;
					inside = radial <= f.Width / 2.0 + tolerance;
				}
				else
				{
					double mid = (f.InnerRadius + f.OuterRadius) / 2.0;
					double half = (f.OuterRadius - f.InnerRadius) / 2.0;
					double px = dx - mid * Math.Cos(copyRotationRadians);
					double py = dy - mid * Math.Sin(copyRotationRadians);
					double headingRadians = copyRotationRadians + f.TiltDegrees * Math.PI / 180.0;
					double cosH = Math.Cos(headingRadians);
					double sinH = Math.Sin(headingRadians);
					double along = px * cosH + py * sinH;
					double across = -px * sinH + py * cosH;
					inside = Math.Abs(along) <= half + tolerance && Math.Abs(across) <= f.Width / 2.0 + tolerance;
					// Distance to the slot's centre segment, clamped to its length.
					double clampedAlong = Math.Max(-half, Math.Min(half, along));
					double dAlong = along - clampedAlong;
					ex = dAlong;
					ey = across;
				}
				if (!inside)
					continue;
				// Ranked by distance from the hole centre or from the slot's centre segment. Where
				// reach overlaps, the feature whose middle lies nearest the press wins.
				double distance = Math.Sqrt(ex * ex + ey * ey);
				if (distance < best)
				{
					best = distance;
					featureIndex = i;
					copyIndex = c;
				}
			}
		}
		return featureIndex >= 0;
	}

	/// <summary>Selects a feature in the list without running the list's selection handler.</summary>
	private void SelectFeatureQuietly(int index)
	{
		if (_selectedFeature == index)
			return; // no double-handling when the list selection already matches
		_selectedFeature = index;
		bool wasLoading = _loading;
		_loading = true;
		try
		{
			FeatureList.SelectedIndex = index;
		}
		finally
		{
			_loading = wasLoading;
		}
		LoadSelectedIntoFields();
	}

	private void OnPreviewPointerPressed(object sender, PointerPressedEventArgs e)
	{
		PointerPoint point = e.GetCurrentPoint(PreviewImage);
		if (!point.Properties.IsLeftButtonPressed)
			return;
		if (BeginDrag(e.GetPosition(PreviewImage)))
		{
			// Capture so a drag that runs off the edge still finishes cleanly -
			// without it a fast drag loses PointerReleased outside the preview's
			// bounds and the feature stays latched to the cursor.
			e.Pointer.Capture(PreviewImage);
			e.Handled = true;
		}
	}

	private void OnPreviewPointerMoved(object sender, PointerEventArgs e)
	{
		if (!_dragging)
		{
			// Show the grab cursor while hovering over a feature.
			(double dx, double dy) = ToDesignSpace(e.GetPosition(PreviewImage));
			PreviewImage.Cursor = TryHitTest(dx, dy, out _, out _) ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
			return;
		}
		ContinueDrag(e.GetPosition(PreviewImage));
		e.Handled = true;
	}

	private void OnPreviewPointerReleased(object sender, PointerReleasedEventArgs e) => EndDrag();

	private void OnPreviewPointerCaptureLost(object sender, PointerCaptureLostEventArgs e) => EndDrag();

	private void OnPreviewPointerExited(object sender, PointerEventArgs e)
	{
		if (!_dragging)
			PreviewImage.Cursor = Cursor.Default;
	}

	/// <summary>
	/// Starts dragging the feature copy under a preview pixel; false when the
	/// press landed on no feature.
	/// </summary>
	internal bool BeginDrag(Point pixel)
	{
		(double dx, double dy) = ToDesignSpace(pixel);
		if (!TryHitTest(dx, dy, out int featureIndex, out int copyIndex))
			return false;

		ShapeFeature f = _design.Features[featureIndex];
		_dragging = true;
		_dragFeatureIndex = featureIndex;
		_dragCopyIndex = copyIndex;
		// The direction the grabbed copy points, so a slot keeps that heading while dragged.
		_dragHeadingDegrees = f.RotationDegrees + 360.0 * copyIndex / f.Count + f.TiltDegrees;
		SelectFeatureQuietly(featureIndex);
		return true;
	}

	internal void ContinueDrag(Point pixel)
	{
		if (!_dragging)
			return;

		ShapeFeature f = _design.Features[_dragFeatureIndex];
		(double dx, double dy) = ToDesignSpace(pixel);
		double pointDegrees = Math.Atan2(dy, dx) * 180.0 / Math.PI;
		// Subtract the grabbed copy's offset so that copy is the one following the pointer.
		f.RotationDegrees = pointDegrees - 360.0 * _dragCopyIndex / f.Count;

		double radius = Math.Sqrt(dx * dx + dy * dy);
		double outer = _design.OuterDiameter / 2.0;
		if (f.Kind == ShapeFeatureKind.Holes)
		{
			// Clamped so the hole stays inside the outer wall.
			double maxRadial = Math.Max(0, outer - f.Width / 2.0);
			f.InnerRadius = Math.Max(0, Math.Min(radius, maxRadial));
		}
		else
		{
			// The slot keeps its length and heading; its centre follows the pointer,
			// pulled toward the grain centre until every corner (and cap) fits inside
			// the outer wall.
			double half = (f.OuterRadius - f.InnerRadius) / 2.0;
			double headingRadians = _dragHeadingDegrees * Math.PI / 180.0;
			double hx = Math.Cos(headingRadians);
			double hy = Math.Sin(headingRadians);
			double nx = -hy;
			double ny = hx;
			double halfWidth = f.Width / 2.0;
			double[] signs = { -1.0, 1.0 };

			// Farthest distance from the grain centre reached by a slot centred at (mx, my). That
			// is the four rectangle corners, plus each end-cap centre pushed out by half the width
			// when the ends are rounded.
			double ReachAt(double mx, double my)
			{
				double maxRadial = 0;
				foreach (double sa in signs)
				{
					foreach (double sb in signs)
					{
						double along = mx + sa * half * hx + sb * halfWidth * nx;
						double across = my + sa * half * hy + sb * halfWidth * ny;
						maxRadial = Math.Max(maxRadial, Math.Sqrt(along * along + across * across));
					}
				}
				if (f.RoundEnds)
				{
					foreach (double sa in signs)
					{
						double capX = mx + sa * half * hx;
						double capY = my + sa * half * hy;
						maxRadial = Math.Max(maxRadial, Math.Sqrt(capX * capX + capY * capY) + halfWidth);
					}
				}
				return maxRadial;
			}

			double reprojectedX = dx;
			double reprojectedY = dy;
			if (ReachAt(reprojectedX, reprojectedY) > outer)
			{
				// Bisect along the line to the centre for the farthest position that still fits.
				double lo = 0;
				double hi = 1;
				// Forty halvings of the 0..1 fraction fix the fit point to about 1e-12 of the
				// pointer distance. lo only grows on a fitting sample, so if nothing on the line
				// fits, lo stays 0 and the slot centre lands on the grain centre.
				for (int iter = 0; iter < 40; iter++)
				{
					double mid = (lo + hi) / 2;
					if (ReachAt(dx * mid, dy * mid) <= outer)
						lo = mid;
					else
						hi = mid;
				}
				reprojectedX = dx * lo;
				reprojectedY = dy * lo;
			}
			radius = Math.Sqrt(reprojectedX * reprojectedX + reprojectedY * reprojectedY);
			f.InnerRadius = radius - half;
			f.OuterRadius = radius + half;
			// Tilt keeps the slot pointing the way it did when the drag started.
			f.TiltDegrees = Normalize(_dragHeadingDegrees - pointDegrees);
		}

		// Refilling the fields makes the boxes follow the drag. This relies on BeginDrag having
		// made the dragged feature the selected one.
		LoadSelectedIntoFields();
		if (_selectedFeature >= 0 && _selectedFeature < _featureSummaries.Count)
			_featureSummaries[_selectedFeature] = Describe(f);
		Rebuild();
	}

	internal void EndDrag()
	{
		// Runs on both release and capture loss, so it can be called twice for one drag.
		_dragging = false;
		_dragFeatureIndex = -1;
	}

	// ==================== Parsing helpers ====================

	private static string Deg(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

	/// <summary>Keeps an angle in the (-180, 180] band.</summary>
	private static double Normalize(double degrees)
	{
		// C#'s % keeps the dividend's sign, so both corrections are needed. -190 stays -190 and
		// becomes 170; 540 gives 180, which stays.
		double r = degrees % 360.0;
		if (r > 180.0)
			r -= 360.0;
		if (r <= -180.0)
			r += 360.0;
		return r;
	}

	private static double ParseDeg(string s, double fallback)
		=> double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : fallback;

	private static int ParseInt(string s, int fallback)
		=> int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback;
}
