/*
 * Returns a client through SelectedClient with DialogResult true. The client can be an existing
 * one clicked in the filtered list or a new one created from the name fields. "Geen cliënt" also
 * returns true, but with null, which the caller can tell apart from a closed window.
 */
using System.Windows;
using System.Windows.Input;
using ValvoVio.Models;
using ValvoVio.Services;

namespace ValvoVio.Views;

// Keuzevenster: kies een bestaande cliënt of maak er een aan.
public partial class ClientPickerWindow : Window
{
    private readonly AppStore _store;
    /// <summary>
    /// Stays false until the constructor has built the first list, so search edits before then
    /// trigger no refresh.
    /// </summary>
    private bool _ready;

    public Client? SelectedClient { get; private set; }

    public ClientPickerWindow(AppStore store, Guid? currentClientId)
    {
        _store = store;
        InitializeComponent();
        RefreshList();
        _ready = true;
        Loaded += (_, _) => NewFirstBox.Focus();
    }

    private void RefreshList()
    {
        var query = SearchBox.Text;
        // The store's own ClientMatches decides the filter. Sorting uses Name, ignoring case under
        // the current culture.
        ClientList.ItemsSource = _store.Clients
            .Where(c => _store.ClientMatches(c, query))
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_ready) RefreshList();
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        var first = NewFirstBox.Text.Trim();
        var last = NewLastBox.Text.Trim();
        // Either name is enough; only when both are empty does the window stay open with a hint.
        if (first.Length == 0 && last.Length == 0)
        {
            MessageBox.Show(this, "Vul een voor- of achternaam in.", "Nieuwe cliënt",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SelectedClient = _store.AddClient(first, last);
        DialogResult = true;
    }

    private void None_Click(object sender, RoutedEventArgs e)
    {
        SelectedClient = null;
        DialogResult = true;
    }

    private void ClientItem_Click(object sender, MouseButtonEventArgs e)
    {
        // Fires on mouse-up over any list item, so a single click chooses. Items without a Client
        // data context are ignored.
        if ((sender as FrameworkElement)?.DataContext is not Client client) return;
        SelectedClient = client;
        DialogResult = true;
    }
}
