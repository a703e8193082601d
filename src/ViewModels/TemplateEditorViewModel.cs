/*
 * Wraps a stored session template for editing. It builds one selection view model per step in the
 * store's structure, seeded from the template's existing selection for that step's id, and writes
 * every change straight back. Name edits, property changes on any step or substep, and audio
 * changes all run Persist, which rebuilds the template's selections and hands the template to the
 * store.
 */
using System.Collections.ObjectModel;
using ValvoVio.Models;
using ValvoVio.Services;

namespace ValvoVio.ViewModels;

public sealed class TemplateEditorViewModel : ObservableObject
{
    private readonly AppStore _store;
    private readonly SessionTemplate _template;
    private string _name;

    public ObservableCollection<StepSelectionVM> Steps { get; }

    public string Name
    {
        get => _name;
        // Persist runs only when Set returns true, so reassigning the current name does not
        // trigger a save.
        set { if (Set(ref _name, value)) Persist(); }
    }

    public int SelectedCount => Steps.Count(s => s.IsSelected);

    public SessionAudioSettings? SessionAudio => _template.SessionAudio;

    public string SessionAudioDisplay =>
        SessionAudio?.Clip is { } clip ? $"🎵 {clip.Name}" : "Geen sessie-audio ingesteld";

    public TemplateEditorViewModel(AppStore store, SessionTemplate template)
    {
        _store = store;
        _template = template;
        _name = template.Name;
        Steps = new ObservableCollection<StepSelectionVM>(store.Steps.Select(s =>
            new StepSelectionVM(s, template.Selection(s.Id))));

        foreach (var step in Steps)
        {
            step.PropertyChanged += OnSelectionChanged;
            // Substeps are subscribed too, so ticking a substep saves even when its parent step's
            // own properties stay unchanged.
            foreach (var sub in step.Substeps) sub.PropertyChanged += OnSelectionChanged;
        }
    }

    private void OnSelectionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Persist();

    public void SetSessionAudio(SessionAudioSettings? settings)
    {
        // The template keeps the result of cloning with package false, not the
        // settings object the caller passed.
        _template.SessionAudio = AudioClipService.Clone(settings, package: false);
        OnPropertyChanged(nameof(SessionAudio));
        OnPropertyChanged(nameof(SessionAudioDisplay));
        Persist();
    }

    private void Persist()
    {
        // Only the stored name is trimmed: typing " Intro " keeps the spaces in the field but
        // saves "Intro".
        _template.Name = _name.Trim();
        // Steps whose BuildSelection returns null are left out of the saved selections.
        _template.Selections = Steps.Select(s => s.BuildSelection()).Where(s => s != null).Select(s => s!).ToList();
        _store.UpdateTemplate(_template);
        OnPropertyChanged(nameof(SelectedCount));
    }
}
