/*
 * Records one WAV file per session or intake and plays it back, with all state in four NAudio
 * fields and three flags. StartRecording opens a capture device and file writer whose cleanup
 * lives in the RecordingStopped handler, so StopRecording only asks NAudio to stop, and the flags
 * and StateChanged follow from that event. Playback opens its own reader and output and releases
 * both in StopPlayback, which also runs when playback ends by itself. Recording and playback
 * exclude each other: recording stops playback first, and playback refuses to start while
 * recording.
 */
using NAudio.Wave;

namespace ValvoVio.Services;

/// <summary>
/// Mono 44.1 kHz / 16-bit WAV recording and playback using NAudio. Uses
/// WaveInEvent / WaveOutEvent, which work on every Windows audio stack from Vista up
/// without threading gymnastics.
///
/// One file per session or intake. Starting a recording also stops playback.
/// </summary>
public sealed class RecordingService : IDisposable {
    public string FilePath { get; }
    public bool IsRecording { get; private set; }
    public bool IsPaused { get; private set; }
    public bool IsPlaying { get; private set; }
    /// <summary>
    /// Checks the disk on every read, so a file from an earlier run counts, as does one still being
    /// written.
    /// </summary>
    public bool HasRecording => File.Exists(FilePath);

    /// <summary>
    /// May be raised from inside NAudio event handlers when recording or playback stops.
    /// </summary>
    public event Action? StateChanged;

    public RecordingService(Guid sessionId) {
        FilePath = PathFor(sessionId);
    }

    public RecordingService(Guid id, bool isIntake) {
        FilePath = isIntake ? IntakePathFor(id) : PathFor(id);
    }

    public static string PathFor(Guid sessionId) =>
        Path.Combine(AppPaths.DataDir, $"recording-{sessionId}.wav");

    public static string IntakePathFor(Guid intakeId) =>
        Path.Combine(AppPaths.DataDir, $"intake-recording-{intakeId}.wav");

    // MARK: Record

    public void StartRecording() {
        if (IsRecording) return;
        StopPlayback();

        _waveIn = new WaveInEvent { WaveFormat = new WaveFormat(44_100, 16, 1) };
        // Creating the writer replaces any earlier recording at FilePath rather than appending to
        // it.
        _writer = new WaveFileWriter(FilePath, _waveIn.WaveFormat);

        _waveIn.DataAvailable += (_, e) => {
            // While paused, captured buffers are dropped, so the file skips the paused stretch
            // instead of holding silence.
            if (!IsPaused) _writer?.Write(e.Buffer, 0, e.BytesRecorded);
        };
        _waveIn.RecordingStopped += (_, _) => {
            // The writer is finalised here, after capture has stopped, and the flags are reset
            // only at this point.
            _writer?.Dispose(); _writer = null;
            _waveIn?.Dispose(); _waveIn = null;
            IsRecording = false;
            IsPaused = false;
            StateChanged?.Invoke();
        };

        // A capture that cannot start, for example without an input device, releases the file
        // and the device again before the error reaches the caller.
        try { _waveIn.StartRecording(); }
        catch { _writer.Dispose(); _writer = null; _waveIn.Dispose(); _waveIn = null; throw; }
        IsRecording = true;
        IsPaused = false;
        StateChanged?.Invoke();
    }

    public void TogglePauseRecording() {
        if (!IsRecording) return;
        // Pause only flips a flag; the device keeps capturing and DataAvailable discards the data.
        IsPaused = !IsPaused;
        StateChanged?.Invoke();
    }

    public void StopRecording() {
        // IsRecording becomes false only in the RecordingStopped handler, not here.
        _waveIn?.StopRecording();
    }

    // MARK: Playback

    public void StartPlayback() {
        if (!HasRecording || IsRecording) return;
        StopPlayback();

        _reader = new AudioFileReader(FilePath);
        _player = new WaveOutEvent();
        _player.Init(_reader);
        // StopPlayback can run again after this: null fields are skipped and StateChanged fires
        // only while IsPlaying is still true. A late stop event from a player that was already
        // replaced is ignored, so it cannot end the new playback.
        _player.PlaybackStopped += (sender, _) => { if (sender == _player) StopPlayback(); };
        _player.Play();
        IsPlaying = true;
        StateChanged?.Invoke();
    }

    public void StopPlayback() {
        _player?.Stop();
        _player?.Dispose();
        _player = null;
        _reader?.Dispose();
        _reader = null;
        if (IsPlaying) {
            IsPlaying = false;
            StateChanged?.Invoke();
        }
    }

    // MARK: Delete

    public void DeleteRecording() {
        StopPlayback();
        if (HasRecording) {
            // A failed delete is ignored; StateChanged still fires so listeners re-read
            // HasRecording.
            try { File.Delete(FilePath); } catch { /* ignore */ }
        }
        StateChanged?.Invoke();
    }

    // MARK: Private

    private WaveInEvent? _waveIn;
    private WaveFileWriter? _writer;
    private WaveOutEvent? _player;
    private AudioFileReader? _reader;

    public void Dispose() {
        // Only requests the recording stop; its cleanup still happens in the RecordingStopped
        // handler.
        StopRecording();
        StopPlayback();
    }
}
