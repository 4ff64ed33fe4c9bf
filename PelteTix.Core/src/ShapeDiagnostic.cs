namespace PelteTix.Core;

/// <summary>One problem found in a grain's cross-section, worded for the user.</summary>
public sealed class ShapeDiagnostic
{
    public ShapeDiagnostic()
    {
    }

    public string Message { get; set; } = "";
}
