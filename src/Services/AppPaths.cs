/*
 * Maps each data file to a fixed name inside a MelmeRen folder under the user's roaming
 * application-data directory.
 */
namespace ValvoVio.Services;

public static class AppPaths
{
    public static string DataDir
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelmeRen");
            // Every path property reads DataDir, so this creates the folder before any path is
            // returned. Directory.CreateDirectory does nothing if the folder already exists, so
            // repeating it on each access is harmless.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
    public static string StructureFile => Path.Combine(DataDir, "structure.json");
    public static string SessionsFile => Path.Combine(DataDir, "sessions.json");
    public static string NaslagFile => Path.Combine(DataDir, "naslag.json");
    public static string ClientsFile => Path.Combine(DataDir, "clients.json");
    public static string TemplatesFile => Path.Combine(DataDir, "templates.json");
    public static string IntakeTemplatesFile => Path.Combine(DataDir, "intake_templates.json");
    public static string IntakesFile => Path.Combine(DataDir, "client_intakes.json");
    public static string LicenseFile => Path.Combine(DataDir, "license.key");
}
