using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PelteTix.Thermo.Ingredients;

namespace PelteTix.UI.Dialogs;

/// <summary>
/// Dialog for importing ingredients from a ProPEP file.
///
/// Every ingredient in the file is shown as a row with a checkbox, with a
/// filter and quick ways to tick all rows, none, or only the ingredients
/// that are not already in the user's table.
/// </summary>
public partial class PepcodedImportWindow : Window
{
    readonly List<ImportRow> _rows = new();
    readonly ObservableCollection<ImportRow> _visible = new();

    public PepcodedImportWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds the chooser for an import already parsed from disk.
    /// </summary>
    public PepcodedImportWindow(PepcodedImport import, IngredientTable table, string fileName)
        : this()
    {
        var conflicted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var conflict in import.Conflicts)
        {
            conflicted.Add(conflict.First.Name);
            conflicted.Add(conflict.Second.Name);
        }

        foreach (var ingredient in import.Ingredients)
        {
            var existing = table?.Find(ingredient.Name);
            var row = new ImportRow(
                ingredient,
                alreadyPresent: existing != null,
                conflicted: conflicted.Contains(ingredient.Name));
            row.PropertyChanged += (_, __) => UpdateCount();
            _rows.Add(row);
        }

        Grid.ItemsSource = _visible;

        Summary.Text =
            $"Read {import.Ingredients.Count} ingredients from {fileName}.";

        if (import.Skipped.Count > 0)
        {
            var details = import.Details();
            Details.Text = details;
            Details.IsVisible = true;
        }

        Warning.Text =
            "These values come from the file as-is and PelteTix has not checked " +
            "any of them. Anything you import is stored in your own overlay and " +
            "can be edited or deleted afterwards.";

        ApplyFilter();
        UpdateCount();
    }

    void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // Stretch the dialog to the working height of the screen it opened on.
        var screen = Screens?.ScreenFromWindow(this) ?? Screens?.Primary;
        if (screen == null)
        {
            return;
        }

        var scaling = screen.Scaling <= 0 ? 1.0 : screen.Scaling;
        var area = screen.WorkingArea; // physical pixels, top-left origin
        var height = area.Height / scaling - 40;
        if (height < MinHeight)
        {
            return;
        }

        Height = height;
        Position = new PixelPoint(Position.X, area.Y + (int)(20 * scaling));
    }

    DataGrid Grid => this.FindControl<DataGrid>("Rows");
    TextBox Filter => this.FindControl<TextBox>("FilterBox");
    TextBlock Summary => this.FindControl<TextBlock>("SummaryText");
    TextBlock Details => this.FindControl<TextBlock>("DetailsText");
    TextBlock Warning => this.FindControl<TextBlock>("WarningText");
    TextBlock Count => this.FindControl<TextBlock>("CountText");

    void ApplyFilter()
    {
        var query = Filter.Text?.Trim() ?? "";
        _visible.Clear();
        foreach (var row in _rows)
        {
            if (query.Length == 0 ||
                row.Name.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                row.Formula.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0)
            {
                _visible.Add(row);
            }
        }
    }

    void UpdateCount()
    {
        int selected = _rows.Count(r => r.Selected);
        int skipping = _rows.Count(r => r.Selected && r.AlreadyPresent);

        var text = $"{selected} of {_rows.Count} selected";
        if (_visible.Count != _rows.Count)
        {
            text += $" ({_visible.Count} shown)";
        }
        if (skipping > 0)
        {
            text += $" - {skipping} already in your table and will be skipped";
        }
        Count.Text = text;
    }

    void OnFilterChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter();
        UpdateCount();
    }

    void OnSelectAllClicked(object sender, RoutedEventArgs e) =>
        SetVisible(_ => true);

    void OnSelectNoneClicked(object sender, RoutedEventArgs e) =>
        SetVisible(_ => false);

    void OnSelectNewClicked(object sender, RoutedEventArgs e) =>
        SetVisible(r => !r.AlreadyPresent);

    void SetVisible(Func<ImportRow, bool> predicate)
    {
        foreach (var row in _visible)
        {
            row.Selected = predicate(row);
        }
        UpdateCount();
    }

    void OnImportClicked(object sender, RoutedEventArgs e) => Close(Chosen());

    void OnCancelClicked(object sender, RoutedEventArgs e) => Close(null);

    /// <summary>
    /// What the user asked to import: ticked rows that are not already in
    /// the table. Ticked-but-already-present rows are skipped rather than
    /// imported a second time.
    /// </summary>
    internal List<Ingredient> Chosen() =>
        _rows.Where(r => r.Selected && !r.AlreadyPresent)
             .Select(r => r.Ingredient)
             .ToList();

    /// <summary>All rows in the table, selected or not, for inspection.</summary>
    internal IReadOnlyList<ImportRow> AllRows => _rows;

    /// <summary>Rows that pass the current filter, for inspection.</summary>
    internal IReadOnlyList<ImportRow> VisibleRows => _visible;
}
