/*
 * Edits the structured report of one session. The fields start from the stored report; an empty
 * technique list starts from the store's technique names for the chosen steps. Opslaan passes the
 * licence guard, writes the fields into the session's report with the current time and saves the
 * session through the store; the cancel button, labelled by the caller, closes without changes.
 */
using System.Windows;
using ValvoVio.Models;
using ValvoVio.Services;

namespace ValvoVio.Views;

public partial class SessionReportWindow : Window
{
    private readonly TherapySession _session;
    private readonly AppStore _store;

    public SessionReportWindow(TherapySession session, AppStore store, string cancelLabel)
    {
        InitializeComponent();
        _session = session;
        _store = store;
        CancelButton.Content = cancelLabel;
        SessionTitle.Text = session.DisplayTitle;
        var report = session.Report;
        GoalBox.Text = report.Goal;
        TechniquesBox.Text = string.Join(Environment.NewLine, report.Techniques.Count > 0 ? report.Techniques : store.TechniqueNames(session));
        ObservationsBox.Text = report.Observations;
        ClientResponsesBox.Text = report.ClientResponses;
        InsightsBox.Text = report.Insights;
        ResultBox.Text = report.Result;
        AgreementsBox.Text = report.Agreements;
        NextFocusBox.Text = report.NextFocus;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The licence lives on the main window's shell; the report window is handed only the store.
        if (!LicenseGuard.Check(this, (Application.Current.MainWindow as MainWindow)?.Shell.License)) return;
        var report = _session.Report;
        report.Goal = GoalBox.Text.Trim();
        report.Techniques = TechniquesBox.Text.Split('\n').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
        report.Observations = ObservationsBox.Text.Trim();
        report.ClientResponses = ClientResponsesBox.Text.Trim();
        report.Insights = InsightsBox.Text.Trim();
        report.Result = ResultBox.Text.Trim();
        report.Agreements = AgreementsBox.Text.Trim();
        report.NextFocus = NextFocusBox.Text.Trim();
        // Seconds since the Unix epoch, as the lifecycle migration reads it.
        report.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        _store.UpsertSession(_session);
        DialogResult = true;
    }
}
