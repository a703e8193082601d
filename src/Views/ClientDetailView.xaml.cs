/*
 * Shows one client, taken from the DataContext, along with that client's sessions and intakes read
 * from Store, and lets the user act on them. Refresh rebuilds every computed field, the timeline
 * rows and the chart input from scratch. It runs whenever the DataContext changes, when the filter
 * changes, and after most dialogs close. Edits, new intakes and intake deletions go through
 * LicenseGuard first. Opening a session or starting a new one is passed out through events rather
 * than handled here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValvoVio.Controls;
using ValvoVio.Models;
using ValvoVio.Services;
using ValvoVio.ViewModels;

namespace ValvoVio.Views;

public partial class ClientDetailView : UserControl
{
    public AppStore? Store { get; set; }

    public ShellViewModel? Shell { get; set; }

    public event Action<TherapySession>? OpenSessionRequested;

    public event Action<Client>? NewSessionRequested;

    /// <summary>
    /// Null whenever the DataContext is not a Client, which turns Refresh and every handler into a
    /// no-op.
    /// </summary>
    Client? Current => DataContext as Client;

    public ClientDetailView()
    {
        InitializeComponent();
        // Store is read inside Refresh, so if Store is still null when the DataContext arrives,
        // counts and the timeline come out empty until Refresh runs again.
        DataContextChanged += (_, _) => Refresh();
    }

    public void Refresh()
    {
        if (Current is not { } client)
        {
            return;
        }
        GoalText.Visibility = Vis(client.Goal);
        EmailText.Text = client.Email;
        PhoneText.Text = client.Phone;
        EmailText.Visibility = Vis(client.Email);
        PhoneText.Visibility = Vis(client.Phone);
        // The contact block is hidden only when both email and phone are blank; otherwise each
        // line is shown or hidden on its own.
        ContactSection.Visibility = string.IsNullOrWhiteSpace(client.Email) && string.IsNullOrWhiteSpace(client.Phone)
            ? Visibility.Collapsed : Visibility.Visible;

        NotesText.Text = client.Notes;
        NotesSection.Visibility = Vis(client.Notes);

        // A missing Store yields empty lists, so the counts below show zero instead of throwing.
        var sessions = Store?.SessionsForClient(client.Id) ?? new List<TherapySession>();
        var intakes = Store?.IntakesForClient(client.Id) ?? new List<ClientIntake>();

        StatusText.Text = client.TrajectoryStatusLabel;
        (StatusBadge.Background, StatusText.Foreground) = client.TrajectoryStatus switch
        {
            ClientTrajectoryStatus.Active => (Brush("#E7F5EC"), Brush("#18794E")),
            ClientTrajectoryStatus.Paused => (Brush("#FFF4D6"), Brush("#9A6700")),
            _ => (Brush("#E8EEFB"), Brush("#2563EB")),
        };

        var activityDates = sessions.Select(s => s.CreatedAt)
            .Concat(intakes.Select(i => i.CreatedAt))
            .ToList();
        // Appending the client's own CreatedAt keeps Min from running on an empty sequence, which
        // would throw. It also lets an earlier session predate the client record: a session two
        // days before the client was created makes that session's date the start.
        var trajectoryStart = activityDates.Append(client.CreatedAt).Min();
        StartedText.Text = FormatDate(trajectoryStart);
        // Max would throw on an empty list, so a client with no activity shows a dash.
        LastContactText.Text = activityDates.Count == 0 ? "—" : FormatDate(activityDates.Max());
        // One session and two intakes give "1 sessie · 2 intakes".
        ScopeText.Text = $"{sessions.Count} sessie{(sessions.Count == 1 ? "" : "s")} · {intakes.Count} intake{(intakes.Count == 1 ? "" : "s")}";
        NextFocusText.Text = string.IsNullOrWhiteSpace(client.NextFocus)
            ? "Voeg een aandachtspunt voor de volgende sessie toe"
            : client.NextFocus;
        NextFocusText.Foreground = string.IsNullOrWhiteSpace(client.NextFocus)
            ? System.Windows.Media.Brushes.DimGray
            : System.Windows.Media.Brushes.Black;

        // The "session-" and "intake-" prefixes keep equal ids from colliding in the
        // tie-break sort. Each row sets only one of Session or Intake, and both the filter and the
        // row buttons' DataTriggers rely on that.
        var rows = sessions.Select(s => new ClientTimelineRow
        {
            Id = $"session-{s.Id}",
            Date = s.CreatedAt,
            Session = s,
            Title = string.IsNullOrWhiteSpace(s.Name) ? "Naamloze sessie" : s.Name,
            Meta = $"Sessie · {FormatDate(s.CreatedAt)} · {s.StatusLabel}{SudText(s)}",
        }).Concat(intakes.Select(i => new ClientTimelineRow
        {
            Id = $"intake-{i.Id}",
            Date = i.CreatedAt,
            Intake = i,
            Title = i.DisplayName,
            Meta = $"Intake · {FormatDate(i.CreatedAt)} · {i.StatusLabel} · {i.AnsweredCount}/{i.QuestionCount}",
        }));

        // Index 1 keeps sessions, index 2 keeps intakes, and any other index keeps everything.
        rows = TimelineFilterBox.SelectedIndex switch
        {
            1 => rows.Where(r => r.Session != null),
            2 => rows.Where(r => r.Intake != null),
            _ => rows,
        };
        // Newest first; rows with the same date sort by Id text, so an intake comes before a
        // session.
        var ordered = rows.OrderByDescending(r => r.Date).ThenBy(r => r.Id).ToList();
        TimelineList.ItemsSource = ordered;
        // The header counts all items regardless of the filter, while the empty message follows
        // the filtered list.
        TimelineHeader.Text = $"Traject ({sessions.Count + intakes.Count})";
        NoTimelineText.Visibility = ordered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NoTimelineText.Text = TimelineFilterBox.SelectedIndex switch
        {
            1 => "Nog geen sessies voor deze cliënt.",
            2 => "Nog geen intakes voor deze cliënt.",
            _ => "Nog geen sessies of intakes voor deze cliënt.",
        };

        // The chart is shown only if some session has a start or end SUD value. It always receives
        // every session, not the filtered rows.
        ChartSection.Visibility = sessions.Any(s => s.SudStart != null || s.SudEnd != null)
            ? Visibility.Visible : Visibility.Collapsed;
        Chart.Sessions = sessions;
    }

    static Visibility Vis(string s) => string.IsNullOrWhiteSpace(s) ? Visibility.Collapsed : Visibility.Visible;

    static System.Windows.Media.Brush Brush(string hex)
        => (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// Formats as day, abbreviated Dutch month name and four-digit year, independent of the machine
    /// culture.
    /// </summary>
    static string FormatDate(DateTime date)
        => date.ToString("d MMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("nl-NL"));

    /// <summary>
    /// A start of 7 and an end of 3 give " · SUD 7 → 3"; with neither value set, nothing is
    /// appended to Meta.
    /// </summary>
    static string SudText(TherapySession session) => (session.SudStart, session.SudEnd) switch
    {
        ({ } start, { } end) => $" · SUD {start} → {end}",
        ({ } start, null) => $" · SUD begin {start}",
        (null, { } end) => $" · SUD eind {end}",
        _ => "",
    };

    void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } client || Store == null)
        {
            return;
        }
        // If the license check fails, the editor is never opened. After the dialog closes, Refresh
        // runs whatever the result.
        if (!LicenseGuard.Check(Window.GetWindow(this), Shell?.License))
        {
            return;
        }
        var dialog = new ClientEditWindow(client, Store) { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
        Refresh();
    }

    void ExportDossier_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } client || Store == null)
        {
            return;
        }
        // No license check and no Refresh here, since the export only reads data.
        new ClientDossierExportWindow(client, Store) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } client || Store == null)
        {
            return;
        }
        if (MessageBox.Show(Window.GetWindow(this),
                "Intakes en intake-opnames worden verwijderd. Sessies blijven bestaan zonder koppeling.",
                "Cliënt verwijderen?", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }
        // This view is not refreshed; clearing the shell's selection is what moves the UI away
        // from the deleted client.
        Store.DeleteClient(client);
        if (Shell != null)
        {
            Shell.SelectedClient = null;
        }
    }

    void NewSession_Click(object sender, RoutedEventArgs e)
    {
        if (Current is { } client)
        {
            NewSessionRequested?.Invoke(client);
        }
    }

    void NextFocus_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicking the focus card takes the same path as the edit button, license check included.
        Edit_Click(sender, e);
    }

    void TimelineFilter_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Selection changes raised before the control is loaded are ignored; DataContextChanged
        // covers the first fill.
        if (IsLoaded)
        {
            Refresh();
        }
    }

    void NewIntake_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } client || Store == null)
        {
            return;
        }
        if (!LicenseGuard.Check(Window.GetWindow(this), Shell?.License))
        {
            return;
        }
        var picker = new IntakeTemplatePickerWindow(Store) { Owner = Window.GetWindow(this) };
        if (picker.ShowDialog() != true)
        {
            return;
        }
        // The intake is stored before its window opens, so it stays in the timeline even if the
        // window is closed without answers.
        var intake = Store.AddIntake(client.Id, picker.SelectedTemplate, !picker.UseFreeIntake);
        new IntakeWindow(Store, intake) { Owner = Window.GetWindow(this) }.ShowDialog();
        Refresh();
    }

    void TimelineRow_Click(object sender, MouseButtonEventArgs e)
    {
        // The sender is the row's Border, whose DataContext is the ClientTimelineRow built in
        // Refresh.
        if ((sender as FrameworkElement)?.DataContext is not ClientTimelineRow row)
        {
            return;
        }
        // Intakes are edited in place and then refreshed.
        if (row.Intake is { } intake && Store != null)
        {
            new IntakeWindow(Store, intake) { Owner = Window.GetWindow(this) }.ShowDialog();
            Refresh();
            return;
        }
        if (row.Session is { } session)
        {
            // Sessions are handed to the subscriber instead; without one, clicking a session row
            // does nothing.
            OpenSessionRequested?.Invoke(session);
        }
    }

    void ExportIntake_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Acts only on intake rows; the button is collapsed on session rows anyway.
        if ((sender as FrameworkElement)?.DataContext is ClientTimelineRow row
            && row.Intake is { } intake && Store != null)
        {
            IntakeWindow.Export(Window.GetWindow(this), Store, intake);
        }
    }

    void OpenReport_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is ClientTimelineRow row
            && row.Session is { } session && Store is { } store)
        {
            new SessionReportWindow(session, store, "Annuleer") { Owner = Window.GetWindow(this) }.ShowDialog();
            // Refresh runs afterwards so changes made in the report window appear in the row.
            Refresh();
        }
    }

    void DeleteIntake_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is not ClientTimelineRow row
            || row.Intake is not { } intake || Store == null)
        {
            return;
        }
        // The license is checked before the user is asked to confirm.
        if (!LicenseGuard.Check(Window.GetWindow(this), Shell?.License))
        {
            return;
        }
        if (MessageBox.Show(Window.GetWindow(this), "De antwoorden en eventuele audio-opname permanent verwijderen?",
                "Intake verwijderen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        Store.DeleteIntake(intake);
        // Refresh drops the deleted intake's row and updates the counts.
        Refresh();
    }
}
