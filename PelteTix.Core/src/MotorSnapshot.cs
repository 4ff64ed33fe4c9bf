namespace PelteTix.Core;

/// <summary>
/// A named copy of a motor's state, kept inside the motor file: the motor's XML (without its own
/// snapshots), when it was taken, and the user's notes.
/// </summary>
public sealed class MotorSnapshot
{
    public MotorSnapshot()
    {
    }

    public MotorSnapshot(string name, string notes, string state, DateTime createdUtc)
    {
        Name = name;
        Notes = notes;
        State = state;
        CreatedUtc = createdUtc;
    }

    public string Name { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>The motor's serialized XML, kept verbatim.</summary>
    public string State { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
}
