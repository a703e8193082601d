/*
 * Runs one session. Open checks the licence (not needed to view a completed or cancelled
 * session), shows the window and, after Afronden, the report. The window starts the run through
 * BeginSessionRun; a session it refuses opens read-only. The steps of BuildRunSteps are shown one
 * at a time beside the outline of BuildSessionOutline, with the step's mark and note, its audio
 * cues, the run note and the SUD scores; every change is written into the session and saved
 * through UpsertSession. A Stopwatch measures the time the window is open: Afronden hands it to
 * CompleteSessionRun, and any other close (Pauzeren included) to PauseSessionRun. The recording
 * and the session audio services are disposed when the window closes.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ValvoVio.Models;
using ValvoVio.Services;

namespace ValvoVio.Views;

public partial class SessionRunWindow : Window
{
    /// <summary>One cue button: the audio clip of the step or of one of its chosen substeps.</summary>
    private sealed record Cue(string Label, AudioClipReference Clip);

    /// <summary>Index 0 is "no score", index n is score n - 1.</summary>
    private static readonly string[] SudChoices = ["—", "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10"];

    private readonly TherapySession _session;
    private readonly AppStore _store;
    private readonly bool _readOnly;
    private readonly List<(string Name, string Html, SessionStepSelection Selection)> _steps;
    private readonly Stopwatch _clock = new();
    private readonly RecordingService _recording;
    private readonly SessionAudioPlaybackService _audio = new();
    /// <summary>False while the constructor or ShowStep fill the controls, so their change
    /// handlers do not write back.</summary>
    private bool _ready;
    private bool _finished;
    private int _index;

    public static void Open(Window owner, AppStore store, LicenseService license, TherapySession session)
    {
        bool viewOnly = session.Status is TherapySessionStatus.Completed or TherapySessionStatus.Cancelled;
        if (!viewOnly && !LicenseGuard.Check(owner, license)) return;
        var run = new SessionRunWindow(session, store) { Owner = owner };
        run.ShowDialog();
        if (run._finished) new SessionReportWindow(session, store, "Later") { Owner = owner }.ShowDialog();
    }

    private SessionRunWindow(TherapySession session, AppStore store)
    {
        _session = session;
        _store = store;
        _recording = new RecordingService(session.Id);
        InitializeComponent();
        _readOnly = !store.BeginSessionRun(session.Id);
        if (!_readOnly) _clock.Start();
        _steps = store.BuildRunSteps(session);
        Title = TitleText.Text = session.DisplayTitle;
        StatusText.Text = session.StatusLabel + (_readOnly ? " · alleen bekijken" : "");
        OutlineList.ItemsSource = store.BuildSessionOutline(session);
        SudStartBox.ItemsSource = SudEndBox.ItemsSource = SudChoices;
        SudStartBox.SelectedIndex = (session.SudStart ?? -1) + 1;
        SudEndBox.SelectedIndex = (session.SudEnd ?? -1) + 1;
        RunNoteBox.Text = session.RunNote;
        if (_readOnly)
        {
            PauseButton.Visibility = FinishButton.Visibility = RecordButton.Visibility = Visibility.Collapsed;
            SudStartBox.IsEnabled = SudEndBox.IsEnabled = MarkBox.IsEnabled = false;
            RunNoteBox.IsReadOnly = StepNoteBox.IsReadOnly = true;
        }

        _audio.Configure(session.SessionAudio);
        SessionVolumeSlider.Value = session.SessionAudio?.Volume ?? 0.35;
        SessionAudioButton.Visibility = session.SessionAudio?.Clip != null ? Visibility.Visible : Visibility.Collapsed;
        _audio.StateChanged += AudioChanged;
        _recording.StateChanged += RecordingChanged;
        Closing += (_, _) => EndRun();
        Closed += (_, _) =>
        {
            _recording.StateChanged -= RecordingChanged;
            _recording.Dispose();
            _audio.StateChanged -= AudioChanged;
            _audio.Dispose();
        };
        _ready = true;
        ShowStep(session.RunStepIndex);
        UpdateRecording();
        UpdateAudio();
    }

    private void Save()
    {
        if (!_readOnly) _store.UpsertSession(_session);
    }

    private void ShowStep(int index)
    {
        if (_steps.Count == 0) return;
        _index = Math.Clamp(index, 0, _steps.Count - 1);
        var (name, html, selection) = _steps[_index];
        StepTitle.Text = name;
        StepCounter.Text = $"Stap {_index + 1} van {_steps.Count}";
        StepView.Html = html;
        PreviousButton.IsEnabled = _index > 0;
        NextButton.IsEnabled = _index < _steps.Count - 1;
        OutlineList.SelectedIndex = _index;
        CueList.ItemsSource = Cues(selection);
        _ready = false;
        var annotation = Annotation(false);
        MarkBox.IsChecked = annotation?.IsMarked == true;
        StepNoteBox.Text = annotation?.Note ?? "";
        _ready = true;
        _session.RunStepIndex = _index;
        Save();
    }

    /// <summary>The current step's annotation; with create, a missing one is added.</summary>
    private SessionStepAnnotation? Annotation(bool create)
    {
        if (_steps.Count == 0) return null;
        var stepId = _steps[_index].Selection.StepId;
        var annotation = _session.StepAnnotations.FirstOrDefault(a => a.StepId == stepId);
        if (annotation == null && create) _session.StepAnnotations.Add(annotation = new SessionStepAnnotation { StepId = stepId });
        return annotation;
    }

    private List<Cue> Cues(SessionStepSelection selection)
    {
        var cues = new List<Cue>();
        if (_store.SessionStepsFor(_session).FirstOrDefault(s => s.Id == selection.StepId) is not { } step) return cues;
        if (step.AudioClip != null) cues.Add(new Cue("♪ " + _steps[_index].Name, step.AudioClip));
        foreach (var sub in _store.OrderedSubsteps(step, selection))
            if (sub.AudioClip != null && selection.IncludedSubstepIds.Contains(sub.Id)) cues.Add(new Cue("♪ " + sub.Name, sub.AudioClip));
        return cues;
    }

    private void Outline_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_ready && OutlineList.SelectedIndex >= 0 && OutlineList.SelectedIndex != _index) ShowStep(OutlineList.SelectedIndex);
    }

    private void Previous_Click(object sender, RoutedEventArgs e) => ShowStep(_index - 1);

    private void Next_Click(object sender, RoutedEventArgs e) => ShowStep(_index + 1);

    private void Mark_Click(object sender, RoutedEventArgs e)
    {
        if (Annotation(true) is not { } annotation) return;
        annotation.IsMarked = MarkBox.IsChecked == true;
        Save();
    }

    private void StepNote_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_ready && Annotation(true) is { } annotation) annotation.Note = StepNoteBox.Text;
    }

    private void RunNote_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_ready) _session.RunNote = RunNoteBox.Text;
    }

    private void Note_LostFocus(object sender, RoutedEventArgs e) => Save();

    private void Sud_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        _session.SudStart = SudStartBox.SelectedIndex > 0 ? SudStartBox.SelectedIndex - 1 : null;
        _session.SudEnd = SudEndBox.SelectedIndex > 0 ? SudEndBox.SelectedIndex - 1 : null;
        Save();
    }

    private void Cue_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is Cue cue) _audio.ToggleCue(cue.Clip);
    }

    private void SessionAudio_Click(object sender, RoutedEventArgs e) => _audio.ToggleSession();

    private void SessionVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => _audio.SetSessionVolume(e.NewValue);

    private void CueVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => _audio.SetCueVolume(e.NewValue);

    private void AudioChanged()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(UpdateAudio); return; }
        UpdateAudio();
    }

    private void UpdateAudio() =>
        SessionAudioButton.Content = _audio.IsSessionPlaying ? "⏸ Sessie-audio" : "▶ Sessie-audio";

    private void Record_Click(object sender, RoutedEventArgs e)
    {
        if (_recording.IsRecording)
        {
            _recording.StopRecording();
            return;
        }
        // As in the intake window: an existing recording is only replaced after two Yes answers.
        if (_recording.HasRecording && MessageBox.Show(this, "De bestaande opname overschrijven?", "Opname overschrijven",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (MessageBox.Show(this, "Heb je toestemming van de cliënt om deze sessie op te nemen?", "Toestemming opname",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        if (_recording.HasRecording) _recording.DeleteRecording();
        try
        {
            _recording.StartRecording();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "De microfoon kon niet worden gestart.\n\n" + ex.Message, "Opnemen mislukt",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void PauseRecording_Click(object sender, RoutedEventArgs e) => _recording.TogglePauseRecording();

    private void PlayRecording_Click(object sender, RoutedEventArgs e)
    {
        if (_recording.IsPlaying) _recording.StopPlayback(); else _recording.StartPlayback();
    }

    private void RecordingChanged()
    {
        // NAudio can raise StateChanged off the UI thread.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(UpdateRecording); return; }
        UpdateRecording();
    }

    private void UpdateRecording()
    {
        RecordButton.Content = _recording.IsRecording ? "Stop opname" : "Opnemen";
        PauseRecordingButton.Content = _recording.IsPaused ? "Hervat" : "Pauze";
        PauseRecordingButton.Visibility = _recording.IsRecording ? Visibility.Visible : Visibility.Collapsed;
        PlayRecordingButton.Content = _recording.IsPlaying ? "Stop afspelen" : "Afspelen";
        PlayRecordingButton.Visibility = _recording.HasRecording && !_recording.IsRecording ? Visibility.Visible : Visibility.Collapsed;
    }

    // Pauzeren only closes; EndRun books the time as a pause.
    private void Pause_Click(object sender, RoutedEventArgs e) => Close();

    private void Finish_Click(object sender, RoutedEventArgs e)
    {
        Save();
        _store.CompleteSessionRun(_session.Id, _clock.Elapsed.TotalSeconds);
        _finished = true;
        Close();
    }

    private void EndRun()
    {
        if (_readOnly || _finished) return;
        Save();
        _store.PauseSessionRun(_session.Id, _clock.Elapsed.TotalSeconds);
    }
}
