/*
 * Keeps a most-recent-first list of file paths, stored as JSON in the user's application data
 * folder. Load falls back to an empty list on any error, and Add reorders, trims and saves at
 * once.
 */
using System.Text.Json;

namespace PelteTix.UI.Session;

public sealed class RecentFiles
{
    public const int MaxEntries = 10;

    public List<string> Paths { get; set; } = [];

    private static string FilePath
    {
        get
        {
            // The Create option makes the base folder exist; Save creates the PelteTix subfolder.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
            return Path.Combine(appData, "PelteTix", "recentfiles.json");
        }
    }

    public static RecentFiles Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                string json = File.ReadAllText(FilePath);
                RecentFiles? loaded = JsonSerializer.Deserialize<RecentFiles>(
                    json, PelteTixJsonContext.Default.RecentFiles);
                // JSON that yields null or a null Paths list is treated like a missing file.
                if (loaded?.Paths != null)
                    return loaded;
            }
        }
        catch
        {
            // Corrupted or missing file — start fresh
        }

        return new RecentFiles();
    }

    public void Save()
    {
        try
        {
            string dir = Path.GetDirectoryName(FilePath)!;
            Directory.CreateDirectory(dir);
            string json = JsonSerializer.Serialize(this, PelteTixJsonContext.Default.RecentFiles);
            File.WriteAllText(FilePath, json);
        }
        catch
        {
            // Saving the list is best-effort
        }
    }

    /// <summary>
    /// Example: adding "A.txt" while "a.txt" is third moves it to the front, and an eleventh
    /// distinct path drops the oldest.
    /// </summary>
    public void Add(string path)
    {
        // Remove duplicates (case-insensitive)
        Paths.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));

        // Insert at front
        Paths.Insert(0, path);

        // Cap at max
        if (Paths.Count > MaxEntries)
            Paths.RemoveRange(MaxEntries, Paths.Count - MaxEntries);

        Save();
    }
}
