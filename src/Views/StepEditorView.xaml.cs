/*
 * Edits the Step held in DataContext: name and name colour, whether its text is left out of new
 * sessions by default, its HTML text, its audio clip, and its substeps (added and removed through
 * the store, each with name, colour, HTML description and audio clip). Text fields write straight
 * into the model; a finished field edit, a colour, a clip and every substep change are saved
 * through Store.Save, and ShellViewModel saves again when the step selection moves. A clip comes
 * from a chosen file or from a recording: RecordingService writes recording-{id}.wav, which is
 * renamed to the audio-clip-{id}.wav name that AudioClipService accepts once the recording has
 * stopped. The host sets Shell; every edit action passes LicenseGuard first.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ValvoVio.Controls;
using ValvoVio.Models;
using ValvoVio.Services;
using ValvoVio.ViewModels;

namespace ValvoVio.Views;

public partial class StepEditorView : UserControl
{
    /// <summary>Also the session-structure editor's filter for session audio.</summary>
    internal const string AudioFilter = "Audio (*.wav;*.mp3;*.m4a;*.aac;*.wma)|*.wav;*.mp3;*.m4a;*.aac;*.wma|Alle bestanden (*.*)|*.*";

    public ShellViewModel? Shell { get; set; }

    private Step? Current => DataContext as Step;
    private Substep? CurrentSubstep => SubstepList.SelectedItem as Substep;

    /// <summary>
    /// The one recording in progress, for the step or a substep; null while nothing records.
    /// </summary>
    private RecordingService? _recorder;

    public StepEditorView()
    {
        InitializeComponent();
        TextEditor.LinkRequested += Editor_LinkRequested;
        DescriptionEditor.LinkRequested += Editor_LinkRequested;
    }

    private void Editor_LinkRequested(object? sender, EventArgs e) =>
        EditorLinkPrompt.Request((RichHtmlEditor)sender!, Window.GetWindow(this));

    private bool CanEdit() => Shell != null && LicenseGuard.Check(Window.GetWindow(this), Shell.License);

    /// <summary>A name left or the text-exclusion box clicked.</summary>
    private void Field_Changed(object sender, RoutedEventArgs e) => Shell?.Store.Save();

    // MARK: step

    private void StepColor_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } step || !CanEdit()) return;
        var picker = new EditorColorPickerWindow { Owner = Window.GetWindow(this) };
        if (picker.ShowDialog() != true) return;
        step.NameColorHex = picker.SelectedHex;
        Shell!.Store.Save();
    }

    private void StepAudioFile_Click(object sender, RoutedEventArgs e)
    {
        if (Current is { } step) ChooseAudio(clip => step.AudioClip = clip);
    }

    private void StepAudioRecord_Click(object sender, RoutedEventArgs e)
    {
        if (Current is { } step) ToggleRecording((Button)sender, step.Name, clip => step.AudioClip = clip);
    }

    private void StepAudioRemove_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } step || !CanEdit()) return;
        step.AudioClip = null;
        Shell!.Store.Save();
    }

    // MARK: substeps

    private void AddSubstep_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } step || !CanEdit()) return;
        var substep = new Substep();
        Shell!.Store.AddSubstep(step, substep);
        SubstepList.SelectedItem = substep;
    }

    private void DeleteSubstep_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } step || CurrentSubstep is not { } substep || !CanEdit()) return;
        if (MessageBox.Show(Window.GetWindow(this), $"De substap ‘{substep.Name}’ verwijderen?", "Substap verwijderen",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Shell!.Store.DeleteSubstep(step, substep);
    }

    private void SubstepColor_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentSubstep is not { } substep || !CanEdit()) return;
        var picker = new EditorColorPickerWindow { Owner = Window.GetWindow(this) };
        if (picker.ShowDialog() != true) return;
        substep.NameColorHex = picker.SelectedHex;
        Shell!.Store.Save();
    }

    private void SubstepAudioFile_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentSubstep is { } substep) ChooseAudio(clip => substep.AudioClip = clip);
    }

    private void SubstepAudioRecord_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentSubstep is { } substep) ToggleRecording((Button)sender, substep.Name, clip => substep.AudioClip = clip);
    }

    private void SubstepAudioRemove_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentSubstep is not { } substep || !CanEdit()) return;
        substep.AudioClip = null;
        Shell!.Store.Save();
    }

    // MARK: audio

    private void ChooseAudio(Action<AudioClipReference?> assign)
    {
        if (!CanEdit()) return;
        var dialog = new OpenFileDialog { Title = "Audio kiezen", Filter = AudioFilter };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        assign(AudioClipService.Import(dialog.FileName, ""));
        Shell!.Store.Save();
    }

    /// <summary>
    /// Starts a recording for the given owner, or stops the one in progress, whichever button is
    /// pressed. The clip is assigned to the owner captured at the start, even if the selection has
    /// moved since.
    /// </summary>
    private void ToggleRecording(Button button, string name, Action<AudioClipReference> assign)
    {
        if (_recorder != null)
        {
            _recorder.StopRecording();
            return;
        }
        if (!CanEdit()) return;
        var id = Guid.NewGuid();
        var recorder = new RecordingService(id);
        recorder.StateChanged += () => Dispatcher.Invoke(() =>
        {
            // Also raised when recording starts; the file is complete only once IsRecording is false.
            if (recorder.IsRecording) return;
            _recorder = null;
            button.Content = "Opnemen";
            var path = Path.Combine(AppPaths.DataDir, $"audio-clip-{id}.wav");
            File.Move(recorder.FilePath, path, true);
            assign(AudioClipService.ReferenceForRecording(id, name, path, 1));
            Shell!.Store.Save();
        });
        // As in the intake window, a microphone that cannot be opened is reported, not thrown.
        try
        {
            recorder.StartRecording();
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "De microfoon kon niet worden gestart.\n\n" + ex.Message,
                "Opnemen mislukt", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        _recorder = recorder;
        button.Content = "Stop opname";
    }
}
