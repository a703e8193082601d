/*
 * The Structuur tab in its three modes: the step library, session structures and intake
 * structures, each with its own search, list and list buttons, and the selection's detail on the
 * right. The step library adds, moves and deletes steps and exports or imports the whole
 * structure as a file; the selected step is edited in a StepEditorView. A session structure is
 * edited through a TemplateEditorViewModel, made anew whenever the selection or the mode changes
 * so its rows follow the current steps. An intake structure is edited in an
 * IntakeTemplateEditorView. Every edit passes LicenseGuard first.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ValvoVio.Models;
using ValvoVio.Services;
using ValvoVio.ViewModels;

namespace ValvoVio.Views;

public partial class StructureTab : UserControl
{
    private ShellViewModel Shell => (ShellViewModel)DataContext;

    public StructureTab()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not ShellViewModel shell) return;
            StepEditor.Shell = shell;
            IntakeEditor.Store = shell.Store;
            shell.PropertyChanged += Shell_PropertyChanged;
            UpdateTemplateEditor();
        };
    }

    private void Mode_Click(object sender, RoutedEventArgs e) =>
        Shell.StructureMode = int.Parse((string)((FrameworkElement)sender).Tag);

    // MARK: step library

    private void AddStep_Click(object sender, RoutedEventArgs e)
    {
        if (!LicenseGuard.Check(Window.GetWindow(this), Shell.License)) return;
        Shell.AddStep();
    }

    private void MoveStepUp_Click(object sender, RoutedEventArgs e) => MoveSelectedStep(-1);

    private void MoveStepDown_Click(object sender, RoutedEventArgs e) => MoveSelectedStep(1);

    private void MoveSelectedStep(int delta)
    {
        if (Shell.SelectedStep is not { } step) return;
        if (!LicenseGuard.Check(Window.GetWindow(this), Shell.License)) return;
        Shell.Store.MoveStepTo(step, Shell.Store.Steps.IndexOf(step) + delta);
    }

    private void DeleteStep_Click(object sender, RoutedEventArgs e)
    {
        if (Shell.SelectedStep is not { } step) return;
        var owner = Window.GetWindow(this);
        if (!LicenseGuard.Check(owner, Shell.License)) return;
        if (MessageBox.Show(owner, $"De stap ‘{step.Name}’ en zijn substappen verwijderen?", "Stap verwijderen",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Shell.DeleteSelectedStep();
    }

    /// <summary>
    /// Writes every step with its audio embedded; a clip whose file is missing stops the export
    /// with the service's message.
    /// </summary>
    private void ExportStructure_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        var dialog = new SaveFileDialog
        {
            Title = "Structuur exporteren",
            FileName = "Structuur.json",
            Filter = "Structuurbestand (*.json)|*.json",
            DefaultExt = ".json",
        };
        if (dialog.ShowDialog(owner) != true) return;
        try
        {
            StructureJson.Save(new HypnoStructure
            {
                IsPartial = false,
                Steps = new(Shell.Store.Steps.Select(s => AudioClipService.CloneStep(s, true))),
            }, dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, "Exporteren mislukt", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Installs the audio of the loaded steps into the data folder, then replaces the structure
    /// (Ja) or appends to it (Nee).
    /// </summary>
    private void ImportStructure_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (!LicenseGuard.Check(owner, Shell.License)) return;
        var dialog = new OpenFileDialog
        {
            Title = "Structuur importeren",
            Filter = "Structuurbestand (*.json)|*.json|Alle bestanden (*.*)|*.*",
        };
        if (dialog.ShowDialog(owner) != true) return;
        if (StructureJson.Load(dialog.FileName) is not { } loaded)
        {
            MessageBox.Show(owner, "Dit bestand is geen leesbare structuur.", "Structuur importeren",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var answer = MessageBox.Show(owner,
            "De huidige stappen vervangen door de geïmporteerde stappen?\n\nJa: vervangen\nNee: achteraan toevoegen",
            "Structuur importeren", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel) return;
        // Clearing the selection saves a pending step edit and keeps a replaced step out of the editor.
        Shell.SelectedStep = null;
        Shell.Store.Import(loaded.Steps.Select(s => AudioClipService.CloneStep(s, false)).ToList(),
            answer == MessageBoxResult.Yes);
    }

    // MARK: session structures

    private void Shell_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ShellViewModel.SelectedTemplate) or nameof(ShellViewModel.StructureMode))
            UpdateTemplateEditor();
    }

    /// <summary>
    /// The view model reads the steps when it is made, so it is rebuilt on every return to this
    /// mode as well as on a new selection.
    /// </summary>
    private void UpdateTemplateEditor() =>
        TemplateEditor.DataContext = Shell.SelectedTemplate is { } template
            ? new TemplateEditorViewModel(Shell.Store, template)
            : null;

    private void AddTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (!LicenseGuard.Check(Window.GetWindow(this), Shell.License)) return;
        Shell.SelectedTemplate = Shell.AddTemplate();
    }

    private void DeleteTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (Shell.SelectedTemplate is not { } template) return;
        var owner = Window.GetWindow(this);
        if (!LicenseGuard.Check(owner, Shell.License)) return;
        if (MessageBox.Show(owner, $"De sessiestructuur ‘{template.DisplayName}’ verwijderen?", "Sessiestructuur verwijderen",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Shell.Store.DeleteTemplate(template);
        Shell.SelectedTemplate = null;
    }

    private void ChooseSessionAudio_Click(object sender, RoutedEventArgs e)
    {
        if (TemplateEditor.DataContext is not TemplateEditorViewModel editor) return;
        var owner = Window.GetWindow(this);
        if (!LicenseGuard.Check(owner, Shell.License)) return;
        var dialog = new OpenFileDialog
        {
            Title = "Sessie-audio kiezen",
            Filter = StepEditorView.AudioFilter,
        };
        if (dialog.ShowDialog(owner) != true) return;
        editor.SetSessionAudio(new SessionAudioSettings { Clip = AudioClipService.Import(dialog.FileName, "") });
    }

    private void RemoveSessionAudio_Click(object sender, RoutedEventArgs e)
    {
        if (TemplateEditor.DataContext is not TemplateEditorViewModel editor) return;
        if (!LicenseGuard.Check(Window.GetWindow(this), Shell.License)) return;
        editor.SetSessionAudio(null);
    }

    // MARK: intake structures

    private void AddIntakeTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (!LicenseGuard.Check(Window.GetWindow(this), Shell.License)) return;
        Shell.SelectedIntakeTemplate = Shell.AddIntakeTemplate();
    }

    private void DuplicateIntakeTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (Shell.SelectedIntakeTemplate is not { } template) return;
        if (!LicenseGuard.Check(Window.GetWindow(this), Shell.License)) return;
        Shell.SelectedIntakeTemplate = Shell.Store.DuplicateIntakeTemplate(template);
    }

    private void DeleteIntakeTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (Shell.SelectedIntakeTemplate is not { } template) return;
        var owner = Window.GetWindow(this);
        if (!LicenseGuard.Check(owner, Shell.License)) return;
        if (MessageBox.Show(owner, $"De intakestructuur ‘{template.DisplayName}’ verwijderen?", "Intakestructuur verwijderen",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Shell.Store.DeleteIntakeTemplate(template);
        Shell.SelectedIntakeTemplate = null;
    }
}
