/*
 * The Sessies tab: the filtered session list, each row with its title and status, and the selected
 * session's detail with its lifecycle summary, its notes and its actions: build a new session or
 * edit this one (SessionBuilderWindow), run it (SessionRunWindow), change its status, delete it,
 * and open its report or export it. Store.UpsertSession puts the saved session back into the list
 * as a replacement, which clears the list's selection, so the session is selected again after
 * every save.
 */
using System.Windows;
using System.Windows.Controls;
using ValvoVio.Models;
using ValvoVio.Services;
using ValvoVio.ViewModels;

namespace ValvoVio.Views;

public partial class SessionsTab : UserControl
{
    private ShellViewModel Shell => (ShellViewModel)DataContext;

    public SessionsTab()
    {
        InitializeComponent();
    }

    private void NewSession_Click(object sender, RoutedEventArgs e) => OpenBuilder(null);

    private void Edit_Click(object sender, RoutedEventArgs e) => OpenBuilder(Shell.SelectedSession);

    private void OpenBuilder(TherapySession? existing)
    {
        var owner = Window.GetWindow(this);
        if (!LicenseGuard.Check(owner, Shell.License)) return;
        var builder = new SessionBuilderWindow(Shell.Store, existing, null) { Owner = owner };
        if (builder.ShowDialog() == true) Shell.SelectedSession = builder.Session;
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (Shell.SelectedSession is not { } session) return;
        SessionRunWindow.Open(Window.GetWindow(this), Shell.Store, Shell.License, session);
        Shell.SelectedSession = session;
    }

    private void Lifecycle_Click(object sender, RoutedEventArgs e)
    {
        if (Shell.SelectedSession is not { } session) return;
        if (!LicenseGuard.Check(Window.GetWindow(this), Shell.License)) return;
        // The same cases as TherapySession.LifecycleActionLabel.
        switch (session.Status)
        {
            case TherapySessionStatus.Draft: Shell.Store.SetSessionPrepared(session.Id); break;
            case TherapySessionStatus.InProgress: Shell.Store.CancelSession(session.Id); break;
            default: Shell.Store.ResetSessionToDraft(session.Id); break;
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Shell.SelectedSession is not { } session) return;
        var owner = Window.GetWindow(this);
        if (!LicenseGuard.Check(owner, Shell.License)) return;
        if (MessageBox.Show(owner, $"\"{session.DisplayTitle}\" permanent verwijderen?", "Sessie verwijderen",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Shell.Store.DeleteSession(session);
        Shell.SelectedSession = null;
    }

    private void Report_Click(object sender, RoutedEventArgs e)
    {
        if (Shell.SelectedSession is not { } session) return;
        // The report window checks the licence itself when it saves.
        new SessionReportWindow(session, Shell.Store, "Annuleer") { Owner = Window.GetWindow(this) }.ShowDialog();
        Shell.SelectedSession = session;
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // Exporting only reads, so no licence check.
        if (Shell.SelectedSession is { } session) SessionExporter.Export(session, Shell.Store, Window.GetWindow(this));
    }

    private void Notes_LostFocus(object sender, RoutedEventArgs e)
    {
        // The box belongs to the session it shows; focus leaves it before the list selects another.
        if (NotesBox.DataContext is not TherapySession session || NotesBox.Text == session.Notes) return;
        var binding = NotesBox.GetBindingExpression(TextBox.TextProperty);
        if (!LicenseGuard.Check(Window.GetWindow(this), Shell.License))
        {
            binding?.UpdateTarget();
            return;
        }
        binding?.UpdateSource();
        Shell.Store.UpsertSession(session);
        Shell.SelectedSession = session;
    }
}
