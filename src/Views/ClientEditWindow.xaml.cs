/*
 * Edits a client's details. The constructor fills the fields from the client, and Save writes them
 * back onto that same object before passing it to the store. This means the caller's instance is
 * changed directly.
 */
using System.Windows;
using ValvoVio.Models;
using ValvoVio.Services;

namespace ValvoVio.Views;

public partial class ClientEditWindow : Window
{
    private readonly Client _client;
    private readonly AppStore _store;

    public ClientEditWindow(Client client, AppStore store)
    {
        InitializeComponent();
        _client = client;
        _store = store;
        FirstNameBox.Text = client.FirstName;
        LastNameBox.Text = client.LastName;
        GoalBox.Text = client.Goal;
        // The list position is the enum's numeric value, so the status items must follow the enum
        // order.
        TrajectoryStatusBox.SelectedIndex = (int)client.TrajectoryStatus;
        NextFocusBox.Text = client.NextFocus;
        FormalBox.SelectedIndex = client.FormalAddress ? 1 : 0;
        PronounBox.SelectedIndex = (int)client.Pronoun;
        EmailBox.Text = client.Email;
        PhoneBox.Text = client.Phone;
        TagsBox.Text = string.Join(", ", client.Tags);
        NotesBox.Text = client.Notes;
        Loaded += (_, _) => FirstNameBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        _client.FirstName = FirstNameBox.Text.Trim();
        _client.LastName = LastNameBox.Text.Trim();
        _client.Goal = GoalBox.Text.Trim();
        // No selection (-1) becomes 0, the enum's first value.
        _client.TrajectoryStatus = (ClientTrajectoryStatus)Math.Max(0, TrajectoryStatusBox.SelectedIndex);
        _client.NextFocus = NextFocusBox.Text.Trim();
        _client.FormalAddress = FormalBox.SelectedIndex == 1;
        _client.Pronoun = (ClientPronoun)Math.Max(0, PronounBox.SelectedIndex);
        _client.Email = EmailBox.Text.Trim();
        _client.Phone = PhoneBox.Text.Trim();
        // For example, "angst,  slaap, ,stress" becomes ["angst", "slaap", "stress"]; blank
        // entries are dropped.
        _client.Tags = TagsBox.Text.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
        // Notes are not trimmed, so leading spaces and line breaks are kept.
        _client.Notes = NotesBox.Text;
        _store.UpdateClient(_client);
        DialogResult = true;
    }
}
