/*
 * The Structuur tab in its three modes: the step library, session structures and intake
 * structures, each with its own search and list.
 */
using System.Windows;
using System.Windows.Controls;
using ValvoVio.ViewModels;

namespace ValvoVio.Views;

public partial class StructureTab : UserControl
{
    private ShellViewModel Shell => (ShellViewModel)DataContext;

    public StructureTab()
    {
        InitializeComponent();
    }

    private void Mode_Click(object sender, RoutedEventArgs e) =>
        Shell.StructureMode = int.Parse((string)((FrameworkElement)sender).Tag);
}
