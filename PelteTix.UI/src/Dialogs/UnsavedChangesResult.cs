namespace PelteTix.UI.Dialogs;

/// <summary>
/// The answer of <see cref="UnsavedChangesDialog"/>. Closing the dialog without a button gives
/// the default value, which the callers treat as Cancel.
/// </summary>
public enum UnsavedChangesResult
{
    Cancel = 0,
    Save,
    DontSave,
}
