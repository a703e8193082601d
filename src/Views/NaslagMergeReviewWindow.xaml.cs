/*
 * Lists the given merge items for review and shows the empty label when there are none. Apply sets
 * DialogResult to true and Cancel to false, which closes the dialog and tells the caller whether
 * to write.
 */
using System.Collections.Generic;
using System.Windows;
using ValvoVio.Models;

namespace ValvoVio.Views;

/// <summary>
/// Toont de concrete wijzigingen die de map-sync zou aanbrengen, ter bevestiging,
/// vóór het daadwerkelijk schrijft. Toepassen zet <see cref="Window.DialogResult"/> op true.
/// </summary>
public partial class NaslagMergeReviewWindow : Window
{
    public NaslagMergeReviewWindow(List<NaslagMergeItem> items)
    {
        InitializeComponent();
        List.ItemsSource = items;
        if (items.Count == 0) EmptyLabel.Visibility = Visibility.Visible;
    }

    private void Apply_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
