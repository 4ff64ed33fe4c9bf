using System;
using System.IO;
using System.Text.Json;

namespace PelteTix.UI.Session;

/// <summary>Remembers window placement between runs. Stored as JSON in the PelteTix application data folder.</summary>
public sealed class WindowSettings
{
    /// <summary>
    /// These initial values are used on a first run, when the file cannot be read, and for any
    /// property missing from the saved JSON.
    /// </summary>
    public string WindowState { get; set; } = "Normal";
    public int Left { get; set; } = 100;
    public int Top { get; set; } = 100;
    public int Width { get; set; } = 1100;
    public int Height { get; set; } = 720;
    public double GrainGraphSplit { get; set; } = 0.6;
    public double MainSplit { get; set; } = 0.7;
    public bool GrainEditorExpanded { get; set; } = false;

    /// <summary>Whether the Cross Section panel starts expanded. Defaults to expanded.</summary>
    public bool CrossSectionExpanded { get; set; } = true;

    /// <summary>Whether the Motor Configuration panel starts expanded. See <see cref="CrossSectionExpanded"/>.</summary>
    public bool MotorSectionExpanded { get; set; } = true;

    /// <summary>Whether the Propellant Configuration panel starts expanded. See <see cref="CrossSectionExpanded"/>.</summary>
    public bool PropellantSectionExpanded { get; set; } = true;

    /// <summary>Whether the Results card starts expanded. See <see cref="CrossSectionExpanded"/>.</summary>
    public bool ResultsSectionExpanded { get; set; } = true;

    /// <summary>Height of the axial outline band.</summary>
    public double AxialBandHeight { get; set; } = 210;

    /// <summary>Height of the 3D band.</summary>
    public double View3DBandHeight { get; set; } = 380;

    /// <summary>Whether the 3D tab starts selected.</summary>
    public bool View3DTabSelected { get; set; } = false;

    /// <summary>Whether the graph band starts expanded. See <see cref="CrossSectionExpanded"/>.</summary>
    public bool GraphSectionExpanded { get; set; } = true;

    /// <summary>
    /// This is a per-user file in the platform's application data folder. Load and Save both read
    /// this path, so changing it loses layouts saved earlier.
    /// </summary>
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PelteTix", "window.json");

    public static WindowSettings Load()
    {
        // Any failure gives the defaults, including a missing file, a read error, malformed JSON
        // or a JSON null. A damaged file therefore never stops the window from opening.
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                // The type must stay registered in PelteTixJsonContext for this call and for
                // Serialize.
                var loaded = JsonSerializer.Deserialize(json, PelteTixJsonContext.Default.WindowSettings);
                if (loaded != null) return loaded;
            }
        }
        catch { }
        return new WindowSettings();
    }

    public void Save()
    {
        try
        {
            // WriteAllText does not create folders, so the folder is created first. Errors are
            // swallowed, so a failed save only means the layout is not remembered.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(this, PelteTixJsonContext.Default.WindowSettings);
            File.WriteAllText(FilePath, json);
        }
        catch { }
    }
}
