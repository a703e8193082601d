/*
 * The Naslag tab: the bookshelf, one open book as a tree of chapters and topics, and the selected
 * topic in a NaslagDetailView that gets the store and the shell with the tab's ShellViewModel.
 * The bookshelf adds, moves, renames and deletes books, imports a PDF as a book, and exports and
 * imports packages; the open book adds, moves, renames and deletes chapters, adds and moves
 * topics, and in the sources book adds web pages and local files. Every edit passes LicenseGuard
 * first. The tree shows copies of the chapters while a search is active, so a chapter is always
 * looked up by Id in the open book, and the tree is rebuilt after changes it does not hear about.
 */
using System.Windows;
using System.Windows.Controls;
using ValvoVio.Models;
using ValvoVio.Services;
using ValvoVio.ViewModels;

namespace ValvoVio.Views;

public partial class NaslagTab : UserControl
{
    private ShellViewModel Shell => (ShellViewModel)DataContext;
    private AppStore Store => Shell.Store;

    /// <summary>
    /// The chapter clicked last in the tree, cleared when a topic is clicked. Kept as an Id because
    /// rebuilding the tree clears the TreeView's own selection.
    /// </summary>
    private Guid? _chapterId;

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

    // MARK: bookshelf

    private void BookList_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if ((sender as ListBox)?.SelectedItem is NaslagBook book) Shell.SelectedNaslagBook = book;
    }

    private void AddBook_Click(object sender, RoutedEventArgs e)
    {
        if (!LicenseGuard.Check(Window.GetWindow(this), Shell.License)) return;
        BookList.SelectedItem = Shell.AddBook();
    }

    private void MoveBook_Click(object sender, RoutedEventArgs e)
    {
        if (BookList.SelectedItem is not NaslagBook book) return;
        if (!LicenseGuard.Check(Window.GetWindow(this), Shell.License)) return;
        Store.MoveBook(book, int.Parse((string)((FrameworkElement)sender).Tag));
        // The move rebuilds the book list, which drops the selection.
        BookList.SelectedItem = book;
    }

    private void RenameBook_Click(object sender, RoutedEventArgs e)
    {
        if (BookList.SelectedItem is not NaslagBook book) return;
        if (!LicenseGuard.Check(Window.GetWindow(this), Shell.License)) return;
        if (Prompt("Boek hernoemen", "Naam van het boek", book.Name) is not { } name) return;
        book.Name = name.Trim();
        Store.SaveNaslag();
    }

    private void DeleteBook_Click(object sender, RoutedEventArgs e)
    {
        if (BookList.SelectedItem is not NaslagBook book) return;
        var owner = Window.GetWindow(this);
        if (!LicenseGuard.Check(owner, Shell.License)) return;
        if (book.IsSources)
        {
            MessageBox.Show(owner, "Het boek ‘Bronnen’ kan niet worden verwijderd.", "Boek verwijderen",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(owner, $"'{book.DisplayTitle}' met alle hoofdstukken en onderwerpen verwijderen?",
                "Boek verwijderen", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        Store.DeleteBook(book);
    }

    private void ImportPdf_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (!LicenseGuard.Check(owner, Shell.License)) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "PDF importeren", Filter = "PDF (*.pdf)|*.pdf" };
        if (dialog.ShowDialog(owner) != true) return;
        NaslagBook? book;
        // A damaged or protected PDF makes the reader throw.
        try { book = PdfImporter.Parse(File.ReadAllBytes(dialog.FileName), Path.GetFileNameWithoutExtension(dialog.FileName)); }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, "PDF importeren mislukt", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (book == null)
        {
            MessageBox.Show(owner, "In deze PDF is geen tekst of afbeelding gevonden.", "PDF importeren",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Store.ImportBook(book);
    }

    private void Export_Click(object sender, RoutedEventArgs e) =>
        new NaslagExportWindow(Store.NaslagBooks) { Owner = Window.GetWindow(this) }.ShowDialog();

    private void ImportPackage_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (!LicenseGuard.Check(owner, Shell.License)) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Naslag importeren", Filter = "Naslagpakket (*.hkp)|*.hkp" };
        if (dialog.ShowDialog(owner) != true) return;
        if (NaslagJson.LoadFile(dialog.FileName) is not { } file)
        {
            MessageBox.Show(owner, "Dit bestand kon niet worden gelezen.", "Naslag importeren",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try { NaslagResourceService.Install(file); }
        catch (InvalidDataException ex)
        {
            MessageBox.Show(owner, ex.Message, "Naslag importeren mislukt", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        var items = NaslagMerge.ComputeDiff(Store.NaslagBooks.ToList(), file.Books);
        if (new NaslagMergeReviewWindow(items) { Owner = owner }.ShowDialog() != true) return;
        Store.ReplaceNaslag(NaslagMerge.Apply(items, Store.NaslagBooks.ToList()));
    }

    // MARK: open book

    private void CloseBook_Click(object sender, RoutedEventArgs e)
    {
        _chapterId = null;
        Shell.SelectedNaslagTopic = null;
        Shell.SelectedNaslagBook = null;
    }

    private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is NaslagTopic topic)
        {
            Shell.SelectedNaslagTopic = topic;
            _chapterId = null;
        }
        else if (e.NewValue is NaslagChapter chapter) _chapterId = chapter.Id;
    }

    /// <summary>
    /// The chapter clicked last, else the chapter of the selected topic, taken from the open book
    /// itself; null when neither is there.
    /// </summary>
    private NaslagChapter? SelectedChapter()
    {
        var chapters = Shell.SelectedNaslagBook?.Chapters;
        if (chapters == null) return null;
        if (_chapterId is { } id) return chapters.FirstOrDefault(c => c.Id == id);
        return Shell.SelectedNaslagTopic is { } topic ? chapters.FirstOrDefault(c => c.Topics.Contains(topic)) : null;
    }

    private void AddChapter_Click(object sender, RoutedEventArgs e)
    {
        if (!LicenseGuard.Check(Window.GetWindow(this), Shell.License)) return;
        if (Shell.AddChapter() is not { } chapter) return;
        // The new chapter takes the next "Nieuw onderwerp".
        _chapterId = chapter.Id;
        Shell.RebuildNaslagTree();
    }

    private void AddTopic_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedChapter() is not { } chapter) return;
        if (!LicenseGuard.Check(Window.GetWindow(this), Shell.License)) return;
        var topic = Store.AddTopic(chapter);
        _chapterId = null;
        // Empty, so the detail view opens it in the editor.
        Shell.SelectedNaslagTopic = topic;
    }

    /// <summary>
    /// Moves the chapter clicked last, else the selected topic within its chapter.
    /// </summary>
    private void MoveItem_Click(object sender, RoutedEventArgs e)
    {
        var delta = int.Parse((string)((FrameworkElement)sender).Tag);
        var chapter = _chapterId != null ? SelectedChapter() : null;
        var topic = Shell.SelectedNaslagTopic;
        if (chapter == null && topic == null) return;
        if (!LicenseGuard.Check(Window.GetWindow(this), Shell.License)) return;
        if (chapter != null) Store.MoveChapter(chapter, delta);
        else Store.MoveTopic(topic, delta);
        Shell.RebuildNaslagTree();
    }

    private void MoveTopicToChapter_Click(object sender, RoutedEventArgs e)
    {
        if (Shell.SelectedNaslagTopic is not { } topic || Shell.SelectedNaslagBook is not { } book) return;
        if (!LicenseGuard.Check(Window.GetWindow(this), Shell.License)) return;
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender };
        foreach (var chapter in book.Chapters.Where(c => !c.Topics.Contains(topic)))
        {
            var target = chapter;
            var item = new MenuItem { Header = target.DisplayTitle };
            item.Click += (_, _) =>
            {
                Store.MoveTopicToChapter(topic, target);
                Shell.RebuildNaslagTree();
            };
            menu.Items.Add(item);
        }
        if (menu.Items.Count == 0)
            menu.Items.Add(new MenuItem { Header = "Geen ander hoofdstuk", IsEnabled = false });
        menu.IsOpen = true;
    }

    private void RenameChapter_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedChapter() is not { } chapter) return;
        if (!LicenseGuard.Check(Window.GetWindow(this), Shell.License)) return;
        if (Prompt("Hoofdstuk hernoemen", "Naam van het hoofdstuk", chapter.Name) is not { } name) return;
        chapter.Name = name.Trim();
        Store.SaveNaslag();
        Shell.RebuildNaslagTree();
    }

    private void DeleteChapter_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedChapter() is not { } chapter) return;
        var owner = Window.GetWindow(this);
        if (!LicenseGuard.Check(owner, Shell.License)) return;
        if (MessageBox.Show(owner, $"'{chapter.DisplayTitle}' met alle onderwerpen verwijderen?",
                "Hoofdstuk verwijderen", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        if (Shell.SelectedNaslagTopic is { } topic && chapter.Topics.Contains(topic)) Shell.SelectedNaslagTopic = null;
        _chapterId = null;
        Store.DeleteChapter(chapter);
        Shell.RebuildNaslagTree();
    }

    // MARK: sources

    private async void AddWebPage_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (!LicenseGuard.Check(owner, Shell.License)) return;
        if (Prompt("Webpagina toevoegen", "Adres van de webpagina", "") is not { } url) return;
        WebImporter.WebArticle? article;
        try { article = await WebImporter.Fetch(url); }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, "Webpagina ophalen mislukt", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (article == null)
        {
            MessageBox.Show(owner, "Op deze pagina is geen tekst gevonden.", "Webpagina toevoegen",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Store.AddWebTopic(article.Title, article.Html, url.Trim());
        // The topic may land in a chapter the store has just created.
        Shell.RebuildNaslagTree();
    }

    /// <summary>
    /// The button's Tag names the NaslagResourceKind of the file.
    /// </summary>
    private void AddLocalFile_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (!LicenseGuard.Check(owner, Shell.License)) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Bronbestand kiezen" };
        if (dialog.ShowDialog(owner) != true) return;
        var kind = Enum.Parse<NaslagResourceKind>((string)((FrameworkElement)sender).Tag);
        var resource = NaslagResourceService.ImportLocal(dialog.FileName, kind);
        Store.AddSourceTopic(Path.GetFileName(dialog.FileName), "", resource);
        Shell.RebuildNaslagTree();
    }

    /// <summary>
    /// The typed text, or null when the prompt is cancelled.
    /// </summary>
    private string? Prompt(string title, string label, string initial)
    {
        var box = new TextBox { Text = initial };
        box.Loaded += (_, _) => box.SelectAll();
        return InputPrompt.Show(Window.GetWindow(this), title, label, box) ? box.Text : null;
    }
}
