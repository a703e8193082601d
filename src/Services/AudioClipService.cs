/*
 * Manages audio clips kept as files named "audio-clip-…" in the data folder. Imports and
 * recordings become references to such files. References are either packaged, carrying the audio
 * bytes as Base64 in EmbeddedData, or installed, which writes those bytes back out as files.
 * PathFor is the only route from a reference to a disk path, so every write and existence check
 * goes through it. CloneStep applies one of the two directions to a step and to all of its
 * substeps.
 */
using ValvoVio.Models;
using NAudio.Wave;

namespace ValvoVio.Services;

public static class AudioClipService
{
    /// <summary>
    /// Returns an empty string unless FileName is a bare file name with the clip prefix, so a name
    /// with a directory part such as "..\x" is rejected. File.Exists on the empty result is false,
    /// so Exists reports a rejected clip as missing.
    /// </summary>
    public static string PathFor(AudioClipReference clip)
    {
        var name = Path.GetFileName(clip.FileName);
        if (name != clip.FileName || !name.StartsWith("audio-clip-", StringComparison.OrdinalIgnoreCase)) return "";
        return Path.Combine(AppPaths.DataDir, name);
    }

    public static bool Exists(AudioClipReference? clip) => clip != null && File.Exists(PathFor(clip));

    public static AudioClipReference? Import(string sourcePath, string defaultName)
    {
        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(ext)) ext = ".wav";
        var id = Guid.NewGuid();
        // A fresh Guid per import keeps destination names unique. The extension is lower-cased,
        // and a source without one is stored as ".wav".
        var fileName = "audio-clip-" + id + ext;
        var dest = Path.Combine(AppPaths.DataDir, fileName);
        File.Copy(sourcePath, dest, true);
        return new AudioClipReference
        {
            Id = id,
            Name = string.IsNullOrWhiteSpace(defaultName) ? Path.GetFileNameWithoutExtension(sourcePath) : defaultName,
            FileName = fileName,
            Duration = Duration(dest),
            Volume = 1
        };
    }

    public static AudioClipReference ReferenceForRecording(Guid id, string name, string path, double volume) =>
        new()
        {
            Id = id,
            Name = string.IsNullOrWhiteSpace(name) ? "Audiofragment" : name.Trim(),
            FileName = Path.GetFileName(path),
            Duration = Duration(path),
            Volume = Math.Clamp(volume, 0, 1)
        };

    /// <summary>
    /// Any file the reader cannot open or parse gives 0 seconds instead of an exception, so imports
    /// and installs still succeed, with a zero duration.
    /// </summary>
    public static double Duration(string path)
    {
        try
        {
            using var reader = new AudioFileReader(path);
            return Math.Max(0, reader.TotalTime.TotalSeconds);
        }
        catch
        {
            return 0;
        }
    }

    public static AudioClipReference? Clone(AudioClipReference? clip, bool package = false)
    {
        if (clip == null) return null;
        var data = clip.EmbeddedData;
        // Packaging reads the installed file and embeds it, and a missing file aborts with an
        // error naming the clip. Without package, any existing EmbeddedData is carried over
        // unchanged.
        if (package)
        {
            var source = PathFor(clip);
            if (!File.Exists(source)) throw new FileNotFoundException($"Het audiobestand voor ‘{clip.Name}’ ontbreekt.", source);
            data = Convert.ToBase64String(File.ReadAllBytes(source));
        }
        return new AudioClipReference
        {
            Id = clip.Id,
            Name = clip.Name,
            FileName = clip.FileName,
            Duration = clip.Duration,
            Volume = clip.Volume,
            EmbeddedData = data
        };
    }

    public static SessionAudioSettings? Clone(SessionAudioSettings? settings, bool package = false)
    {
        // Settings without a clip give null, so their loop, volume and ducking values are dropped
        // too.
        if (settings?.Clip == null) return null;
        return new SessionAudioSettings
        {
            Clip = Clone(settings.Clip, package),
            Loops = settings.Loops,
            Volume = settings.Volume,
            DucksDuringCues = settings.DucksDuringCues
        };
    }

    public static AudioClipReference? Install(AudioClipReference? clip)
    {
        if (clip == null) return null;
        var installed = Clone(clip)!;
        // Only clips that carry embedded bytes are written, under a name rebuilt from the clip Id,
        // so installing the same package again overwrites the same file. Clips without data keep
        // their FileName unchanged.
        if (!string.IsNullOrWhiteSpace(clip.EmbeddedData))
        {
            var ext = Path.GetExtension(clip.FileName);
            if (string.IsNullOrWhiteSpace(ext)) ext = ".wav";
            installed.FileName = "audio-clip-" + clip.Id + ext.ToLowerInvariant();
            File.WriteAllBytes(PathFor(installed), Convert.FromBase64String(clip.EmbeddedData));
            // Duration is measured again from the written file rather than taken from the package.
            installed.Duration = Duration(PathFor(installed));
        }
        // Cleared so that installed references hold only the file name, not the audio bytes.
        installed.EmbeddedData = null;
        return installed;
    }

    public static SessionAudioSettings? Install(SessionAudioSettings? settings)
    {
        if (settings == null) return null;
        var clip = Install(settings.Clip);
        if (clip == null) return null;
        return new SessionAudioSettings
        {
            Clip = clip,
            Loops = settings.Loops,
            Volume = settings.Volume,
            DucksDuringCues = settings.DucksDuringCues
        };
    }

    /// <summary>
    /// With package true, every clip is embedded and a missing file throws. With false, every clip
    /// is installed, so any embedded audio is written into the data folder.
    /// </summary>
    public static Step CloneStep(Step step, bool package) =>
        new()
        {
            Id = step.Id,
            Name = step.Name,
            Text = step.Text,
            NameColorHex = step.NameColorHex,
            ExcludeTextByDefault = step.ExcludeTextByDefault,
            AudioClip = package ? Clone(step.AudioClip, true) : Install(step.AudioClip),
            Substeps = new(step.Substeps.Select(substep => new Substep
            {
                Id = substep.Id,
                Name = substep.Name,
                Description = substep.Description,
                NameColorHex = substep.NameColorHex,
                AudioClip = package ? Clone(substep.AudioClip, true) : Install(substep.AudioClip)
            }))
        };
}
