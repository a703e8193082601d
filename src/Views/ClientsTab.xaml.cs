/*
 * The Cliënten tab: the filtered client list and the selected client in a ClientDetailView. The
 * detail gets the store and the shell as soon as the tab receives the ShellViewModel, before any
 * client can be selected. The other tabs change and delete sessions while this tab stays alive
 * but hidden, so the detail is rebuilt from the store each time the tab is shown.
 */
using System.Windows;
using System.Windows.Controls;
using ValvoVio.ViewModels;

namespace ValvoVio.Views;

public partial class ClientsTab : UserControl
{
    private ShellViewModel Shell => (ShellViewModel)DataContext;

    public ClientsTab()
    {
        InitializeComponent();
        // A client's "Nieuwe sessie" opens the session builder for that client; a session row opens
        // the session as the Sessies tab does.
        Detail.NewSessionRequested += client =>
        {
            var owner = Window.GetWindow(this);
            if (!LicenseGuard.Check(owner, Shell.License)) return;
            new SessionBuilderWindow(Shell.Store, null, client) { Owner = owner }.ShowDialog();
            Detail.Refresh();
        };
        Detail.OpenSessionRequested += session =>
        {
            SessionRunWindow.Open(Window.GetWindow(this), Shell.Store, Shell.License, session);
            Detail.Refresh();
        };
        IsVisibleChanged += (_, _) => { if (IsVisible) Detail.Refresh(); };
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not ShellViewModel shell) return;
            Detail.Store = shell.Store;
            Detail.Shell = shell;
        };
    }

    private void AddClient_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (!LicenseGuard.Check(owner, Shell.License)) return;
        var client = Shell.AddClient();
        Shell.SelectedClient = client;
        new ClientEditWindow(client, Shell.Store) { Owner = owner }.ShowDialog();
        Detail.Refresh();
    }
}
