/*
 * The Naslag tab: the bookshelf, one open book as a tree of chapters and topics, and the selected
 * topic in a NaslagDetailView that gets the store and the shell with the tab's ShellViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using ValvoVio.Models;
using ValvoVio.ViewModels;

namespace ValvoVio.Views;

public partial class NaslagTab : UserControl
{
    private ShellViewModel Shell => (ShellViewModel)DataContext;

    public NaslagTab()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not ShellViewModel shell) return;
            Detail.Store = shell.Store;
            Detail.Shell = shell;
        };
    }

    private void BookList_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if ((sender as ListBox)?.SelectedItem is NaslagBook book) Shell.SelectedNaslagBook = book;
    }

    private void CloseBook_Click(object sender, RoutedEventArgs e)
    {
        Shell.SelectedNaslagTopic = null;
        Shell.SelectedNaslagBook = null;
    }

    private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is NaslagTopic topic) Shell.SelectedNaslagTopic = topic;
    }
}
