using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelteTix.UI.Dialogs;

/// <summary>
/// What to do with a motor file's propellant whose values differ from the database entry of the
/// same name. Closing the window keeps the database values, as the default (zero) value says.
/// </summary>
public enum PropellantCompareResult
{
    UseDatabase = 0,
    UseFile = 1,
    SaveAsNew = 2,
}

/// <summary>
/// Shows the field-by-field comparison the core builds (a fixed-width table, hence the monospace
/// font) and returns the chosen <see cref="PropellantCompareResult"/>.
/// </summary>
public partial class PropellantCompareWindow : Window
{
    public PropellantCompareWindow()
    {
        InitializeComponent();
    }

    public PropellantCompareWindow(string compareText) : this()
    {
        this.FindControl<TextBlock>("CompareText")!.Text = compareText;
    }

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        this.FindControl<Button>("UseDatabaseButton")?.Focus();
    }

    private void OnUseDatabaseClicked(object? sender, RoutedEventArgs e) => Close(PropellantCompareResult.UseDatabase);

    private void OnUseFileClicked(object? sender, RoutedEventArgs e) => Close(PropellantCompareResult.UseFile);

    private void OnSaveAsNewClicked(object? sender, RoutedEventArgs e) => Close(PropellantCompareResult.SaveAsNew);
}
