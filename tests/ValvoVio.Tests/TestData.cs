/*
 * Points AppPaths at a temporary folder before any test touches it, and gives each test an empty
 * data folder, as on a first start. The tests share that one folder, so they run one at a time.
 */
using System.Runtime.CompilerServices;
using NAudio.Wave;
using ValvoVio.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValvoVio.Tests;

internal static class TestData
{
    [ModuleInitializer]
    internal static void PointAppPathsAtTemporaryFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "valvovio-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }

    /// <summary>Empties the data folder and starts the store as the program does.</summary>
    public static AppStore FreshStore()
    {
        foreach (var file in Directory.EnumerateFiles(AppPaths.DataDir)) File.Delete(file);
        return new AppStore();
    }

    /// <summary>A path outside the data folder, for files the user picks or saves.</summary>
    public static string OutsidePath(string name)
    {
        var dir = Path.Combine(Path.GetTempPath(), "valvovio-files-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, name);
    }

    /// <summary>Writes a silent 8 kHz mono WAV of the given length.</summary>
    public static string Wav(string path, double seconds)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 1));
        var silence = new byte[(int)(8000 * seconds) * 2];
        writer.Write(silence, 0, silence.Length);
        return path;
    }
}
