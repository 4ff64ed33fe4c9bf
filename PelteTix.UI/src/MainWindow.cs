using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PelteTix.Core;
using PelteTix.Thermo;
using PelteTix.UI.Dialogs;
using PelteTix.UI.Rendering;
using PelteTix.UI.Session;
using ScottPlot;
using ScottPlot.Avalonia;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;

// Named controls are assigned by the generated InitializeComponent.
#pragma warning disable CS8618 // non-nullable fields assigned in generated InitializeComponent

namespace PelteTix.UI;

/// <summary>The burn simulator's main window.</summary>
public partial class MainWindow : Window
{
  private string? _currentFilePath;
  private bool _hasSimData;
  /// <summary>
  /// Pairs with _simulatePending. Requests that arrive while this is true are not started directly.
  /// </summary>
  private bool _simRunning;
  // Simulate() requests arriving mid-run are remembered and replayed as one
  // follow-up run.
  private bool _simulatePending;
  private CancellationTokenSource? _simCts;
  // Show the out-of-trials popup only once.
  private bool _outOfTrialsAlertShown;
  // Set while the window rebuilds its own UI so the field TextChanged
  // handlers don't mark the document as edited spuriously.
  private bool _suppressFieldEvents;
  private bool _isDirty;
  private bool _closeConfirmed;
  private bool _closing;        // exit irrevocably in progress; never cancel Closing.
  // Window/display behaviour settings.
  private AppSettings _appSettings = AppSettings.Default;
  /// <summary>
  /// Starts at UpperLeft, one of the LegendCorners; the constructor replaces it with the saved corner.
  /// </summary>
  private Alignment _legendAlignment = Alignment.UpperLeft;
  // True while the thrust-curve legend is minimized.
  private bool _legendMinimized;
  // Burn-time marker on the plot.
  private ScottPlot.Plottables.VerticalLine _erodePlayhead;

  // Display unit mode. The simulation still runs in US customary units; this
  // only governs the displayed fields.
  private bool _metricUnits;

  // Days between silent update checks.
  private const int VersionCheckIntervalDays = 7;

  // Entitlement notices already shown this session.
  private bool _revocationNoticeShown;
  private bool _expiryNoticeShown;

  // Collapsible sections: each header toggles its body between visible and
  // hidden.
  private bool _grainEditorExpanded;
  // Whether each area has been dragged off its default split.
  private bool _grainEditorOverridden;
  private bool _crossSectionOverridden;
  // Whether the graph area has been dragged off its default fill.
  private bool _graphSectionOverridden;

  // ▼ expanded / ▶ collapsed chevrons.
  private static Geometry? _expandedChevron;
  private static Geometry? _collapsedChevron;

  // Compact hint shown next to a collapsed header.
  private const string CollapsedHint = "hidden - click to show";

  private const double GrainGridRowHeight = 26.0;   // standard DataGrid row.
  private const double GrainGridHeaderHeight = 34.0; // standard DataGrid header.

  // Measured grid metrics; the constants are the fallback.
  private double _measuredGridRowHeight;
  private double _measuredGridHeaderHeight;

  // True once saved layout state was applied or seeded.
  private bool _layoutRestored;

  // The graph row's minimum height.
  private const double GraphRowMinHeight = 120.0;

  // Propellant editor state:
  //   _propellantEditing        - fields currently hold a loaded propellant
  //   _propellantEditOriginalName - its name at load
  private bool _propellantEditing;
  private string? _propellantEditOriginalName;

  // The propellant bound to the burn-rate thumbnail.
  private Propellant? _burnRatePlotPropellant;

  // psi floor of the thumbnail's Y axis.
  private const double BurnRatePlotMinimumMaxPsi = 1500.0;

  // Custom grain shape being edited.
  private CustomGrainShape? _editorCustomShape;

  private const string RevolvedScalesProfileTip =
    "Stretches the imported profile to this size. The profile fixes the " +
    "grain's shape and proportions; length and diameter say how big it is.";

  // Imported revolution profile.
  private MeridionalOutline? _editorRevolvedProfile;

  // Shape design being edited.
  private GrainShapeDesign? _editorShapeDesign;

  // Set while the section tab selection is changed programmatically.
  private bool _restoringSectionTab;

  // Default heights of the axial and 3D bands.
  private const double DefaultAxialBandHeight = 210;
  private const double DefaultView3DBandHeight = 380;

  // Guards band <-> slider feedback.
  private bool _bandSliderSyncing;

  // Cross-section preview size limits.
  private const double MinCrossSectionPreview = 90.0;
  private const double MaxCrossSectionPreview = 200.0;
  private const double CrossSectionColumnFurniture = 0.0;

  // Remembers the split's height the moment a fill pass replaces it.
  private double _bandFillPriorSplit;
  private const double MinSectionBandHeight = 150.0;
  private const double MaxSectionBandHeight = 2400.0;

  // Erosion preview result for the selected grain.
  private ErosionResult? _erodeResult;

  // Slider maximum with nothing erodible selected.
  private const double PlaceholderErodeMaximum = 10.0;

  private const int ErodePreviewBitmapPx = 220;

  // Erosion playback icons and state.
  private static Geometry? _erodePlayIcon;

  private static Geometry? _erodeStopIcon;
  private DispatcherTimer? _erodePlayTimer;
  private bool _erodePlaying;

  private bool _erodeResetting;

  // Wall-clock floor between playback steps (about 30 Hz).
  private const double ErodePlayMinIntervalMs = 33.0;

  // Grain cell editing state.
  private bool _grainCellEditing;
  private bool _grainCellEditSeeded;
  private bool _suppressGrainRowEvents;

  // Name of the propellant being saved; null for Save As.
  private string? _propSaveAsDialogName;

  // Thermo editor state.
  private string? _thermoEditorReadback;
  private string? _thermoPromptAnsweredWith;

  private string? _thermoTargetName;

  private const string PhantomRowViewMessage =
    "No grain selected - click a grain row to show the motor";

  // Nozzle field tooltips.
  private const string ThroatPickerTip =
    "Nozzle throat diameter - what Kn is measured against, and the strongest single " +
    "lever on chamber pressure.\n\n" +
    "Right-click this field for two shortcuts:\n" +
    "• 1/64\" increments - the sizes throats are actually drilled and reamed to. " +
    "Picking one replaces the fractional part of the value and keeps the whole " +
    "inches, so 1.25 becomes 1.078125 when you pick 5/64\".\n" +
    "• Loki Nozzle #'s - Loki's nozzle number is simply the throat in 64ths, so " +
    "#24 is 24/64\" = 0.3750\". Picking one also fills in Exit dia for the sizes " +
    "Loki publishes one for (38mm, 54mm and 76mm).\n\n" +
    "The menu always reads in inches, since both catalogs are inch-based, but the " +
    "value written into the field is converted to whatever units are currently " +
    "displayed.";

  /// <summary>
  /// Exit dia is filled from LokiNozzleCatalog. Entries whose exit diameter is null, such as the
  /// 29mm, 98mm and 114mm sizes, have none to fill.
  /// </summary>
  private const string ExitDiaTip =
    "Nozzle exit diameter. Used with the throat above to compute the expansion ratio, " +
    "and so the thrust coefficient, whenever Thrust method is Nozzle geometry.\n\n" +
    "Right-clicking Throat dia and picking a Loki nozzle number fills this in too, " +
    "for the motor sizes Loki publishes an exit diameter for. " +
    "Action > Find Best Nozzle Exit Diameter... will solve for it against your " +
    "ambient pressure.";

  // Motor-level nozzle convention.
  private bool? _motorNozzleStacked;

  private PelteTix.UI.Dialogs.CharacterizeWindow? _characterizeWindow;

  // The Action menu's "Find Best Nozzle Exit Diameter..." window.
  private PelteTix.UI.Dialogs.NozzleOptimizerWindow? _nozzleOptimizerWindow;

  // ===== Thrust-plot legend =====

  // Size of the legend's per-series chip and the series stroke width.
  private const float LegendChipSize = 14f;
  private const float SeriesLineWidth = 2f;

  private static Action<object>? ObjectAction;
}
