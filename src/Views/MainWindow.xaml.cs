/*
 * The main window. It owns the ShellViewModel (and through it the AppStore and the licence) as
 * its DataContext, which the four tabs inherit. The top bar shows the licence state, and the tab
 * buttons switch ShellViewModel.Tab; each tab shows its list on the left and the selection's
 * detail on the right.
 */
using System.Windows;
using ValvoVio.ViewModels;

namespace ValvoVio.Views;

public partial class MainWindow : Window
{
    public ShellViewModel Shell { get; }

    public MainWindow()
    {
        InitializeComponent();
        DataContext = Shell = new ShellViewModel();
    }

    private void Tab_Click(object sender, RoutedEventArgs e) =>
        Shell.Tab = Enum.Parse<SidebarTab>((string)((FrameworkElement)sender).Tag);

    private void License_Click(object sender, RoutedEventArgs e) =>
        new LicenseWindow(Shell.License) { Owner = this }.ShowDialog();
}
