namespace PelteTix.UI.UpdateCheck;

/// <summary>How this copy of PelteTix was put on the machine (<see cref="InstallLocator.Detect()"/>).</summary>
public enum InstallKind
{
    /// <summary>Not Windows: there is no installer to ask.</summary>
    NotWindows,
    /// <summary>A loose folder, or a copy run from outside the installed product's folder.</summary>
    Portable,
    /// <summary>The copy the MSI installed, which an in-place update can upgrade.</summary>
    Installed,
}
