/*
 * Imports an openMotor file into a fresh motor, and deletes a propellant from the propellant
 * management view. The import parses the file on a worker thread while the window is disabled. It
 * then adds the parsed propellant to the session database, asking for a new name when it matches a
 * stored one. Next it copies the grains and any nozzle and ambient values the file supplied onto a
 * new motor, then refreshes the view and auto-simulates. Deletion removes the selected propellant
 * unless it is an unsaved new entry, leaves edit mode, and moves the selection to a neighbouring
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PelteTix.Core;
using PelteTix.Core.OpenMotorImport;
using PelteTix.UI.Diagnostics;
using PelteTix.UI.Dialogs;
using PelteTix.UI.Session;

namespace PelteTix.UI;

public partial class MainWindow : Window
{
    private async Task ImportRicAsync(string path)
    {
        var importRequest = new RicImportRequest();
        importRequest.path = path;
        var matcher = new ImportedPropellantHolder();
        // Declining to discard unsaved work returns before anything is read, so the current motor
        // stays untouched.
        if (!await ConfirmDiscardUnsavedChangesAsync())
        {
            return;
        }
        RicImportResult importResult;
        try
        {
            // The window blocks input while ImportRic runs off the UI thread. The inner finally
            // re-enables it even when the import throws, and the outer catch then reports the
            // error and returns before the session changes.
            IsEnabled = false;
            try
            {
                importResult = await Task.Run(importRequest.ImportRic);
            }
            finally
            {
                IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "openMotor import failed";
            await new AlertWindow("Import Failed", "Error importing " + Path.GetFileName(importRequest.path) + ": " + ex.Message).ShowDialog(this);
            return;
        }
        UsageTelemetry.Count("feature.import_ric");
        var warnings = new List<string>(importResult.Warnings);
        matcher.propellant = importResult.Propellant;
        // When any stored propellant satisfies the matcher, the user must choose another name. A
        // null or empty answer cancels the whole import before anything is added.
        if (AppSession.Propellants.Any(matcher.MatchesPropellant))
        {
            string name = await new PropellantNameWindow(matcher.propellant.Name + " (openMotor)", AppSession.Propellants).ShowDialog<string>(this);
            if (string.IsNullOrEmpty(name))
            {
                StatusText.Text = "openMotor import cancelled";
                return;
            }
            matcher.propellant.Name = name;
        }
        // The propellant is stored and saved before the grains are added, so each grain can be
        // given its final, possibly renamed, name.
        AppSession.Propellants.Add(matcher.propellant);
        AppSession.SavePropellantDatabase();
        AppSession.NewMotor();
        Motor.Name = Path.GetFileNameWithoutExtension(importRequest.path);
        foreach (var grain in importResult.Grains)
        {
            grain.Propellant = matcher.propellant.Name;
            Motor.AddGrain(grain);
        }
        // Only values present in the file are copied; each absent one keeps whatever the motor
        // holds after NewMotor.
        if (importResult.ThroatDiameterIn.HasValue)
        {
            Motor.NozzleDia = importResult.ThroatDiameterIn.Value;
        }
        if (importResult.ExitDiameterIn.HasValue)
        {
            Motor.NozzleExitDia = importResult.ExitDiameterIn.Value;
        }
        if (importResult.NozzleEfficiencyPercent.HasValue)
        {
            Motor.NozzleEfficiency = importResult.NozzleEfficiencyPercent.Value;
        }
        if (importResult.AmbientPressurePsi.HasValue)
        {
            Motor.AmbientPressure = importResult.AmbientPressurePsi.Value;
        }
        if (importResult.NozzleThroatLengthIn.HasValue)
        {
            Motor.NozzleThroatLength = importResult.NozzleThroatLengthIn.Value;
        }
        if (importResult.NozzleConvergenceAngleDeg.HasValue)
        {
            Motor.NozzleConvergenceAngle = importResult.NozzleConvergenceAngleDeg.Value;
        }
        if (importResult.NozzleDivergenceAngleDeg.HasValue)
        {
            Motor.NozzleDivergenceAngle = importResult.NozzleDivergenceAngleDeg.Value;
        }
        if (importResult.NozzleErosionCoeffInPerSecPsi.HasValue)
        {
            Motor.NozzleErosionCoeff = importResult.NozzleErosionCoeffInPerSecPsi.Value;
        }
        if (importResult.NozzleSlagCoeffInPsiPerSec.HasValue)
        {
            Motor.NozzleSlagCoeff = importResult.NozzleSlagCoeffInPsiPerSec.Value;
        }
        if (importResult.TimestepSec.HasValue)
        {
            warnings.Add("openMotor's custom simulation timestep has no PelteTix equivalent and was ignored.");
        }
        // The imported motor is tied to no file and counts as unsaved; the file's base name is
        // used only as the motor name.
        _currentFilePath = null;
        _isDirty = true;
        RefreshFromMotor();
        ClearPlot();
        // One warning gives "Imported x.ric (1 warning)" and three give "(3 warnings)"; with none,
        // nothing is appended.
        StatusText.Text = "Imported " + Path.GetFileName(importRequest.path) + ((warnings.Count > 0) ? $" ({warnings.Count} warning{((warnings.Count == 1) ? "" : "s")})" : "");
        ActivityLog.Log("File", "Imported openMotor file " + importRequest.path);
        foreach (string warning in warnings)
        {
            ActivityLog.Log("File", "openMotor import warning: " + warning);
        }
        // Setting this environment variable to any value suppresses the dialog; the warnings were
        // still logged above.
        if (warnings.Count > 0 && Environment.GetEnvironmentVariable("PELTETIX_UI_IMPORTRIC") == null)
        {
            await new AlertWindow("openMotor Import Warnings", "Imported " + Path.GetFileName(importRequest.path) + " with " + warnings.Count + " warning(s):\n\n" + string.Join("\n", warnings)).ShowDialog(this);
        }
        await TriggerAutoSimulateAsync(true);
    }

    private async void OnPropellantDeleteClicked(object? sender, RoutedEventArgs e)
    {
        var request = new PropellantDeleteRequest();
        request.name = PropellantManageCombo.SelectedItem as string;
        if (request.name == null)
        {
            return;
        }
        // An entry being created has no original name and is not yet in the database. It is
        // discarded without confirmation or removal.
        bool isNew = _propellantEditing && _propellantEditOriginalName == null;
        if (!isNew && !await new ConfirmDialog("Delete Propellant", "Are you sure you want to delete the propellant '" + request.name + "'?").ShowDialog<bool>(this))
        {
            return;
        }
        // The position is read before removal so that a neighbour can be selected afterwards.
        int index = SortedPropellantNames().IndexOf(request.name);
        if (!isNew)
        {
            AppSession.Propellants.RemoveAll(request.MatchesName);
            AppSession.SavePropellantDatabase();
        }
        ExitPropellantEditMode();
        RefreshPropellantCombo();
        List<string> list = SortedPropellantNames();
        // This picks the name just before the deleted one, clamped to the list. Deleting index 3
        // of five selects index 2 of the remaining four. Deleting index 0, or a name not found
        // (-1), selects index 0. An empty list selects nothing.
        request.fallback = ((list.Count != 0) ? list[Math.Min(Math.Max(index - 1, 0), list.Count - 1)] : null);
        PropellantManageCombo.SelectedItem = request.fallback;
        PelteTix.Core.Propellant p = ((request.fallback != null) ? AppSession.Propellants.FirstOrDefault(request.MatchesFallbackName) : null);
        PopulatePropellantFields(p);
        // Buttons that act on a propellant are enabled only when the fallback name resolved to a
        // stored propellant.
        PropellantEditSaveButton.IsEnabled = p != null;
        PropellantDeleteButton.IsEnabled = p != null;
        PropellantSaveAsButton.IsEnabled = p != null;
        PropellantIngredientsButton.IsEnabled = p != null;
        PropellantBurnRateDataButton.IsEnabled = p != null;
        StatusText.Text = isNew ? "Entry cancelled" : "Propellant deleted";
        if (!isNew)
        {
            ActivityLog.Log("Propellant", "Deleted '" + request.name + "'");
        }
    }
}
