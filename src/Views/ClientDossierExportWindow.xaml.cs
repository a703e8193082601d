/*
 * Exports one client's sessions and intakes from a chosen period as an HTML file, and can copy
 * their audio recordings into a folder beside it. The constructor first sets the period from the
 * earliest and latest record dates. Every later date change recomputes the intake, session and
 * audio counts straight from the store and the disk. On save, the filtered records are written as
 * HTML first. Then, if the box is ticked, the recordings that exist are copied into a new folder.
 */
using System.IO;
using System.Windows;
using ValvoVio.Models;
using ValvoVio.Services;
using Microsoft.Win32;

namespace ValvoVio.Views;

public partial class ClientDossierExportWindow : Window
{
    private readonly Client _client;
    private readonly AppStore _store;

    public ClientDossierExportWindow(Client client, AppStore store)
    {
        InitializeComponent();
        _client = client;
        _store = store;
        ClientNameText.Text = client.DisplayName;
        var dates = store.SessionsForClient(client.Id).Select(value => value.CreatedAt)
            .Concat(store.IntakesForClient(client.Id).Select(value => value.CreatedAt)).ToList();
        // The start defaults to the day of the earliest session or intake, or to the client's
        // creation day if there are none.
        StartDatePicker.SelectedDate = (dates.Count > 0 ? dates.Min() : client.CreatedAt).Date;
        // The end is the latest record's day only when that lies after today; otherwise it is
        // today. With no records the left side is today's midnight, which is not after today, so
        // Max is never called on an empty list.
        EndDatePicker.SelectedDate = (dates.Count > 0 ? dates.Max() : DateTime.Today).Date > DateTime.Today
            ? dates.Max().Date : DateTime.Today;
        IncludeAudioCheck.IsChecked = false;
        RefreshSummary();
    }

    private DateTime StartDate => (StartDatePicker.SelectedDate ?? DateTime.Today).Date;
    private DateTime EndDate => (EndDatePicker.SelectedDate ?? DateTime.Today).Date;
    /// <summary>
    /// Reversed picks are accepted: the earlier of the two days always becomes the start.
    /// </summary>
    private DateTime PeriodStart => StartDate <= EndDate ? StartDate : EndDate;
    /// <summary>
    /// This is the midnight after the later day, so records from any time on that last day still
    /// pass the exclusive "&lt;" test. If the start is picked two days after the end, the range
    /// runs from the end day to the midnight after the start day.
    /// </summary>
    private DateTime PeriodEndExclusive => (StartDate <= EndDate ? EndDate : StartDate).AddDays(1);

    /// <summary>
    /// Re-read from the store and refiltered on every access, so it always reflects the current
    /// pickers.
    /// </summary>
    private List<TherapySession> Sessions =>
        _store.SessionsForClient(_client.Id)
            .Where(value => value.CreatedAt >= PeriodStart && value.CreatedAt < PeriodEndExclusive)
            .OrderBy(value => value.CreatedAt).ToList();

    private List<ClientIntake> Intakes =>
        _store.IntakesForClient(_client.Id)
            .Where(value => value.CreatedAt >= PeriodStart && value.CreatedAt < PeriodEndExclusive)
            .OrderBy(value => value.CreatedAt).ToList();

    /// <summary>
    /// Counts only records whose recording file exists on disk at the moment of reading.
    /// </summary>
    private int AudioCount =>
        Sessions.Count(value => File.Exists(RecordingService.PathFor(value.Id)))
        + Intakes.Count(value => File.Exists(RecordingService.IntakePathFor(value.Id)));

    private void Period_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (IsInitialized) RefreshSummary();
    }

    private void RefreshSummary()
    {
        if (IntakeCountText == null) return;
        IntakeCountText.Text = Intakes.Count.ToString();
        SessionCountText.Text = Sessions.Count.ToString();
        AudioCountText.Text = AudioCount.ToString();
        AudioSection.Visibility = AudioCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Clears the box when nothing can be copied, so a hidden, still-ticked box cannot request
        // audio.
        if (AudioCount == 0) IncludeAudioCheck.IsChecked = false;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Taken before the dialog opens, so the HTML and the audio copy both use the same record
        // lists.
        var sessions = Sessions;
        var intakes = Intakes;
        var dialog = new SaveFileDialog
        {
            Title = "Exporteer cliëntdossier",
            Filter = "HTML-document (*.html)|*.html",
            AddExtension = true,
            DefaultExt = ".html",
            FileName = ClientDossierHtml.FileName(_client, PeriodStart, PeriodEndExclusive.AddTicks(-1)),
        };
        // A cancelled dialog writes nothing.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, ClientDossierHtml.Build(
                _client, sessions, intakes, PeriodStart, PeriodEndExclusive.AddTicks(-1)));
            // Audio is copied only after the HTML is written. If copying throws, the HTML file
            // remains and the error message is shown.
            var audioCount = IncludeAudioCheck.IsChecked == true
                ? CopyAudioFiles(dialog.FileName, sessions, intakes) : 0;
            // Exactly one recording gives "audio-opname"; any other count adds "n".
            MessageBox.Show(this, $"Het cliëntdossier is opgeslagen{(audioCount > 0 ? $" met {audioCount} audio-opname{(audioCount == 1 ? "" : "n")}" : "")}.",
                "Export voltooid", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Het cliëntdossier kon niet worden opgeslagen.\n\n" + ex.Message,
                "Exporteren mislukt", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static int CopyAudioFiles(string dossierPath, IReadOnlyList<TherapySession> sessions, IReadOnlyList<ClientIntake> intakes)
    {
        var baseDirectory = Path.Combine(Path.GetDirectoryName(dossierPath)!, Path.GetFileNameWithoutExtension(dossierPath) + " - audio");
        var directory = baseDirectory;
        var suffix = 2;
        while (Directory.Exists(directory)) directory = $"{baseDirectory} {suffix++}";
        Directory.CreateDirectory(directory);
        var copied = 0;
        for (var index = 0; index < intakes.Count; index++)
        {
            var intake = intakes[index];
            var source = RecordingService.IntakePathFor(intake.Id);
            if (!File.Exists(source)) continue;
            // index + 1 is the position in the whole filtered list, including intakes without
            // audio. It keeps names distinct when the date and name repeat, since File.Copy here
            // does not overwrite.
            var name = SafeFileName($"Intake - {intake.CreatedAt:yyyyMMdd} - {intake.DisplayName} - {index + 1}.wav");
            File.Copy(source, Path.Combine(directory, name)); copied++;
        }
        for (var index = 0; index < sessions.Count; index++)
        {
            var session = sessions[index];
            var source = RecordingService.PathFor(session.Id);
            if (!File.Exists(source)) continue;
            // A blank session name falls back to "Sessie".
            var title = string.IsNullOrWhiteSpace(session.Name) ? "Sessie" : session.Name;
            var name = SafeFileName($"Sessie - {session.CreatedAt:yyyyMMdd} - {title} - {index + 1}.wav");
            File.Copy(source, Path.Combine(directory, name)); copied++;
        }
        return copied;
    }

    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid character, including path separators, becomes '_'. A name containing a
        // slash therefore stays a single file inside the audio folder.
        return new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
    }
}
