/*
 * Plays one background session clip, which can loop, and one cue clip at a time, each through its
 * own output device and file reader. Configure must be called with settings before the session
 * clip can start, and it also stops any session playback. While a cue is actually playing and the
 * settings ask for ducking, the session volume is lowered, so every change in cue state calls
 * ApplySessionVolume. StateChanged fires after each state change so a view can refresh.
 */
using System.Windows.Threading;
using ValvoVio.Models;
using NAudio.Wave;

namespace ValvoVio.Services;

public sealed class SessionAudioPlaybackService : IDisposable
{
    private WaveOutEvent? _sessionPlayer;
    private AudioFileReader? _sessionReader;
    private WaveOutEvent? _cuePlayer;
    private AudioFileReader? _cueReader;
    private SessionAudioSettings? _settings;
    /// <summary>
    /// Default session volume, also used when Configure receives null settings.
    /// </summary>
    private double _sessionVolume = 0.35;
    private double _cueVolume = 1.0;
    private Guid? _cueClipId;
    /// <summary>
    /// True while the session clip is meant to keep running. When the clip ends by itself, it
    /// restarts only while this is still set.
    /// </summary>
    private bool _sessionWanted;
    /// <summary>
    /// Set by Dispose so that a PlaybackStopped raised during shutdown does not restart a loop.
    /// </summary>
    private bool _disposing;

    public bool IsSessionPlaying => _sessionPlayer?.PlaybackState == PlaybackState.Playing;
    public bool IsCuePlaying => _cuePlayer?.PlaybackState == PlaybackState.Playing;
    public bool HasSessionPlayback => _sessionPlayer is not null;
    public bool HasCuePlayback => _cuePlayer is not null;

    public event Action? StateChanged;

    public void Configure(SessionAudioSettings? settings)
    {
        StopSession();
        _settings = settings;
        _sessionVolume = settings?.Volume ?? 0.35;
    }

    /// <summary>
    /// Pauses when playing and resumes when paused. Otherwise (no player, or a stopped one) it
    /// starts fresh from the beginning.
    /// </summary>
    public void ToggleSession()
    {
        if (IsSessionPlaying)
        {
            _sessionPlayer?.Pause();
            StateChanged?.Invoke();
        }
        else if (_sessionPlayer?.PlaybackState == PlaybackState.Paused)
        {
            _sessionPlayer.Play();
            StateChanged?.Invoke();
        }
        else
        {
            StartSession();
        }
    }

    public void StartSession()
    {
        // Without settings, or when the clip file is missing, nothing happens and StateChanged
        // does not fire.
        if (_settings is null || !AudioClipService.Exists(_settings.Clip)) return;
        DisposeSessionPlayer();
        try
        {
            _sessionReader = new AudioFileReader(AudioClipService.PathFor(_settings.Clip));
            _sessionPlayer = new WaveOutEvent();
            _sessionPlayer.Init(_sessionReader);
            // The handler is attached before Play so that the end of the clip can trigger the
            // loop.
            _sessionPlayer.PlaybackStopped += SessionPlaybackStopped;
            _sessionWanted = true;
            // Volume is applied before Play so that a cue already playing ducks the session from
            // its first sample.
            ApplySessionVolume();
            _sessionPlayer.Play();
            StateChanged?.Invoke();
        }
        catch
        {
            // A failure while opening or starting the file leaves no player behind, and the
            // stopped state is reported.
            _sessionWanted = false;
            DisposeSessionPlayer();
            StateChanged?.Invoke();
        }
    }

    public void StopSession()
    {
        _sessionWanted = false;
        if (_sessionPlayer is not null)
        {
            // Detaching before Stop keeps the stop event from reaching SessionPlaybackStopped,
            // which could otherwise restart a looping clip.
            _sessionPlayer.PlaybackStopped -= SessionPlaybackStopped;
            _sessionPlayer.Stop();
        }
        DisposeSessionPlayer();
        StateChanged?.Invoke();
    }

    private void SessionPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        // The loop decision is made before disposal. Looping reopens the file through
        // StartSession, so the clip starts again from the beginning.
        var shouldLoop = !_disposing && _sessionWanted && _settings?.Loops == true;
        DisposeSessionPlayer();
        if (shouldLoop)
        {
            StartSession();
            return;
        }
        _sessionWanted = false;
        StateChanged?.Invoke();
    }

    public void ToggleCue(AudioClipReference clip)
    {
        // A different clip, or no cue player, starts the requested clip. The same clip pauses or
        // resumes, and a stopped player replays it. Each branch reapplies the session volume
        // because ducking depends on whether the cue plays.
        if (_cueClipId != clip.Id || _cuePlayer is null)
        {
            PlayCue(clip);
        }
        else if (IsCuePlaying)
        {
            _cuePlayer.Pause();
            ApplySessionVolume();
            StateChanged?.Invoke();
        }
        else if (_cuePlayer.PlaybackState == PlaybackState.Paused)
        {
            _cuePlayer.Play();
            ApplySessionVolume();
            StateChanged?.Invoke();
        }
        else
        {
            PlayCue(clip);
        }
    }

    public void PlayCue(AudioClipReference clip)
    {
        // Any previous cue is stopped first, so only one cue plays at a time, even when the new
        // clip file is missing.
        StopCue();
        if (!AudioClipService.Exists(clip)) return;
        try
        {
            _cueReader = new AudioFileReader(AudioClipService.PathFor(clip))
            {
                Volume = (float)Math.Clamp(_cueVolume, 0, 1)
            };
            _cuePlayer = new WaveOutEvent();
            _cuePlayer.Init(_cueReader);
            _cuePlayer.PlaybackStopped += CuePlaybackStopped;
            _cueClipId = clip.Id;
            _cuePlayer.Play();
            // Called after Play because IsCuePlaying only becomes true once playback has begun,
            // and that is what triggers ducking.
            ApplySessionVolume();
            StateChanged?.Invoke();
        }
        catch
        {
            DisposeCuePlayer();
            ApplySessionVolume();
            StateChanged?.Invoke();
        }
    }

    public void StopCue()
    {
        if (_cuePlayer is not null)
        {
            _cuePlayer.PlaybackStopped -= CuePlaybackStopped;
            _cuePlayer.Stop();
        }
        DisposeCuePlayer();
        ApplySessionVolume();
        StateChanged?.Invoke();
    }

    private void CuePlaybackStopped(object? sender, StoppedEventArgs e)
    {
        // A cue that ends by itself is cleared, and the session returns to full volume.
        DisposeCuePlayer();
        ApplySessionVolume();
        StateChanged?.Invoke();
    }

    public void SetSessionVolume(double value)
    {
        _sessionVolume = Math.Clamp(value, 0, 1);
        ApplySessionVolume();
    }

    public void SetCueVolume(double value)
    {
        _cueVolume = Math.Clamp(value, 0, 1);
        // The new volume applies at once to a loaded cue, and through _cueVolume to later cues.
        if (_cueReader is not null) _cueReader.Volume = (float)_cueVolume;
    }

    private void ApplySessionVolume()
    {
        if (_sessionReader is null) return;
        // Ducking multiplies by 0.22. At the default session volume of 0.35, the clip plays at
        // about 0.077 while a cue runs and returns to 0.35 when the cue stops.
        var duckMultiplier = IsCuePlaying && _settings?.DucksDuringCues == true ? 0.22 : 1.0;
        _sessionReader.Volume = (float)Math.Clamp(_sessionVolume * duckMultiplier, 0, 1);
    }

    private void DisposeSessionPlayer()
    {
        // Unsubscribing before Dispose keeps a stop event raised during disposal from re-entering
        // the handler.
        if (_sessionPlayer is not null) _sessionPlayer.PlaybackStopped -= SessionPlaybackStopped;
        _sessionPlayer?.Dispose();
        _sessionPlayer = null;
        _sessionReader?.Dispose();
        _sessionReader = null;
    }

    private void DisposeCuePlayer()
    {
        if (_cuePlayer is not null) _cuePlayer.PlaybackStopped -= CuePlaybackStopped;
        _cuePlayer?.Dispose();
        _cuePlayer = null;
        _cueReader?.Dispose();
        _cueReader = null;
        _cueClipId = null;
    }

    public void Dispose()
    {
        _disposing = true;
        StopCue();
        StopSession();
    }
}
