/*
 * Lets the user build an RGB colour from three numeric boxes and previews it in a swatch. Box
 * changes routed to OnColorComponentChanged, and the initial-colour constructor, recompute
 * SelectedColor from the boxes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace PelteTix.UI.Dialogs;

public partial class ColorPickerWindow : Window
{
    public Color SelectedColor { get; private set; }

    public ColorPickerWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the XAML is loaded before the boxes are looked
    /// up.
    /// </summary>
    public ColorPickerWindow(Color initial) : this()
    {
        this.FindControl<NumericUpDown>("RedBox").Value = initial.R;
        this.FindControl<NumericUpDown>("GreenBox").Value = initial.G;
        this.FindControl<NumericUpDown>("BlueBox").Value = initial.B;
        UpdateSelectedColor();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        this.FindControl<NumericUpDown>("RedBox")?.Focus();
    }

    private void OnColorComponentChanged(object sender, NumericUpDownValueChangedEventArgs e)
    {
        UpdateSelectedColor();
    }

    private void UpdateSelectedColor()
    {
        // A null box value counts as 0, so R 255, G empty, B 0 gives pure red.
        byte r = (byte)(this.FindControl<NumericUpDown>("RedBox").Value ?? 0);
        byte g = (byte)(this.FindControl<NumericUpDown>("GreenBox").Value ?? 0);
        byte b = (byte)(this.FindControl<NumericUpDown>("BlueBox").Value ?? 0);
        SelectedColor = Color.FromRgb(r, g, b);
        this.FindControl<Border>("Swatch").Background = new SolidColorBrush(SelectedColor);
    }

    private void OnOkClicked(object sender, RoutedEventArgs e)
    {
        // Closes with no dialog result, and SelectedColor keeps the last colour computed from the
        // boxes.
        Close();
    }
}
