using System.ComponentModel;
using System.Globalization;
using PelteTix.Thermo.Ingredients;

namespace PelteTix.UI.Dialogs;

/// <summary>
/// One candidate ingredient row in the import dialog's selection grid: the
/// parsed <see cref="Ingredient"/>, its display values, a status note, and
/// whether it's ticked for import.
/// </summary>
internal sealed class ImportRow : INotifyPropertyChanged
{
    private bool _selected;

    public ImportRow(Ingredient ingredient, bool alreadyPresent, bool conflicted)
    {
        Ingredient = ingredient;
        AlreadyPresent = alreadyPresent;
        Conflicted = conflicted;
    }

    /// <summary>
    /// These are fixed at construction, so only Selected raises change notifications.
    /// </summary>
    public Ingredient Ingredient { get; }
    public bool AlreadyPresent { get; }
    public bool Conflicted { get; }

    /// <summary>Ticked for import.</summary>
    public bool Selected
    {
        get => _selected;
        set
        {
            // Skipping unchanged values keeps two-way bindings from raising PropertyChanged when
            // the grid writes back the same tick.
            if (_selected == value) return;
            _selected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
        }
    }

    public string Name => Ingredient.Name;
    public string Formula => Ingredient.FormulaText;

    /// <summary>
    /// Heat of formation converted from J/g to cal/g.
    /// </summary>
    public string CaloriesPerGram => (Ingredient.HeatOfFormationJPerGram / 4.184).ToString("0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Up to three decimals with trailing zeros dropped, so 1.800 shows as "1.8".
    /// </summary>
    public string Density => Ingredient.DensityGPerCm3.ToString("0.###", CultureInfo.CurrentCulture);

    public string Note
    {
        get
        {
            // The combined case must be tested first, or the single-flag branches would hide it.
            // Rows with neither flag show an empty note.
            if (AlreadyPresent && Conflicted) return "already in your table; conflicts";
            if (AlreadyPresent) return "already in your table";
            if (Conflicted) return "conflicting values in this file";
            return "";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
