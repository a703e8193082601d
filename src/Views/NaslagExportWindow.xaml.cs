/*
 * Lets the user tick chapters across all books and writes only the ticked ones as a package file.
 * Every chapter row is wired to refresh its book's three-state checkbox and the "partial" banner
 * on any change, so the banner always follows the current selection. Export builds new books from
 * each book's selected chapters, asks for a path, then packages and saves.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ValvoVio.Models;
using ValvoVio.Services;

namespace ValvoVio.Views;

/// <summary>
/// Kies welke hoofdstukken je deelt, en sla een .hkp op. Hele boeken aan/uit; per
/// hoofdstuk afvinkbaar. Banner "opgedeeld" als niet alles is gekozen.
/// </summary>
public partial class NaslagExportWindow : Window
{
    private readonly List<NaslagExportBookRow> _rows;

    public NaslagExportWindow(IEnumerable<NaslagBook> books)
    {
        InitializeComponent();
        _rows = books.Select(b =>
        {
            var row = new NaslagExportBookRow
            {
                Item = b,
                Chapters = b.Chapters.Select(c => new NaslagExportChapterRow { Item = c }).ToList()
            };
            // The lambda captures this book's row, so a change in a chapter only recomputes its
            // own book's checkbox, then the shared banner.
            foreach (var p in row.Chapters)
                p.PropertyChanged += (_, _) => { row.RefreshChecked(); UpdateBanner(); };
            return row;
        }).ToList();
        List.ItemsSource = _rows;
        // No chapter has fired a change yet, so the banner is set once here from the starting
        // selection.
        UpdateBanner();
    }

    private IEnumerable<NaslagExportChapterRow> AllChapterRows => _rows.SelectMany(r => r.Chapters);
    /// <summary>
    /// True when any chapter in any book is unticked; books with no chapters add nothing, so an
    /// empty library gives false.
    /// </summary>
    private bool IsPartial => AllChapterRows.Any(c => !c.IsSelected);

    private void UpdateBanner() =>
        PartialBanner.Visibility = IsPartial ? Visibility.Visible : Visibility.Collapsed;

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // Each assignment raises that chapter's handler, so the banner and book checkboxes update
        // chapter by chapter.
        foreach (var c in AllChapterRows) c.IsSelected = true;
    }

    private void DeselectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var c in AllChapterRows) c.IsSelected = false;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // Example: a book with 3 chapters and 1 ticked yields a book holding that one chapter's
        // Clone(); a book with none ticked is dropped.
        var books = _rows.Select(r => new NaslagBook
            {
                Id = r.Item.Id,
                Name = r.Item.Name,
                Kind = r.Item.Kind,
                Chapters = new System.Collections.ObjectModel.ObservableCollection<NaslagChapter>(
                    r.Chapters.Where(c => c.IsSelected).Select(c => c.Item.Clone()))
            })
            .Where(b => b.Chapters.Count > 0)
            .ToList();
        if (books.Count == 0)
        {
            MessageBox.Show(this, "Selecteer minstens één hoofdstuk.", "Exporteren",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Naslag exporteren",
            FileName = "HypnoNaslag.hkp",
            Filter = "MelmeRen-bestand (*.hkp)|*.hkp",
            DefaultExt = ".hkp"
        };
        // Cancelling the file picker leaves this window open with the selection intact.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // IsPartial is taken over all rows, including books dropped from the export.
            var file = new NaslagFile { Books = books, IsPartial = IsPartial };
            NaslagJson.SaveFile(NaslagResourceService.Package(file), dialog.FileName);
            DialogResult = true;
        }
        catch (System.Exception ex)
        {
            // On failure the window stays open and DialogResult is left unset.
            MessageBox.Show(this, ex.Message, "Exporteren mislukt",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
