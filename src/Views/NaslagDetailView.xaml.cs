/*
 * Shows one topic taken from the DataContext and switches between a read-only searchable card and
 * a rich-text editor through IsEditing, which the XAML triggers bind to. The host must set Store
 * and Shell. Store finds chapters and books and saves topics; Shell holds the selected topic, the
 * persisted search term and the tree. Navigation, link clicks and deletion never set the
 * DataContext here; they only change Shell.SelectedNaslagTopic. Each new DataContext resets edit
 * mode, the header, the nav buttons and the find bar.
 */
using ValvoVio.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ValvoVio.Controls;
using ValvoVio.Services;
using ValvoVio.ViewModels;
namespace ValvoVio.Views;

public partial class NaslagDetailView : UserControl
{
    /// <summary>
    /// A dependency property, so the XAML can bind to it through ElementName=Root and hide or show
    /// the editor, card and buttons; it starts false.
    /// </summary>
    public static readonly DependencyProperty IsEditingProperty =
        DependencyProperty.Register(nameof(IsEditing), typeof(bool), typeof(NaslagDetailView), new PropertyMetadata(false));

    public AppStore? Store { get; set; }
    public ShellViewModel? Shell { get; set; }

    public bool IsEditing
    {
        get => (bool)GetValue(IsEditingProperty);
        set => SetValue(IsEditingProperty, value);
    }

    /// <summary>
    /// Set while FindBox.Text is assigned in code, so the TextChanged handler does not start a
    /// second search.
    /// </summary>
    private bool _suppressFind = false;

    public NaslagDetailView()
    {
        InitializeComponent();
        Card.MatchResult += OnMatchResult;
        Card.TopicLinkClicked += OnTopicLinkClicked;
        Editor.LinkRequested += Editor_LinkRequested;
        DataContextChanged += OnDataContextChanged;
    }

    private NaslagTopic? Current => DataContext as NaslagTopic;

    // MARK: data context changes

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Leaving a topic in any way saves its edits, as Prev/Next does.
        if (IsEditing && e.OldValue is NaslagTopic left) Store?.UpdateTopic(left);
        var topic = Current;
        // A topic whose name and text are both empty counts as just created and opens straight in
        // the editor; any other topic opens read-only.
        IsEditing = topic != null && string.IsNullOrEmpty(topic.Name) && string.IsNullOrEmpty(topic.Text);

        UpdateChapterLabel();
        UpdateNavButtons();

        // Find: re-run the persisted search term
        var q = (Shell?.NaslagSearch ?? "").Trim();
        // The saved term is reapplied only in read mode, because the searchable card is collapsed
        // while editing.
        if (topic != null && !IsEditing && q.Length > 0)
        {
            FindBar.Visibility = System.Windows.Visibility.Visible;
            _suppressFind = true;
            FindBox.Text = q;
            _suppressFind = false;
            // One explicit search runs after the suppressed assignment, so the term is searched
            // exactly once.
            Card.Search(q);
        }
        else
        {
            FindBar.Visibility = System.Windows.Visibility.Collapsed;
            // This assignment is not suppressed, so the TextChanged handler also runs a search
            // with the empty string.
            FindBox.Text = "";
            NoResults.Visibility = System.Windows.Visibility.Collapsed;
        }

        // Focus is deferred to Input priority so the title box, which the binding has only just
        // made visible, can accept it.
        if (IsEditing)
            Dispatcher.BeginInvoke(() => TitleBox.Focus(),
                System.Windows.Threading.DispatcherPriority.Input);
    }

    // MARK: header label

    private void UpdateChapterLabel()
    {
        // The label collapses when there is no topic, no store or no chapter.
        var chapter = Current is { } t ? Store?.ChapterOf(t) : null;
        ChapterLabel.Text = chapter?.DisplayTitle ?? "";
        ChapterLabel.Visibility = string.IsNullOrEmpty(ChapterLabel.Text) ? Visibility.Collapsed : Visibility.Visible;
    }

    // MARK: prev / next

    private List<NaslagTopic> OrderedTopics()
    {
        if (Store == null || Current == null) return new List<NaslagTopic>();
        var book = Store.BookOfTopic(Current);
        if (book == null) return new List<NaslagTopic>();
        // Flattens the book in chapter order, then topic order. For chapters with 2 and 3 topics,
        // the indexes run 0 to 4, and Next from index 1 (the end of chapter one) goes to index 2
        // (the start of chapter two).
        return book.Chapters.SelectMany(c => c.Topics).ToList();
    }

    private void UpdateNavButtons()
    {
        var ordered = OrderedTopics();
        // An index of -1 (no topic, or not found in a book) disables both buttons. Index 0
        // disables Prev, and the last index disables Next.
        int idx = Current is { } t ? ordered.IndexOf(t) : -1;
        PrevBtn.IsEnabled = idx > 0;
        NextBtn.IsEnabled = idx >= 0 && idx < ordered.Count - 1;
    }

    private void Navigate(int dir)
    {
        if (Shell == null || Current == null) return;
        // Flush any unsaved edits on the current topic before leaving it
        if (IsEditing) Store?.UpdateTopic(Current!);
        var ordered = OrderedTopics();
        int idx = ordered.IndexOf(Current);
        if (idx < 0) return;
        int target = idx + dir;
        // Steps past either end of the book are ignored rather than wrapping.
        if (target < 0 || target >= ordered.Count) return;
        Shell.SelectedNaslagTopic = ordered[target];
    }

    private void Prev_Click(object sender, RoutedEventArgs e) => Navigate(-1);
    private void Next_Click(object sender, RoutedEventArgs e) => Navigate(1);

    // MARK: attached resource

    private void OpenResource_Click(object sender, RoutedEventArgs e)
    {
        if (Current?.Resource is not { } resource) return;
        try { NaslagResourceService.Open(resource); }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), ex.Message, "Bron openen mislukt", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    // MARK: Topic link navigation helpers

    private void OnTopicLinkClicked(string id)
    {
        if (Store == null || Shell == null) return;
        // Ids that are not a Guid are ignored. The first topic with a matching Id in any book
        // wins, and no match leaves the selection unchanged.
        if (!Guid.TryParse(id, out var gid)) return;
        // search across all books and chapters
        foreach (var chapter in Store.NaslagBooks.SelectMany(b => b.Chapters))
        {
            var topic = chapter.Topics.FirstOrDefault(x => x.Id == gid);
            if (topic != null) { Shell.SelectedNaslagTopic = topic; return; }
        }
    }

    // MARK: link insertion post-hook

    private async void Editor_LinkRequested(object? sender, EventArgs e)
    {
        if (Store == null || Current == null) return;
        // The href of the link at the editor's cursor, used to choose between adding and editing a
        // link.
        var href = await Editor.GetLinkHrefAsync();
        bool hasLink = !string.IsNullOrEmpty(href);

        var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = Editor };

        if (hasLink)
        {
            var remove = new MenuItem { Header = "Koppeling verwijderen" };
            remove.Click += (_, _) => Editor.RemoveLink();
            menu.Items.Add(remove);
        }

        var urlItem = new MenuItem { Header = hasLink ? "Externe URL bewerken…" : "Externe URL…" };
        var initialUrl = href.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? href : "";
        urlItem.Click += (_, _) => InsertUrlLink(initialUrl);
        menu.Items.Add(urlItem);
        menu.Items.Add(new Separator());
        var added = false;
        // per book, per chapter, excluding current topic
        foreach (var book in Store.NaslagBooks)
        {
            foreach (var chapter in book.Chapters)
            {
                // The current topic is excluded so a topic cannot link to itself. A chapter left
                // with no topics gets no submenu.
                var topics = chapter.Topics.Where(t => t != Current).ToList();
                if (topics.Count == 0) continue;
                added = true;
                var chItem = new MenuItem { Header = $"{book.DisplayTitle} › {chapter.DisplayTitle}" };
                foreach (var topic in topics)
                {
                    var item = new MenuItem { Header = topic.DisplayTitle };
                    item.Click += (_, _) => InsertTopicLink(topic);
                    chItem.Items.Add(item);
                }
                menu.Items.Add(chItem);
            }
        }
        // A disabled placeholder item keeps the menu from ending in a bare separator when no other
        // topics exist.
        if (!added)
            menu.Items.Add(new MenuItem { Header = "Geen andere onderwerpen", IsEnabled = false });
        menu.IsOpen = true;
    }

    private void InsertTopicLink(NaslagTopic target)
    {
        var label = string.IsNullOrEmpty(target.Name) ? "Naamloos onderwerp" : target.Name;
        Editor.InsertLink($"hypno://topic/{target.Id}", HtmlEscape(label));
    }

    private void InsertUrlLink(string initial = "")
    {
        var url = PromptForUrl(initial);
        if (url == null) return;
        var normalized = NaslagLink.NormalizeURL(url);
        // A cancelled prompt or a URL that NormalizeURL rejects inserts nothing and shows no
        // message.
        if (normalized == null) return;
        // label = the url itself
        Editor.InsertLink(normalized, HtmlEscape(normalized));
    }

    private static string HtmlEscape(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// Builds a small modal prompt in code. It returns the typed text only when Koppel is pressed,
    /// and null on Annuleer, Escape or closing the window.
    /// </summary>
    private string? PromptForUrl(string initial = "")
    {
        var box = new TextBox { Text = initial, Margin = new Thickness(12), MinWidth = 340, Height = 28, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
        var ok = new Button { Content = "Koppel", IsDefault = true, Width = 80, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Annuleer", IsCancel = true, Width = 80 };
        var buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(12, 0, 12, 12) };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Externe URL", Margin = new Thickness(12, 12, 12, 4) });
        panel.Children.Add(box);
        panel.Children.Add(buttons);
        var dlg = new Window { Title = "Koppeling toevoegen", Content = panel, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this), ResizeMode = ResizeMode.NoResize };
        // Enter reaches this button through IsDefault. Escape closes the window through IsCancel
        // with a false result.
        ok.Click += (_, _) => { dlg.DialogResult = true; };
        box.Loaded += (_, _) => box.Focus();
        return dlg.ShowDialog() == true ? box.Text : null;
    }

    // MARK: color picker for title

    private void TitleColor_Click(object sender, RoutedEventArgs e)
    {
        if (Current == null) return;
        var picker = new EditorColorPickerWindow { Owner = Window.GetWindow(this) };
        if (picker.ShowDialog() == true)
        {
            // The one value compared here is stored as null, so the title keeps no color of its
            // own. Any other choice is stored as its hex string.
            Current.NameColorHex = picker.SelectedHex == "#1C1C1E" ? null : picker.SelectedHex;
            // The color is saved at once, without waiting for Gereed.
            Store?.UpdateTopic(Current);
        }
    }

    // MARK: edit controls

    private void EnterEdit_Click(object sender, RoutedEventArgs e) => IsEditing = true;

    private void ExitEdit_Click(object sender, RoutedEventArgs e)
    {
        if (Current != null)
        {
            // The topic is saved before the tree is rebuilt, so the tree shows the edited title.
            Store?.UpdateTopic(Current);
        }
        // rebuild tree so title changes appear in the list
        Shell?.RebuildNaslagTree();
        IsEditing = false;
        UpdateChapterLabel();
        UpdateNavButtons();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        var topic = Current;
        if (topic == null) return;
        var title = string.IsNullOrWhiteSpace(topic.Name) ? "Naamloos onderwerp" : topic.Name;
        var result = MessageBox.Show(Window.GetWindow(this), $"'{title}' verwijderen?",
            "Onderwerp verwijderen", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (result != MessageBoxResult.OK) return;
        var chapter = Store?.ChapterOf(topic);
        // The topic is deleted only when its chapter is found. The selection is cleared in every
        // case once the dialog is confirmed.
        if (chapter != null) Store?.DeleteTopic(chapter, topic);
        if (Shell != null) Shell.SelectedNaslagTopic = null;
    }

    // MARK: Find

    private void FindBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressFind) return;
        Card.Search(FindBox.Text);
    }

    private void FindPrev_Click(object sender, RoutedEventArgs e) => Card.Previous();
    private void FindNext_Click(object sender, RoutedEventArgs e) => Card.Next();

    private void OnMatchResult(bool hasMatches)
    {
        // "Geen resultaten" appears only for a non-empty query with no matches; an empty query
        // always hides it.
        NoResults.Visibility = (!hasMatches && FindBox.Text.Length > 0) ? Visibility.Visible : Visibility.Collapsed;
    }
}
