/*
 * Holds the main window state on top of AppStore. It wraps steps, sessions, clients, session
 * structures and intake structures in filtered and sorted collection views. It also tracks the
 * sidebar tab, the structure sub-mode and the selected item of each list, and builds the bookshelf
 * tree for the open book. Each filter reads its search field when its view refreshes, and each
 * search setter refreshes only its own view when the text actually changed. The bookshelf tree is
 * rebuilt whenever the book collection, the open book or the bookshelf search changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using ValvoVio.Models;
using ValvoVio.Services;

namespace ValvoVio.ViewModels;

public sealed class ShellViewModel : ObservableObject
{
    public AppStore Store { get; }

    public ObservableCollection<Step> Steps => Store.Steps;
    public ObservableCollection<TherapySession> Sessions => Store.Sessions;
    public ObservableCollection<NaslagBook> NaslagBooks => Store.NaslagBooks;
    public ObservableCollection<Client> Clients => Store.Clients;
    public ObservableCollection<SessionTemplate> Templates => Store.Templates;
    public ObservableCollection<IntakeTemplate> IntakeTemplates => Store.IntakeTemplates;
    public LicenseService License { get; } = new();
    public ObservableCollection<NaslagBook> NaslagBookTree { get; } = [];
    public ObservableCollection<NaslagChapter> NaslagTree { get; } = [];

    private readonly CollectionViewSource _structureCvs = new();
    private readonly CollectionViewSource _sessionsCvs = new();
    private readonly CollectionViewSource _clientsCvs = new();
    private readonly CollectionViewSource _templatesCvs = new();
    private readonly CollectionViewSource _intakeTemplatesCvs = new();
    private string _structureSearch = "";
    private string _templateSearch = "";
    private string _intakeTemplateSearch = "";
    private string _sessionSearch = "";
    private string _clientSearch = "";
    private string _naslagSearch = "";
    private SidebarTab _tab = SidebarTab.Sessions;

    public ShellViewModel()
    {
        // The provider reads License.CanEdit on every call, so a later licence change is seen
        // without rebuilding the store. License is initialised before the constructor body runs,
        // so it is set by the time this lambda is called.
        Store = new AppStore { CanEditProvider = () => License.CanEdit };
        _structureCvs.Source = Store.Steps;
        // Each filter captures its search field rather than its current value, so a later Refresh
        // applies whatever text is current.
        _structureCvs.View.Filter = o => o is Step s && SearchHelpers.Matches(s, _structureSearch);
        _sessionsCvs.Source = Store.Sessions;
        _sessionsCvs.View.Filter = o => o is TherapySession s && SessionMatches(s, _sessionSearch);
        _clientsCvs.Source = Store.Clients;
        _clientsCvs.View.Filter = o => o is Client c && Store.ClientMatches(c, _clientSearch);
        _clientsCvs.View.SortDescriptions.Add(new SortDescription(nameof(Client.Name), ListSortDirection.Ascending));
        _templatesCvs.Source = Store.Templates;
        _templatesCvs.View.Filter = o => o is SessionTemplate t && Store.TemplateMatches(t, _templateSearch);
        _templatesCvs.View.SortDescriptions.Add(new SortDescription(nameof(SessionTemplate.Name), ListSortDirection.Ascending));
        _intakeTemplatesCvs.Source = Store.IntakeTemplates;
        // Unlike the other filters, this one does not trim the query; it does a case-insensitive
        // match on Name only.
        _intakeTemplatesCvs.View.Filter = o => o is IntakeTemplate t
            && (string.IsNullOrWhiteSpace(_intakeTemplateSearch)
                || t.Name.Contains(_intakeTemplateSearch, StringComparison.OrdinalIgnoreCase));
        // Descending on the boolean IsDefault puts the default intake structure first; the rest
        // are then sorted by name.
        _intakeTemplatesCvs.View.SortDescriptions.Add(
            new SortDescription(nameof(IntakeTemplate.IsDefault), ListSortDirection.Descending));
        _intakeTemplatesCvs.View.SortDescriptions.Add(
            new SortDescription(nameof(IntakeTemplate.Name), ListSortDirection.Ascending));
        // If the open book was removed, it is closed first; that setter already rebuilds the tree,
        // and the rebuild below runs again regardless.
        Store.NaslagBooks.CollectionChanged += (_, _) =>
        {
            if (_selectedNaslagBook is not null && !Store.NaslagBooks.Contains(_selectedNaslagBook))
                SelectedNaslagBook = null;
            RebuildNaslagTree();
        };
        RebuildNaslagTree();
    }

    // Bookshelf: one book at a time.
    private NaslagBook _selectedNaslagBook;
    public NaslagBook SelectedNaslagBook
    {
        get => _selectedNaslagBook;
        set
        {
            if (Set(ref _selectedNaslagBook, value))
            {
                OnPropertyChanged(nameof(IsBookOpen));
                OnPropertyChanged(nameof(IsBookListVisible));
                OnPropertyChanged(nameof(IsSourcesBookOpen));
                OnPropertyChanged(nameof(OpenBookTitle));
                RebuildNaslagTree();
            }
        }
    }
    public bool IsBookOpen => _selectedNaslagBook != null;
    public bool IsSourcesBookOpen => _selectedNaslagBook?.IsSources ?? false;
    public bool IsBookListVisible => _selectedNaslagBook == null;
    public string OpenBookTitle => _selectedNaslagBook?.DisplayTitle ?? "";

    // Books that don't match the search are filtered out while searching,
    // so the book list itself shrinks with search like chapters do.
    public void RebuildNaslagTree()
    {
        // The book list is filtered with the untrimmed search text, while chapters and topics
        // below use the trimmed text.
        NaslagBookTree.Clear();
        foreach (var book in Store.NaslagBooks)
            if (book.Matches(_naslagSearch)) NaslagBookTree.Add(book);
        NaslagTree.Clear();
        // With no book open, the chapter tree stays empty.
        if (_selectedNaslagBook is not { } openBook) return;
        var q = _naslagSearch.Trim();
        foreach (var ch in openBook.Chapters)
        {
            // Chapters that fail the match are left out entirely. While searching, a matching
            // chapter is shown as a new object that carries only its Id, Name and matching topics.
            if (!ch.Matches(q)) continue;
            // While searching, only show the topics that themselves match, so
            // a matching chapter doesn't dump its entire content list.
            if (q.Length == 0) NaslagTree.Add(ch);
            else NaslagTree.Add(new NaslagChapter
            {
                Id = ch.Id,
                Name = ch.Name,
                Topics = new ObservableCollection<NaslagTopic>(ch.MatchingTopics(q)),
            });
        }
    }

    public string StructureSearch
    {
        get => _structureSearch;
        set { if (Set(ref _structureSearch, value)) StructureView.Refresh(); }
    }
    public ICollectionView StructureView => _structureCvs.View;

    // 0 = Stappenlibrary, 1 = Sessiestructuren, 2 = Intakestructuren — one of
    // the three combined here is always open.
    private int _structureMode;

    /// <summary>
    /// Setting true switches to session structures. Setting false returns to the step library only
    /// when session structures are showing, so clearing it while intake structures are open changes
    /// nothing.
    /// </summary>
    public bool StructureShowsTemplates
    {
        get => _structureMode == 1;
        set
        {
            if (value) StructureMode = 1;
            else if (_structureMode == 1) StructureMode = 0;
        }
    }

    public bool StructureShowsIntakeTemplates => _structureMode == 2;
    public bool StructureShowsSteps => _structureMode == 0;

    /// <summary>
    /// No range check is done; a value outside 0–2 makes all three Show flags false.
    /// </summary>
    public int StructureMode
    {
        get => _structureMode;
        set
        {
            // All three flags derive from the one mode, so each one is raised on every real
            // change.
            if (!Set(ref _structureMode, value)) return;
            OnPropertyChanged(nameof(StructureShowsSteps));
            OnPropertyChanged(nameof(StructureShowsTemplates));
            OnPropertyChanged(nameof(StructureShowsIntakeTemplates));
        }
    }

    public string TemplateSearch
    {
        get => _templateSearch;
        set { if (Set(ref _templateSearch, value)) TemplatesView.Refresh(); }
    }

    private SessionTemplate _selectedTemplate;
    public SessionTemplate SelectedTemplate
    {
        get => _selectedTemplate;
        set { if (!ReferenceEquals(_selectedTemplate, value)) Set(ref _selectedTemplate, value); }
    }

    /// <summary>
    /// Creates a structure with an empty name and returns it without selecting it; the same holds
    /// for AddIntakeTemplate and AddClient.
    /// </summary>
    public SessionTemplate AddTemplate() => Store.AddTemplate("");

    public string IntakeTemplateSearch
    {
        get => _intakeTemplateSearch;
        set { if (Set(ref _intakeTemplateSearch, value)) IntakeTemplatesView.Refresh(); }
    }

    private IntakeTemplate _selectedIntakeTemplate;
    public IntakeTemplate SelectedIntakeTemplate
    {
        get => _selectedIntakeTemplate;
        set { if (!ReferenceEquals(_selectedIntakeTemplate, value)) Set(ref _selectedIntakeTemplate, value); }
    }

    public IntakeTemplate AddIntakeTemplate() => Store.AddIntakeTemplate("");

    public string SessionSearch
    {
        get => _sessionSearch;
        set { if (Set(ref _sessionSearch, value)) SessionsView.Refresh(); }
    }
    public string ClientSearch
    {
        get => _clientSearch;
        set { if (Set(ref _clientSearch, value)) ClientsView.Refresh(); }
    }
    public ICollectionView SessionsView => _sessionsCvs.View;
    public ICollectionView ClientsView => _clientsCvs.View;
    public ICollectionView TemplatesView => _templatesCvs.View;
    public ICollectionView IntakeTemplatesView => _intakeTemplatesCvs.View;

    private Client _selectedClient;
    public Client SelectedClient
    {
        get => _selectedClient;
        set { if (!ReferenceEquals(_selectedClient, value)) Set(ref _selectedClient, value); }
    }

    public Client AddClient() => Store.AddClient("", "");

    /// <summary>
    /// Returns true on the first hit, checking cheap fields first. Notes and run note are searched
    /// without their HTML tags, then every report field and technique. The generated session HTML
    /// is built and stripped only when everything else misses. An empty or whitespace-only query
    /// matches every session.
    /// </summary>
    private bool SessionMatches(TherapySession s, string query)
    {
        var q = query.Trim();
        if (q.Length == 0) return true;
        if (s.Name.Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
        if (s.Client.Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
        if (SearchHelpers.HtmlStripped(s.Notes).Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
        if (SearchHelpers.HtmlStripped(s.RunNote).Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
        var r = s.Report;
        if (new[] { r.Goal, r.Observations, r.ClientResponses, r.Insights, r.Result, r.Agreements, r.NextFocus }
            .Any(v => v.Contains(q, StringComparison.OrdinalIgnoreCase))) return true;
        if (r.Techniques.Any(v => v.Contains(q, StringComparison.OrdinalIgnoreCase))) return true;
        if (SearchHelpers.HtmlStripped(Store.GenerateSessionHtml(s)).Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public string NaslagSearch { get => _naslagSearch; set { if (Set(ref _naslagSearch, value)) RebuildNaslagTree(); } }

    private NaslagTopic _selectedNaslagTopic;
    public NaslagTopic SelectedNaslagTopic
    {
        get => _selectedNaslagTopic;
        set { if (!ReferenceEquals(_selectedNaslagTopic, value)) Set(ref _selectedNaslagTopic, value); }
    }

    public NaslagBook AddBook() => Store.AddBook("Nieuw boek");
    /// <summary>
    /// Returns null when no book is open, because a chapter always needs a book.
    /// </summary>
    public NaslagChapter AddChapter() => _selectedNaslagBook is { } book ? Store.AddChapter(book, "Nieuw hoofdstuk") : null;

    /// <summary>
    /// The backing field _selectedSession is declared further down, beside the step selection.
    /// </summary>
    public TherapySession SelectedSession
    {
        get => _selectedSession;
        set { if (!ReferenceEquals(_selectedSession, value)) Set(ref _selectedSession, value); }
    }

    public SidebarTab Tab
    {
        get => _tab;
        // All four tab flags are raised together, so exactly one of them reads true for any
        // defined tab value.
        set { if (Set(ref _tab, value)) { OnPropertyChanged(nameof(IsStructure)); OnPropertyChanged(nameof(IsSessions)); OnPropertyChanged(nameof(IsClients)); OnPropertyChanged(nameof(IsNaslag)); } }
    }

    public bool IsStructure => _tab == SidebarTab.Structure;
    public bool IsSessions => _tab == SidebarTab.Sessions;
    public bool IsClients => _tab == SidebarTab.Clients;
    public bool IsNaslag => _tab == SidebarTab.Naslag;

    private Step _selectedStep;
    public Step SelectedStep
    {
        get => _selectedStep;
        // The store is saved before the selection moves to a different step, so edits made to the
        // previous step are stored before the view switches away. Choosing the same instance again
        // does not save.
        set { if (!ReferenceEquals(_selectedStep, value)) { Store.Save(); Set(ref _selectedStep, value); } }
    }
    private TherapySession _selectedSession;
    /// <summary>
    /// Selecting the new step goes through the setter, so the store is saved as part of adding.
    /// </summary>
    public void AddStep() => SelectedStep = Store.AddStep();
    public void DeleteSelectedStep()
    {
        // Clearing the selection after the delete goes through the setter, which saves the store
        // again.
        if (_selectedStep is { } s) { Store.DeleteStep(s); SelectedStep = null; }
    }
}
