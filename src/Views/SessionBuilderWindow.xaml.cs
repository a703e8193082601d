/*
 * Builds a new session or edits an existing one on a SessionBuilderViewModel: name, client,
 * a session structure to apply, the step ticks with their text and substeps, and the session
 * audio. An existing session with frozen steps can take over the current version of its steps, and
 * the current choice can be saved as a new session structure. Opslaan validates, then adds or
 * replaces the session in the store and leaves the stored session in Session. The caller checks
 * the licence before opening the window.
 */
using System.Windows;
using Microsoft.Win32;
using ValvoVio.Models;
using ValvoVio.Services;
using ValvoVio.ViewModels;

namespace ValvoVio.Views;

public partial class SessionBuilderWindow : Window
{
    private readonly AppStore _store;
    private readonly SessionBuilderViewModel _vm;
    private readonly bool _isNew;

    /// <summary>The stored session after Opslaan.</summary>
    public TherapySession? Session { get; private set; }

    public SessionBuilderWindow(AppStore store, TherapySession? existing, Client? presetClient)
    {
        InitializeComponent();
        _store = store;
        _isNew = existing == null;
        // An existing session lists its frozen steps first, so what it used stays visible.
        _vm = new SessionBuilderViewModel(existing != null ? store.AvailableSessionStepsFor(existing) : store.Steps, existing, presetClient);
        DataContext = _vm;
        TemplateBox.ItemsSource = store.Templates;
        RefreshButton.Visibility = existing?.SnapshotSteps.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PickClient_Click(object sender, RoutedEventArgs e)
    {
        var picker = new ClientPickerWindow(_store, _vm.ClientId) { Owner = this };
        // "Geen cliënt" returns true with a null client, which clears the link.
        if (picker.ShowDialog() == true) _vm.SetClient(picker.SelectedClient);
    }

    private void ApplyTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (TemplateBox.SelectedItem is SessionTemplate template) _vm.ApplyTemplate(template);
    }

    private void PickAudio_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Sessie-audio kiezen", Filter = "Audio (*.mp3;*.wav;*.m4a;*.aac;*.wma)|*.mp3;*.wav;*.m4a;*.aac;*.wma" };
        if (dialog.ShowDialog(this) != true) return;
        if (AudioClipService.Import(dialog.FileName, "") is { } clip) _vm.SessionAudio = new SessionAudioSettings { Clip = clip };
    }

    private void ClearAudio_Click(object sender, RoutedEventArgs e) => _vm.SessionAudio = null;

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // The refresh works on a built copy, so the stored session only changes on Opslaan.
        var refreshed = _store.RefreshedSessionSnapshot(_vm.Build());
        _vm.ApplyRefreshedSession(_store.AvailableSessionStepsFor(refreshed), refreshed);
    }

    private void SaveAsTemplate_Click(object sender, RoutedEventArgs e)
    {
        var template = _store.CreateTemplate(TemplateNameBox.Text, _vm.CurrentSelections(), _vm.SessionAudio);
        TemplateNameBox.Clear();
        TemplateBox.SelectedItem = template;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (!_vm.Validate(out var error))
        {
            MessageBox.Show(this, error, "Sessie", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var session = _vm.Build();
        if (_isNew) session = _store.AddSession(session);
        else _store.UpsertSession(session);
        Session = session;
        DialogResult = true;
    }
}
