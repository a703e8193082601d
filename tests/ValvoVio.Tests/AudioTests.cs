/*
 * Audio clips for steps, substeps and sessions: import of a WAV, a recording turned into a clip,
 * the structure file export and import that carries the clips along, and a recording that cannot
 * start.
 */
using ValvoVio.Models;
using ValvoVio.Services;
using ValvoVio.ViewModels;

namespace ValvoVio.Tests;

public class AudioTests
{
    /// <summary>
    /// Puts a step clip and a substep recording through a structure file: the export embeds the
    /// audio, the clip files are then deleted, and the import must bring them back from the file
    /// alone.
    /// </summary>
    [Fact]
    public void StructureExportAndImport_CarryAudioClips()
    {
        var store = TestData.FreshStore();
        // An empty name falls back to the file name without its extension, so Bel.WAV gives Bel;
        // the stored file name ends in lower-case .wav, and the half-second WAV measures within
        // 0.45 to 0.55.
        var clip = AudioClipService.Import(TestData.Wav(TestData.OutsidePath("Bel.WAV"), 0.5), "");
        Assert.Equal("Bel", clip!.Name);
        Assert.EndsWith(".wav", clip.FileName);
        Assert.InRange(clip.Duration, 0.45, 0.55);
        store.Steps[0].AudioClip = clip;
        var id = Guid.NewGuid();
        // The recording is written under the audio-clip-{id}.wav name in the data folder, the name
        // StepEditorView gives a finished recording.
        var recorded = TestData.Wav(Path.Combine(AppPaths.DataDir, $"audio-clip-{id}.wav"), 1);
        // A blank name gives Audiofragment, and the 1.4 passed last comes back as volume 1.0.
        var substepClip = AudioClipService.ReferenceForRecording(id, " ", recorded, 1.4);
        Assert.Equal(("Audiofragment", 1.0), (substepClip.Name, substepClip.Volume));
        store.Steps[5].Substeps[0].AudioClip = substepClip;
        store.Save();

        var path = TestData.OutsidePath("structuur.json");
        StructureJson.Save(new HypnoStructure { IsPartial = false, Steps = new(store.Steps.Select(s => AudioClipService.CloneStep(s, true))) }, path);
        // With every clip file gone, only the copies embedded in structuur.json are left, so
        // cloning with embedding now throws FileNotFoundException.
        foreach (var file in Directory.GetFiles(AppPaths.DataDir, "audio-clip-*")) File.Delete(file);
        Assert.Throws<FileNotFoundException>(() => AudioClipService.CloneStep(store.Steps[0], true));

        var loaded = StructureJson.Load(path)!;
        Assert.False(loaded.IsPartial);
        // Appending the 16 loaded steps to the 16 already there gives 32; replacing afterwards
        // leaves 16 again, and cloning without embedding installs the audio in the data folder.
        store.Import(loaded.Steps.Select(s => AudioClipService.CloneStep(s, false)).ToList(), replace: false);
        Assert.Equal(32, store.Steps.Count);
        store.Import(loaded.Steps.Select(s => AudioClipService.CloneStep(s, false)).ToList(), replace: true);

        // A new AppStore reads from disk, so these checks prove the import was saved.
        var reloaded = new AppStore();
        Assert.Equal(16, reloaded.Steps.Count);
        var installed = reloaded.Steps[0].AudioClip!;
        Assert.True(AudioClipService.Exists(installed));
        Assert.Null(installed.EmbeddedData);
        Assert.InRange(reloaded.Steps[5].Substeps[0].AudioClip!.Duration, 0.95, 1.05);
        Assert.Null(StructureJson.Load(TestData.OutsidePath("ontbreekt.json")));
        // A name that climbs out of the data folder with ../ does not count as an existing clip.
        Assert.False(AudioClipService.Exists(new AudioClipReference { FileName = "../" + installed.FileName }));
    }

    /// <summary>
    /// Session audio set through the structure editor is saved at once, copied into a session built
    /// from that structure, and removed again by setting null.
    /// </summary>
    [Fact]
    public void SessionAudio_SetOnStructureIsCopiedIntoSessions()
    {
        var store = TestData.FreshStore();
        var clip = AudioClipService.Import(TestData.Wav(TestData.OutsidePath("zee.wav"), 0.2), "Zee");
        var template = store.AddTemplate();
        var editor = new TemplateEditorViewModel(store, template);
        editor.SetSessionAudio(new SessionAudioSettings { Clip = clip, Loops = false, Volume = 0.5 });
        Assert.Equal("🎵 Zee", editor.SessionAudioDisplay);

        var saved = new AppStore().Templates.Single();
        var builder = new SessionBuilderViewModel(store.Steps, null) { Name = "S" };
        builder.ApplyTemplate(saved);
        var session = builder.Build();
        Assert.Equal((clip!.Id, false, 0.5), (session.SessionAudio!.Clip!.Id, session.SessionAudio.Loops, session.SessionAudio.Volume));
        // The session gets its own settings object, so a later change to the structure does not
        // reach it.
        Assert.NotSame(saved.SessionAudio, session.SessionAudio);
        editor.SetSessionAudio(null);
        Assert.Null(new AppStore().Templates.Single().SessionAudio);
    }

    /// <summary>
    /// A failed start must leave IsRecording false and no handle open on the recording file.
    /// </summary>
    [Fact]
    public void Recording_WithoutInputDevice_FailsAndReleasesTheFile()
    {
        TestData.FreshStore();
        var recording = new RecordingService(Guid.NewGuid());
        Assert.ThrowsAny<Exception>(recording.StartRecording);
        Assert.False(recording.IsRecording);
        // Opening with FileShare.None succeeds only if no other handle holds the file, and
        // FileMode.Open also proves the file exists.
        using var reopened = new FileStream(recording.FilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
    }
}
