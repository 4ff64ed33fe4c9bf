using System;
using System.Globalization;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PelteTix.Core;
using PelteTix.UI.Diagnostics;
using PelteTix.UI.Session;

namespace PelteTix.UI.Dialogs;

/// <summary>
/// Exports the simulated thrust curve of the session's motor as a RASP .eng file, after the
/// header values the file needs. Those values are the motor's own (name, diameter, length,
/// delays, hardware weight, manufacturer code) and are written back to it on export, so they are
/// saved with the motor.
/// </summary>
public partial class ExportEngWindow : Window
{
    private readonly bool _metric;

    public ExportEngWindow() : this(false)
    {
    }

    /// <param name="metric">Diameter and length in mm and weight in kg, else in inches and pounds.</param>
    public ExportEngWindow(bool metric)
    {
        InitializeComponent();
        _metric = metric;
        Motor motor = AppSession.CurrentMotor;
        DiameterLabel.Text = metric ? "Motor diameter (mm):" : "Motor diameter (in):";
        LengthLabel.Text = metric ? "Motor length (mm):" : "Motor length (in):";
        HardwareLabel.Text = metric ? "Hardware weight (kg):" : "Hardware weight (lb):";
        DesignationBox.Text = motor.Name;
        // The motor keeps its diameter in mm, its length in inches and its hardware in pounds.
        DiameterBox.Text = Format(metric ? motor.MotorDiameter : UnitConversions.ConvertMM_INCH(motor.MotorDiameter));
        LengthBox.Text = Format(metric ? UnitConversions.ConvertINCH_MM(motor.Length) : motor.Length);
        HardwareBox.Text = Format(metric ? UnitConversions.ConvertLBM_GRAM(motor.HardwareWeight) / 1000.0 : motor.HardwareWeight);
        DelaysBox.Text = motor.Delays;
        MfgCodeBox.Text = motor.MFGCode;
        UseTestDataCheck.IsVisible = motor.UseTestData;
    }

    private static string Format(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        DesignationBox?.Focus();
    }

    private async void OnExportClicked(object? sender, RoutedEventArgs e)
    {
        // The .eng header is one space-separated line, so none of its words may hold a space.
        string designation = DesignationBox.Text?.Trim() ?? "";
        string delays = DelaysBox.Text?.Trim() ?? "";
        string mfgCode = MfgCodeBox.Text?.Trim() ?? "";
        if (designation.Length == 0 || delays.Length == 0 || mfgCode.Length == 0)
        {
            ShowError("Designation, delays and manufacturer code are all needed.");
            return;
        }
        if (HasWhiteSpace(designation) || HasWhiteSpace(delays) || HasWhiteSpace(mfgCode))
        {
            ShowError("Designation, delays and manufacturer code cannot contain spaces.");
            return;
        }
        if (!TryRead(DiameterBox, out double diameter) || diameter <= 0
            || !TryRead(LengthBox, out double length) || length <= 0)
        {
            ShowError("Enter a positive number for the diameter and the length.");
            return;
        }
        if (!TryRead(HardwareBox, out double hardware) || hardware < 0)
        {
            ShowError("Enter the hardware weight as a number, 0 or more.");
            return;
        }

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export RASP Engine File",
            DefaultExtension = "eng",
            SuggestedFileName = designation,
            FileTypeChoices = new[] { new FilePickerFileType("RASP Engine Files (*.eng)") { Patterns = new[] { "*.eng" } } }
        });
        if (file == null) return;

        Motor motor = AppSession.CurrentMotor;
        motor.Name = designation;
        motor.MotorDiameter = _metric ? diameter : UnitConversions.ConvertINCH_MM(diameter);
        motor.Length = _metric ? UnitConversions.ConvertMM_INCH(length) : length;
        motor.HardwareWeight = _metric ? UnitConversions.ConvertLGRAM_LBM(hardware * 1000.0) : hardware;
        motor.Delays = delays;
        motor.MFGCode = mfgCode;
        string path = file.Path.LocalPath;
        try
        {
            motor.ExportENG(path, designation, UseTestDataCheck.IsVisible && UseTestDataCheck.IsChecked == true);
            ActivityLog.Log("File", "Exported ENG " + path);
            Close();
        }
        catch (Exception ex)
        {
            ActivityLog.LogException("Export ENG", ex);
            ShowError("Could not write " + Path.GetFileName(path) + ": " + ex.Message);
        }
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e) => Close();

    private static bool HasWhiteSpace(string text)
    {
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c)) return true;
        }
        return false;
    }

    private static bool TryRead(TextBox box, out double value) =>
        double.TryParse(box.Text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }
}
