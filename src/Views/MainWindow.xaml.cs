/*
 * The main window. It owns the ShellViewModel (and through it the AppStore and the licence) as
 * its DataContext, which the four tabs inherit. The top bar shows the licence state and makes and
 * restores full back-ups; the tab buttons switch ShellViewModel.Tab, and each tab shows its list
 * on the left and the selection's detail on the right.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ValvoVio.Services;
using ValvoVio.ViewModels;

namespace ValvoVio.Views;

public partial class MainWindow : Window
{
    public ShellViewModel Shell { get; }

    public MainWindow()
    {
        InitializeComponent();
        // A data file that cannot be read ends the start with its message, before anything is saved.
        try { DataContext = Shell = new ShellViewModel(); }
        catch (InvalidDataException ex)
        {
            MessageBox.Show(ex.Message, "Gegevens laden mislukt", MessageBoxButton.OK, MessageBoxImage.Error);
            Environment.Exit(1);
        }
        // Step edits are saved when the step selection moves, a topic's when the naslag selection
        // moves; the last of each is saved on closing.
        Closing += (_, _) => { Shell.SelectedNaslagTopic = null; Shell.Store.Save(); };
    }

    private void Tab_Click(object sender, RoutedEventArgs e) =>
        Shell.Tab = Enum.Parse<SidebarTab>((string)((FrameworkElement)sender).Tag);

    private void License_Click(object sender, RoutedEventArgs e) =>
        new LicenseWindow(Shell.License) { Owner = this }.ShowDialog();

    private void CreateBackup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Back-up maken",
            FileName = $"Back-up {DateTime.Now:yyyy-MM-dd}.hkbackup",
            Filter = "Back-up (*.hkbackup)|*.hkbackup",
            DefaultExt = ".hkbackup",
        };
        if (dialog.ShowDialog(this) != true) return;
        if (AskPassword("Back-upwachtwoord (minimaal 8 tekens)") is not { } password) return;
        try
        {
            // Too short a password is refused by the service itself, with its own message.
            var summary = FullBackupService.Create(Shell.Store, dialog.FileName, password);
            MessageBox.Show(this,
                $"De back-up is opgeslagen.\n\n{summary.Sessions} sessies · {summary.Clients} cliënten · {summary.NaslagBooks} naslagboeken\n{summary.Attachments} bijlagen/opnames",
                "Back-up maken", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Back-up mislukt", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RestoreBackup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Back-up terugzetten", Filter = "Back-up (*.hkbackup)|*.hkbackup|Alle bestanden (*.*)|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            string? password = null;
            if (FullBackupService.RequiresPassword(dialog.FileName) && (password = AskPassword("Back-upwachtwoord")) == null) return;
            var summary = FullBackupService.Inspect(dialog.FileName, password);
            if (MessageBox.Show(this, summary.RestoreMessage, "Back-up terugzetten?", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            if (!LicenseGuard.Check(this, Shell.License)) return;
            // The selections point at objects the reload replaces; clearing them first also saves
            // a pending step edit before the restore overwrites the files.
            Shell.SelectedStep = null;
            Shell.SelectedTemplate = null;
            Shell.SelectedIntakeTemplate = null;
            Shell.SelectedSession = null;
            Shell.SelectedClient = null;
            Shell.SelectedNaslagTopic = null;
            FullBackupService.Restore(dialog.FileName, password);
            Shell.Store.ReloadFromDisk();
            MessageBox.Show(this, "De back-up is teruggezet.", "Back-up terugzetten", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Terugzetten mislukt", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The typed password, or null when the prompt is cancelled.
    /// </summary>
    private string? AskPassword(string label)
    {
        var box = new PasswordBox();
        return InputPrompt.Show(this, "Wachtwoord", label, box) ? box.Password : null;
    }
}
