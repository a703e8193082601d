/*
 * Asks which optional parts of a session go into its export. Only the parts the session has get
 * a tick box, ticked at first; a part without one is never included.
 */
using System.Windows;

namespace ValvoVio.Views;

public partial class SessionExportWindow : Window
{
    public bool IncludeReport => ReportBox.Visibility == Visibility.Visible && ReportBox.IsChecked == true;
    public bool IncludeRunNote => RunNoteBox.Visibility == Visibility.Visible && RunNoteBox.IsChecked == true;
    public bool IncludeNotes => NotesBox.Visibility == Visibility.Visible && NotesBox.IsChecked == true;
    public bool IncludeAudio => AudioBox.Visibility == Visibility.Visible && AudioBox.IsChecked == true;

    public SessionExportWindow(bool hasReport, bool hasRunNote, bool hasNotes, bool hasAudio)
    {
        InitializeComponent();
        ReportBox.Visibility = hasReport ? Visibility.Visible : Visibility.Collapsed;
        RunNoteBox.Visibility = hasRunNote ? Visibility.Visible : Visibility.Collapsed;
        NotesBox.Visibility = hasNotes ? Visibility.Visible : Visibility.Collapsed;
        AudioBox.Visibility = hasAudio ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
