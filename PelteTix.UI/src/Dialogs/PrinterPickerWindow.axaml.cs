using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelteTix.UI.Dialogs;

/// <summary>
/// Picks one of the installed printers (the default one preselected) and a number of copies.
/// Print closes with true and leaves the choice in <see cref="PrinterName"/> and
/// <see cref="Copies"/>; Cancel closes with false. Printers are only listed on Windows.
/// </summary>
public partial class PrinterPickerWindow : Window
{
    public string PrinterName { get; private set; } = "";
    public int Copies { get; private set; } = 1;

    public PrinterPickerWindow()
    {
        InitializeComponent();
        var printers = new List<string>();
        string? defaultPrinter = null;
        if (OperatingSystem.IsWindowsVersionAtLeast(6, 1))
        {
            try
            {
                foreach (string name in PrinterSettings.InstalledPrinters) printers.Add(name);
                // A new PrinterSettings names the system's default printer.
                defaultPrinter = new PrinterSettings().PrinterName;
            }
            catch (Exception ex)
            {
                ShowError("The printers could not be listed: " + ex.Message);
            }
        }
        else
        {
            ShowError("Printing is only available on Windows.");
        }
        PrinterCombo.ItemsSource = printers;
        PrinterCombo.SelectedIndex = defaultPrinter != null && printers.Contains(defaultPrinter)
            ? printers.IndexOf(defaultPrinter)
            : printers.Count > 0 ? 0 : -1;
        PrintButton.IsEnabled = printers.Count > 0;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        PrinterCombo?.Focus();
    }

    private void OnPrintClicked(object? sender, RoutedEventArgs e)
    {
        if (PrinterCombo.SelectedItem is not string printer) return;
        PrinterName = printer;
        Copies = (int)(CopiesBox.Value ?? 1);
        Close(true);
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e) => Close(false);

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }
}
