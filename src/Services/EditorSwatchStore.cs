/*
 * Load and Save pass the swatch list through one text file, and neither method ever throws. Read
 * failures fall back to the default palette, and write failures are silently dropped.
 */
namespace ValvoVio.Services;

/// <summary>The editor colour swatches, persisted in the data folder as comma-separated hexes.</summary>
public static class EditorSwatchStore
{
    public static readonly string[] Defaults =
    [
        "#1C1C1E",
        "#E53935", "#FB8C00", "#F9A825", "#43A047", "#00897B", "#1E88E5", "#8E24AA", "#D81B60", "#757575"
    ];

    private static string FilePath => Path.Combine(AppPaths.DataDir, "editorSwatches.txt");

    public static List<string> Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var parts = File.ReadAllText(FilePath).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                if (parts.Count > 0) return parts;
            }
        }
        catch { }
        // Returns a new list, so callers can change it without altering Defaults. This is used
        // when the file is missing, unreadable, or holds only commas and blanks.
        return [.. Defaults];
    }

    public static void Save(IEnumerable<string> hexes)
    {
        try { File.WriteAllText(FilePath, string.Join(",", hexes)); } catch { }
    }
}
