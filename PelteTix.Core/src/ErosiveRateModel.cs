namespace PelteTix.Core;

/// <summary>
/// Which erosive-burning model a grain is read against.
/// </summary>
public enum ErosiveRateModel
{
    None,
    LenoirRobillard,
    MukundaPaul,
    /// <summary>
    /// Display names come from DisplayName; ToString gives the bare member name.
    /// </summary>
    Ma
}

public static class ErosiveRateModelExtensions
{
    /// <summary>
    /// For captions and file names: the names with punctuation that ToString cannot carry.
    /// </summary>
    public static string DisplayName(this ErosiveRateModel model) => model switch
    {
        ErosiveRateModel.LenoirRobillard => "Lenoir-Robillard",
        ErosiveRateModel.MukundaPaul => "Mukunda-Paul",
        ErosiveRateModel.Ma => "Ma (2020)",
        _ => model.ToString()
    };
}
