/*
 * Avalonia dialog for viewing, adding, overriding and reverting ingredients, keeping every change
 * in a per-user overlay file. A filterable name list drives a form: selecting a name fills the
 * fields, and Save validates them, builds an Ingredient and writes the overlay. Revert either
 * restores the shipped entry or removes a user-added one. Import reads a ProPEP PEPCODED.DAF file,
 * lets the user pick entries in a review dialog, and adds only names the table lacks. Every edit
 * replaces _table with the table returned by With or Revert and then saves it, while _selectedName
 * records which entry the form shows.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PelteTix.Thermo.Ingredients;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PelteTix.UI.Dialogs;

/// <summary>
/// Browse, add and correct ingredients without hand-editing the overlay file.
///
/// Writes to the overlay path it was given, or to <see cref="IngredientTable.DefaultOverlayPath"/>
/// when none was given.
/// </summary>
public partial class IngredientEditorWindow : Window
{
    /// <summary>
    /// Defaults to the seed-only table so the parameterless constructor has something to hold; only
    /// the two-argument constructor sets the overlay path, fills the role choices and loads the
    /// list.
    /// </summary>
    private IngredientTable _table = IngredientTable.SeedOnly();
    private readonly string _overlayPath;
    /// <summary>
    /// Name of the ingredient currently in the form, or null while the form shows a new, unsaved
    /// entry; Revert does nothing while it is null.
    /// </summary>
    private string? _selectedName;

    public IngredientEditorWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so InitializeComponent has built the controls before
    /// the FindControl properties below are used.
    /// </summary>
    public IngredientEditorWindow(IngredientTable table, string overlayPath) : this()
    {
        _table = table ?? IngredientTable.SeedOnly();
        // A null, empty or whitespace path falls back to the default overlay location.
        _overlayPath = string.IsNullOrWhiteSpace(overlayPath)
            ? IngredientTable.DefaultOverlayPath
            : overlayPath;

        // Offers every IngredientRole value, so the role combo box stays in step with the enum.
        Role.ItemsSource = System.Enum.GetValues<IngredientRole>().ToList();
        RefreshList();
        // RefreshList without a name selects nothing, so the window opens on a blank form.
        ShowNew();
    }

    // ----- list ----------------------------------------------------------------

    private TextBox Filter => this.FindControl<TextBox>("FilterBox")!;
    /// <summary>
    /// Each property looks its control up by name on every access; the null-forgiving operator
    /// relies on the XAML defining each name.
    /// </summary>
    private ListBox List => this.FindControl<ListBox>("IngredientsList")!;
    private TextBlock Status => this.FindControl<TextBlock>("StatusText")!;
    private TextBlock Error => this.FindControl<TextBlock>("ErrorText")!;

    private TextBox NameField => this.FindControl<TextBox>("NameBox")!;
    private ComboBox Role => this.FindControl<ComboBox>("RoleCombo")!;
    private TextBox Formula => this.FindControl<TextBox>("FormulaBox")!;
    private TextBox Heat => this.FindControl<TextBox>("HeatBox")!;
    private TextBox Density => this.FindControl<TextBox>("DensityBox")!;
    private TextBox Source => this.FindControl<TextBox>("SourceBox")!;
    private Button Revert => this.FindControl<Button>("RevertButton")!;

    /// <summary>
    /// Keeps names that contain the filter text anywhere, ignoring case; for example "nit" keeps
    /// both "Ammonium Nitrate" and "Nitrocellulose". An empty filter keeps all names.
    /// </summary>
    private void RefreshList(string? selectAfter = null)
    {
        var filter = Filter.Text?.Trim() ?? "";
        var names = _table.All
            .Select(i => i.Name)
            .Where(n => filter.Length == 0 || n.IndexOf(filter, System.StringComparison.CurrentCultureIgnoreCase) >= 0)
            .OrderBy(n => n, System.StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        List.ItemsSource = names;
        // The name is matched again ignoring case; when selectAfter is null or filtered out, the
        // list is left with no selection.
        List.SelectedItem = names.FirstOrDefault(n =>
            string.Equals(n, selectAfter, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Passes the shown name so it stays selected if it still matches the new filter.
    /// </summary>
    private void OnFilterChanged(object? sender, TextChangedEventArgs e) => RefreshList(_selectedName);

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A cleared selection, for example after a refresh with no match, leaves the form as it
        // was.
        if (List.SelectedItem is not string name)
            return;
        ShowIngredient(name);
    }

    // ----- form ----------------------------------------------------------------

    private void ShowNew()
    {
        _selectedName = null;
        NameField.Text = "";
        Role.SelectedItem = IngredientRole.Fuel;
        Formula.Text = "";
        Heat.Text = "";
        Density.Text = "";
        Source.Text = "";
        Status.Text = "New ingredient - not saved yet.";
        Revert.IsEnabled = false;
        ShowError(null);
        NameField.Focus();
    }

    private void ShowIngredient(string name)
    {
        // A name the table no longer has falls back to a blank form instead of showing stale
        // values.
        var ing = _table.Find(name);
        if (ing is null)
        {
            ShowNew();
            return;
        }

        _selectedName = ing.Name;
        NameField.Text = ing.Name;
        Role.SelectedItem = ing.Role;
        Formula.Text = ing.FormulaText;
        // Uses the current culture's decimal separator, which TryReadDouble tries first, so a
        // displayed value reads back unchanged.
        Heat.Text = ing.HeatOfFormationJPerMol.ToString("0.###", CultureInfo.CurrentCulture);
        Density.Text = ing.DensityGPerCm3.ToString("0.####", CultureInfo.CurrentCulture);
        Source.Text = ing.Source ?? "";

        // Override is checked before user-added; the third case, an unedited shipped entry, has
        // nothing to revert, so the button is disabled.
        if (_table.IsOverridden(name))
        {
            Status.Text = "Overrides a built-in value.";
            Revert.Content = "Revert to shipped";
            Revert.IsEnabled = true;
        }
        else if (_table.IsUserAdded(name))
        {
            Status.Text = "Added by you - not part of PelteTix's built-in table.";
            Revert.Content = "Delete";
            Revert.IsEnabled = true;
        }
        else
        {
            Status.Text = "Shipped with PelteTix.";
            Revert.Content = "Revert";
            Revert.IsEnabled = false;
        }
        ShowError(null);
    }

    private void OnNewClicked(object? sender, RoutedEventArgs e) => ShowNew();

    private void OnSaveClicked(object? sender, RoutedEventArgs e)
    {
        // Validation failures show a message and leave the table untouched.
        if (!TryReadForm(out var ingredient, out var error))
        {
            ShowError(error);
            return;
        }

        // The table is replaced before the write, so if saving fails the window's table still
        // holds the change while the file does not.
        _table = _table.With(ingredient!);

        if (!TrySave(out error))
        {
            ShowError(error);
            return;
        }

        // Reselects the saved name and reloads it so the status line shows whether it now
        // overrides a shipped value or is user-added.
        RefreshList(ingredient!.Name);
        ShowIngredient(ingredient.Name);
    }

    private void OnRevertClicked(object? sender, RoutedEventArgs e)
    {
        if (_selectedName is null)
            return;

        // Read before Revert: it is null for a user-added name, in which case the form goes blank,
        // and otherwise it is the shipped entry to reselect.
        var shipped = _table.SeedDefault(_selectedName);
        _table = _table.Revert(_selectedName);

        if (!TrySave(out var error))
        {
            ShowError(error);
            return;
        }

        RefreshList(shipped?.Name);
        if (shipped is not null)
            ShowIngredient(shipped.Name);
        else
            ShowNew();
    }

    /// <summary>
    /// Any exception from writing the overlay becomes a message for the error line instead of
    /// escaping the click handler.
    /// </summary>
    private bool TrySave(out string? error)
    {
        try
        {
            _table.SaveOverlay(_overlayPath);
            error = null;
            return true;
        }
        catch (System.Exception ex)
        {
            error = $"Could not save the ingredient overlay: {ex.Message}";
            return false;
        }
    }

    private bool TryReadForm(out Ingredient? ingredient, out string? error)
    {
        ingredient = null;

        // Checks run in order (name, heat, density, then formula parsing) and the first failure is
        // the one reported.
        var name = NameField.Text?.Trim() ?? "";
        if (name.Length == 0)
        {
            error = "Name is required.";
            return false;
        }

        if (!TryReadDouble(Heat.Text, out var heat))
        {
            error = $"'{Heat.Text}' is not a heat of formation.";
            return false;
        }

        // Heat may be any number, negative included, but density must be strictly above zero, so
        // "0" and "-1" are both rejected.
        if (!TryReadDouble(Density.Text, out var density) || density <= 0)
        {
            error = $"'{Density.Text}' is not a density above zero.";
            return false;
        }

        // Falls back to Fuel when nothing is selected in the combo box.
        var role = Role.SelectedItem is IngredientRole r ? r : IngredientRole.Fuel;
        var source = Source.Text?.Trim();

        try
        {
            ingredient = Ingredient.Parse(
                name,
                Formula.Text,
                heat,
                density,
                role,
                string.IsNullOrWhiteSpace(source) ? null : source);
            error = null;
            return true;
        }
        catch (System.Exception ex) when (ex is System.FormatException
                                           or System.Collections.Generic.KeyNotFoundException
                                           or System.ArgumentException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Null or blank text fails both attempts, so an empty field is rejected. In a German locale
    /// "1,5" parses on the first attempt, and "1.5" fails there but gives 1.5 on the invariant
    /// retry.
    /// </summary>
    private static bool TryReadDouble(string? text, out double value)
    {
        // Accept either locale's decimal separator rather than assuming the invariant one.
        return double.TryParse(
                   text?.Trim(),
                   NumberStyles.Float,
                   CultureInfo.CurrentCulture,
                   out value)
               || double.TryParse(
                   text?.Trim(),
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out value);
    }

    private void ShowError(string? message)
    {
        Error.Text = message ?? "";
        // A null or empty message hides the error line completely.
        Error.IsVisible = !string.IsNullOrEmpty(message);
    }

    // ----- import --------------------------------------------------------------

    private async void OnImportClicked(object? sender, RoutedEventArgs e)
    {
        // This is an async void event handler, so each await returns to the UI thread before the
        // table or form is touched.
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open ProPEP ingredient file (PEPCODED.DAF)",
            AllowMultiple = false,
            SuggestedStartLocation = await LikelyProPepFolder(),
            FileTypeFilter = new[]
            {
                new FilePickerFileType("ProPEP ingredient file")
                {
                    Patterns = new[] { "PEPCODED.DAF", "*.daf", "*.DAF" },
                },
                new FilePickerFileType("All files")
                {
                    Patterns = new[] { "*" },
                },
            },
        });

        var file = picked?.FirstOrDefault();
        // Cancelling the picker yields no file, and nothing changes.
        if (file is null)
            return;

        PepcodedImport read;
        try
        {
            read = PepcodedReader.ReadFile(file.Path.LocalPath);
        }
        catch (PepcodedFormatException fex)
        {
            // Format errors already describe the problem, so they are shown as-is; other read
            // failures get a prefix.
            ShowError(fex.Message);
            return;
        }
        catch (System.Exception ex)
        {
            ShowError($"Could not read that file: {ex.Message}");
            return;
        }

        // Includes the reader's summary so the user can see why nothing was usable.
        if (read.Ingredients.Count == 0)
        {
            ShowError($"That file has no ingredients this version can use. {read.Summary()}");
            return;
        }

        var review = new PepcodedImportWindow(read, _table, file.Name);
        // The review dialog returns the chosen ingredients, or null when it is closed without a
        // choice.
        var add = await review.ShowDialog<List<Ingredient>>(this);

        if (add is null || add.Count == 0)
            return;

        // Check again here so a stale review can't overwrite an existing entry.
        var additions = AdditionsFrom(_table, add);
        // If every chosen name is already present, nothing is written.
        if (additions.Count == 0)
            return;

        // All additions go into the table first, followed by a single overlay write.
        foreach (var ing in additions)
            _table = _table.With(ing);

        if (!TrySave(out var saveError))
        {
            ShowError(saveError);
            return;
        }

        RefreshList(_selectedName);
        ShowError(null);
        // Written after ShowError so this count is the status line the user sees after an import.
        Status.Text = $"Imported {additions.Count} ingredients from {file.Name}.";
    }

    private async Task<IStorageFolder?> LikelyProPepFolder()
    {
        // Looks for a "ProPEP 3" folder under Documents; if it is missing or cannot be opened,
        // null lets the picker use its own start location.
        var docs = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrEmpty(docs))
            return null;

        var candidate = Path.Combine(docs, "ProPEP 3");
        if (!Directory.Exists(candidate))
            return null;

        try
        {
            return await StorageProvider.TryGetFolderFromPathAsync(candidate);
        }
        catch (System.Exception)
        {
            // Errors from the storage provider are swallowed because the start folder is only a
            // suggestion.
            return null;
        }
    }

    /// <summary>Of <paramref name="imported"/>, only the names <paramref name="table"/>
    /// doesn't already have - built-ins and earlier overlays are never overwritten.</summary>
    internal static List<Ingredient> AdditionsFrom(
        IngredientTable table, IReadOnlyList<Ingredient> imported)
        => imported.Where(i => table.Find(i.Name) is null).ToList();

    // ----- close ---------------------------------------------------------------

    private void OnCloseClicked(object? sender, RoutedEventArgs e) => Close();

    /// <summary>Where the table is being saved.</summary>
    internal string OverlayPath => _overlayPath;

    /// <summary>
    /// The table as last replaced by save, revert or import, including a change whose save failed.
    /// </summary>
    internal IngredientTable Table => _table;
}
