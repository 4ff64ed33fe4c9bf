/*
 * Converts physical quantities between imperial and metric units with fixed factors, and maps unit
 * strings to integer codes and back. ValueUnitCheck takes two codes and sends the value to the one
 * converter for that pair, or throws when no pair matches. Strings map to codes 1 to 9, while
 * codes 1 to 14 map back to names, so the mass-flow codes can be named but never parsed.
 */
namespace PelteTix.Core;

/// <summary>
/// Provides unit conversion factors and helpers used throughout the simulator.
/// </summary>
public static class UnitConversions
{
    #region Unit String Conversions

    /// <summary>
    /// Only code 1 has an abbreviation, so every other code throws.
    /// </summary>
    public static string UnitsAbbrev(int sUnit)
    {
        if (sUnit == 1)
        {
            return "in.";
        }
        throw new InvalidOperationException("Unknown unit '" + sUnit + "' encountered in UnitsAbbrev");
    }

    #endregion

    #region Density Conversions

    /// <summary>
    /// Multiplies by grams per pound and divides by cubic centimetres per cubic inch, so 1 lb/in³
    /// becomes 453.59237 / 16.387064 ≈ 27.68 g/cc.
    /// </summary>
    public static double ConvertLBcuIN_GCC(double dblIn) => dblIn * 453.59237 / 16.387064;
    public static double ConvertGCC_LBcuIN(double dblIn) => dblIn / 453.59237 * 16.387064;

    #endregion

    #region Velocity / Acceleration Conversions

    /// <summary>
    /// 0.3048 is metres per foot: 100 ft/s becomes 30.48 m/s.
    /// </summary>
    public static double ConvertFTSEC_MSEC(double dblIn) => dblIn * 0.3048;
    public static double ConvertMSEC_FTSEC(double dblIn) => dblIn / 0.3048;

    /// <summary>
    /// 25.4 is millimetres per inch: 2 in becomes 50.8 mm.
    /// </summary>
    public static double ConvertINCH_MM(double dblIn) => dblIn * 25.4;
    public static double ConvertMM_INCH(double dblIn) => dblIn / 25.4;
    public static double ConvertFT_METER(double dblIn) => dblIn * 0.3048;

    #endregion

    #region Pressure / Force Conversions

    /// <summary>
    /// 1000 psi becomes about 6894.76 kPa.
    /// </summary>
    public static double ConvertPSI_KPA(double dblIn) => dblIn * 6.89475729;
    public static double ConvertKPA_PSI(double dblIn) => dblIn / 6.89475729;

    public static double ConvertLBF_N(double dblIn) => dblIn * 4.44822162;
    public static double ConvertN_LBF(double dblIn) => dblIn / 4.44822162;

    #endregion

    #region Mass Flow Conversions

    /// <summary>
    /// 453.59237 is grams per pound, and 0.45359237 below is the same in kilograms.
    /// </summary>
    public static double ConvertLBM_GRAM(double dblIn) => dblIn * 453.59237;
    public static double ConvertLGRAM_LBM(double dblIn) => dblIn / 453.59237;

    public static double ConvertLBSEC_KGSEC(double dblIn) => dblIn * 0.45359237;
    public static double ConvertKGSEC_LBSEC(double dblIn) => dblIn / 0.45359237;

    /// <summary>
    /// The factor is 0.45359237 kg divided by (0.0254 m)² = 0.00064516 m², which gives about
    /// 703.07.
    /// </summary>
    public static double ConvertLBIN2SEC_KGM2SEC(double dblIn) => dblIn * 703.06958;
    public static double ConvertKGM2SEC_LBIN2SEC(double dblIn) => dblIn / 703.06958;

    #endregion

    #region Volume Conversions

    public static double ConvertIN3_CC(double dblIn) => dblIn * 16.387064;
    public static double ConvertCC_IN3(double dblIn) => dblIn / 16.387064;

    #endregion

    #region Conversion Constants

    /// <summary>
    /// Maps a unit string to its integer constant.
    /// </summary>
    public static int ConvertUnitToConstant(string sIn)
    {
        // Matching ignores case, so "PSI" gives 5, and any unlisted string, including "grams",
        // gives -1; a null string throws when lowered.
        return sIn.ToLowerInvariant() switch
        {
            "in" => 1,
            "mm" => 2,
            "fps" => 3,
            "mps" => 4,
            "kpa" => 6,
            "psi" => 5,
            "n" => 8,
            "lbf" => 7,
            "lbs" => 9,
            _ => -1,
        };
    }

    /// <summary>
    /// Maps an integer constant back to its unit string.
    /// </summary>
    public static string ConvertConstantToUnit(int iIn)
    {
        // An unknown code gives an empty string rather than throwing.
        return iIn switch
        {
            1 => "in",
            2 => "mm",
            3 => "fps",
            4 => "mps",
            5 => "psi",
            6 => "kpa",
            7 => "lbf",
            8 => "n",
            9 => "lbs",
            10 => "grams",
            11 => "lb/sec",
            12 => "kg/sec",
            13 => "lb/in²-sec",
            14 => "kg/m²-sec",
            _ => "",
        };
    }

    #endregion

    #region Unit Conversion Dispatch

    /// <summary>
    /// Converts a value from one unit to another.
    /// </summary>
    public static double ValueUnitCheck(double dValue, int iCurrentUnit, int iDesiredUnit)
    {
        // Equal codes return the value untouched even when the code is unknown, so (5.0, 99, 99)
        // returns 5.0.
        if (iCurrentUnit == iDesiredUnit)
        {
            return dValue;
        }

        // Each source code converts to exactly one partner; for example, 2 to 1 returns the value
        // divided by 25.4.
        switch (iCurrentUnit)
        {
            case 1: // in
                if (iDesiredUnit == 2) return ConvertINCH_MM(dValue);
                break;
            case 2: // mm
                if (iDesiredUnit == 1) return ConvertMM_INCH(dValue);
                break;
            case 5: // psi
                if (iDesiredUnit == 6) return ConvertPSI_KPA(dValue);
                break;
            case 6: // kpa
                if (iDesiredUnit == 5) return ConvertKPA_PSI(dValue);
                break;
            case 7: // lbf
                if (iDesiredUnit == 8) return ConvertLBF_N(dValue);
                break;
            case 9: // lbs
                if (iDesiredUnit == 10) return ConvertLBM_GRAM(dValue);
                break;
            case 10: // grams
                if (iDesiredUnit == 9) return ConvertLGRAM_LBM(dValue);
                break;
            case 8: // n
                if (iDesiredUnit == 7) return ConvertN_LBF(dValue);
                break;
            case 11: // lb/sec
                if (iDesiredUnit == 12) return ConvertLBSEC_KGSEC(dValue);
                break;
            case 12: // kg/sec
                if (iDesiredUnit == 11) return ConvertKGSEC_LBSEC(dValue);
                break;
            case 13: // lb/in2-sec
                if (iDesiredUnit == 14) return ConvertLBIN2SEC_KGM2SEC(dValue);
                break;
            case 14: // kg/m2-sec
                if (iDesiredUnit == 13) return ConvertKGM2SEC_LBIN2SEC(dValue);
                break;
        }

        // Every other pair lands here, including 3 and 4, which have no case, and an unknown code
        // shows as empty quotes in the message.
        throw new InvalidOperationException("No unit conversion from '" +
            ConvertConstantToUnit(iCurrentUnit) + "' to '" +
            ConvertConstantToUnit(iDesiredUnit) + "'");
    }

    #endregion
}
