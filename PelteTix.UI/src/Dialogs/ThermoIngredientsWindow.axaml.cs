/*
 * Builds a propellant recipe as editable rows, each with an autocompleting ingredient name, an
 * amount and a Remove button, and keeps a running amount total in the column header. Analyze and
 * OK both go through TryReadRecipe, which turns the rows into ingredients with
 * ThermoRecipe.TryBuild and then checks the chamber pressure. Analyze runs PropellantAnalyzer with
 * sea-level ambient as the exit pressure and fills in the result fields, while OK closes the
 * window with a Result. After the ingredient editor closes, the table is reloaded from the overlay
 * file and every row's name list is pointed at the new names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PelteTix.Core;
using PelteTix.Thermo;
using PelteTix.Thermo.Ingredients;
using PelteTix.UI.Session;

namespace PelteTix.UI.Dialogs;

/// <summary>
/// Lets the user enter a propellant's recipe, analyze its equilibrium performance at a chamber
/// pressure, and return the recipe and pressure to the caller.
/// </summary>
public partial class ThermoIngredientsWindow : Window
{
    /// <summary>
    /// Used in place of a caller's pressure that is zero or negative.
    /// </summary>
    public const double DefaultChamberPressurePsi = 1000;

    /// <summary>Sea-level ambient pressure, the exit pressure of the ideal expansion.</summary>
    private const double AmbientPressurePsi = 14.7;

    /// <summary>
    /// Replaced as a whole after the ingredient editor closes, so the name lists and Table must
    /// read it again rather than keep a copy.
    /// </summary>
    private IngredientTable _ingredients;
    /// <summary>
    /// One sorted list shared by every row's name box; since it is replaced rather than changed in
    /// place, RefreshKnownNames has to reassign ItemsSource on the rows that already exist.
    /// </summary>
    private IReadOnlyList<string> _knownNames = Array.Empty<string>();
    /// <summary>
    /// Also serves as the pressure TryReadRecipe reports when the recipe itself fails to build.
    /// </summary>
    private double _defaultChamberPressurePsi = DefaultChamberPressurePsi;
    private string _overlayPath = IngredientTable.DefaultOverlayPath;

    public ThermoIngredientsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// RefreshKnownNames runs before any AddRow so that the new rows pick up the table's names.
    /// </summary>
    public ThermoIngredientsWindow(Propellant propellant, IngredientTable ingredients, double chamberPressurePsi, string? overlayPath = null) : this()
    {
        _ingredients = ingredients ?? IngredientTable.SeedOnly();
        _overlayPath = string.IsNullOrWhiteSpace(overlayPath) ? IngredientTable.DefaultOverlayPath : overlayPath;
        RefreshKnownNames();
        // A pressure of 0 or -5, for example, becomes 1000.
        _defaultChamberPressurePsi = chamberPressurePsi > 0 ? chamberPressurePsi : DefaultChamberPressurePsi;
        this.FindControl<TextBox>("ChamberPressureBox")!.Text = _defaultChamberPressurePsi.ToString("0.##", CultureInfo.CurrentCulture);

        if (propellant is not null)
        {
            Title = "Ingredients - " + propellant.Name + " (ProPEP-style analysis)";
            foreach (var row in ThermoRecipe.ToRows(propellant.Ingredients))
                AddRow(row);

            // The notice stays hidden otherwise; nothing in this window hides it again.
            if (propellant.ThermoValuesAreStale)
            {
                var stale = this.FindControl<TextBlock>("StaleText")!;
                stale.Text = "The ingredients below have changed since these performance values were computed. Analyze and click Save to bring them up to date.";
                stale.IsVisible = true;
            }
        }

        // Always appends one blank row after the recipe, giving the user an empty line to type
        // into.
        AddRow(new ThermoRecipe.Row());
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Gives focus to the first row panel, if there is one.
        Rows.Children.OfType<Control>().FirstOrDefault()?.Focus();
    }

    /// <summary>
    /// Looked up by name on every access rather than cached.
    /// </summary>
    private StackPanel Rows => this.FindControl<StackPanel>("RowsPanel")!;

    private TextBlock? AmountHeader => this.FindControl<TextBlock>("AmountHeaderText");

    /// <summary>
    /// The controls are added in the order Remove, amount, name and docked right, so Remove sits at
    /// the far right, the amount to its left, and the name box fills the remaining width.
    /// </summary>
    private void AddRow(ThermoRecipe.Row? row)
    {
        var panel = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };

        var remove = new Button
        {
            Content = "Remove",
            Width = 80,
            Margin = new Thickness(6, 0, 0, 0)
        };
        // The lambda captures this row's panel, so each button removes only its own row and then
        // recomputes the total.
        remove.Click += (_, _) =>
        {
            Rows.Children.Remove(panel);
            UpdateTotal();
        };
        DockPanel.SetDock(remove, Dock.Right);

        var amount = new TextBox
        {
            Width = 90,
            Text = row?.Amount ?? "",
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        amount.TextChanged += (_, _) => UpdateTotal();
        DockPanel.SetDock(amount, Dock.Right);

        var name = new AutoCompleteBox
        {
            ItemsSource = _knownNames,
            FilterMode = AutoCompleteFilterMode.Contains,
            Text = row?.Name ?? "",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinimumPrefixLength = 0
        };
        // Tab from the name goes straight to the amount, rather than into the drop-down.
        name.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // The handler is added with tunnelling so it runs before the name box's inner text
            // handling sees the key; Shift+Tab is left alone because the modifiers must be none.
            if (e.Key == Key.Tab && e.KeyModifiers == KeyModifiers.None)
            {
                amount.Focus();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);

        name.TabIndex = 0;
        amount.TabIndex = 1;
        remove.TabIndex = 2;

        panel.Children.Add(remove);
        panel.Children.Add(amount);
        panel.Children.Add(name);
        Rows.Children.Add(panel);
        UpdateTotal();
    }

    /// <summary>
    /// Sums the first TextBox in each row, which is the amount box, since AutoCompleteBox is not a
    /// TextBox. Each amount is parsed with the current culture and then the invariant one; blank or
    /// unparseable text counts as 0.
    /// </summary>
    private void UpdateTotal()
    {
        var total = Rows.Children.OfType<DockPanel>()
            .Select(p => p.Children.OfType<TextBox>().FirstOrDefault()?.Text)
            .Select(text =>
            {
                if (!double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
                    && !double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    return 0.0;
                return value;
            })
            .Sum();

        var header = AmountHeader;
        // The header lookup returns null when no control has that name, and the total is then not
        // displayed.
        if (header is null)
            return;

        header.Text = "Amount (total " + total.ToString("0.###", CultureInfo.CurrentCulture) + ")";
        // Amounts of 60 and 40 total 100 and turn green, as would 99.96; a total of 99.9 misses
        // the 0.05 tolerance.
        if (Math.Abs(total - 100) < 0.05)
        {
            header.Foreground = Brushes.SeaGreen;
            return;
        }

        // Returns the header to its styled default colour.
        header.ClearValue(TextBlock.ForegroundProperty);
    }

    private void OnAddRowClicked(object? sender, RoutedEventArgs e)
    {
        AddRow(new ThermoRecipe.Row());
    }

    private void RefreshKnownNames()
    {
        _knownNames = _ingredients.All
            .Select(i => i.Name)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Rows created before the reload still hold the old list, so each is repointed here.
        foreach (var box in Rows.Children.OfType<DockPanel>().SelectMany(p => p.Children.OfType<AutoCompleteBox>()))
            box.ItemsSource = _knownNames;
    }

    private async void OnEditIngredientsClicked(object? sender, RoutedEventArgs e)
    {
        // The table is reloaded from the overlay file once the editor closes, whatever was changed
        // there; if loading fails, the window falls back to the seed table and shows a warning.
        await new IngredientEditorWindow(_ingredients, _overlayPath).ShowDialog(this);
        try
        {
            _ingredients = IngredientTable.Load(_overlayPath);
        }
        catch (Exception ex)
        {
            ShowError("Ingredient overlay could not be reloaded (" + ex.Message + ") - using the built-in table only.");
            _ingredients = IngredientTable.SeedOnly();
        }

        RefreshKnownNames();
    }

    /// <summary>
    /// Returns the raw text of every row, blank ones included, leaving ThermoRecipe.TryBuild to
    /// decide what they mean.
    /// </summary>
    internal List<ThermoRecipe.Row> ReadRows() =>
        Rows.Children.OfType<DockPanel>()
            .Select(p => new ThermoRecipe.Row(
                p.Children.OfType<AutoCompleteBox>().FirstOrDefault()?.Text,
                p.Children.OfType<TextBox>().FirstOrDefault()?.Text))
            .ToList();

    /// <summary>
    /// Trying the invariant culture second means "1000.5" still parses in a locale that uses a
    /// comma as its decimal separator.
    /// </summary>
    private bool TryReadChamberPressure(out double psi, out string? error)
    {
        error = null;
        var text = this.FindControl<TextBox>("ChamberPressureBox")!.Text?.Trim() ?? "";
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out psi)
            && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out psi))
        {
            error = "'" + text + "' is not a chamber pressure.";
            return false;
        }

        // A value equal to ambient, 14.7, is rejected too, because the ideal expansion needs the
        // chamber above the exit pressure.
        if (psi <= AmbientPressurePsi)
        {
            error = $"Chamber pressure must be above ambient ({AmbientPressurePsi} psi).";
            return false;
        }

        return true;
    }

    private void OnAnalyzeClicked(object? sender, RoutedEventArgs e)
    {
        if (!TryReadRecipe(out var ingredients, out var psi, out var error))
        {
            ShowError(error);
            return;
        }

        ThermoResult result;
        try
        {
            result = PropellantAnalyzer.Analyze(
                ingredients.Select(i => new ThermoIngredient(i.Name, i.MassFraction)).ToList(),
                psi, AmbientPressurePsi, _ingredients);
        }
        catch (ThermoAnalysisException ex)
        {
            ShowError(ex.Message);
            // Clears the results so figures from an earlier recipe are not shown next to the
            // error.
            ClearResults();
            return;
        }

        // Hides any error left over from an earlier attempt.
        ShowError(null);
        ShowResults(result);
    }

    private bool TryReadRecipe(out List<PropellantIngredient> ingredients, out double psi, out string? error)
    {
        // Set first because the out parameter needs a value even when TryBuild fails before the
        // pressure is read.
        psi = _defaultChamberPressurePsi;
        if (!ThermoRecipe.TryBuild(ReadRows(), out ingredients, out error))
            return false;
        return TryReadChamberPressure(out psi, out error);
    }

    private void ShowResults(ThermoResult result)
    {
        this.FindControl<TextBlock>("ResultCStarText")!.Text = result.CStarFtPerSec.ToString("0", CultureInfo.CurrentCulture);
        this.FindControl<TextBlock>("ResultIspText")!.Text = result.IdealIspSeconds.ToString("0.0", CultureInfo.CurrentCulture);
        this.FindControl<TextBlock>("ResultThroatIspText")!.Text = result.ThroatIspSeconds.ToString("0.0", CultureInfo.CurrentCulture);
        this.FindControl<TextBlock>("ResultTempText")!.Text = result.CombustionTempR.ToString("0", CultureInfo.CurrentCulture);
        this.FindControl<TextBlock>("ResultGammaText")!.Text = result.Gamma.ToString("0.0000", CultureInfo.CurrentCulture);
        this.FindControl<TextBlock>("ResultMolarMassText")!.Text = result.MolarMass.ToString("0.00", CultureInfo.CurrentCulture);
        this.FindControl<TextBlock>("ResultDensityText")!.Text = result.DensityLbPerIn3.ToString("0.00000", CultureInfo.CurrentCulture);
        // Each product becomes one line such as "Al2O3 (condensed)   0.1000", with the mole
        // fraction in the current culture.
        this.FindControl<ItemsControl>("ProductsList")!.ItemsSource = result.Products
            .Select(p => $"{p.Name}{(p.IsCondensed ? " (condensed)" : "")}   {p.MoleFraction:0.0000}")
            .ToList();
    }

    private void ClearResults()
    {
        // These names must match the ones ShowResults fills in, or stale values would survive a
        // failed analysis.
        foreach (var name in new[] { "ResultCStarText", "ResultIspText", "ResultThroatIspText", "ResultTempText", "ResultGammaText", "ResultMolarMassText", "ResultDensityText" })
            this.FindControl<TextBlock>(name)!.Text = "";
        this.FindControl<ItemsControl>("ProductsList")!.ItemsSource = null;
    }

    private void ShowError(string? message)
    {
        var errorText = this.FindControl<TextBlock>("ErrorText")!;
        errorText.Text = message ?? "";
        // Null or empty text hides the error block entirely.
        errorText.IsVisible = !string.IsNullOrEmpty(message);
    }

    private void OnOkClicked(object? sender, RoutedEventArgs e)
    {
        if (!TryReadRecipe(out var ingredients, out var psi, out var error))
        {
            ShowError(error);
            return;
        }

        // OK validates the recipe and pressure but does not require a prior Analyze.
        Close(new Result(ingredients, psi));
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e)
    {
        // A null result tells the caller the dialog was cancelled.
        Close(null);
    }

    /// <summary>The ingredient table as it stands when the dialog closes, with any editor changes.</summary>
    internal IngredientTable Table => _ingredients;

    /// <summary>What the dialog hands back when the user saves.</summary>
    public sealed class Result
    {
        public List<PropellantIngredient> Ingredients { get; }

        public double ChamberPressurePsi { get; }

        /// <summary>
        /// The list is stored as passed, not copied.
        /// </summary>
        public Result(List<PropellantIngredient> ingredients, double chamberPressurePsi)
        {
            Ingredients = ingredients;
            ChamberPressurePsi = chamberPressurePsi;
        }
    }
}
