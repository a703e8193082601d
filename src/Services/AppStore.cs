/*
 * Holds every collection of the practice in memory, loads each one from its own JSON file at
 * start-up and writes a collection back whenever one of its mutators changes it. Nearly every
 * mutator and save checks the CanEdit gate first, so one switchable provider decides whether
 * changes reach disk. Sessions keep frozen copies of the steps and personalization they were built
 * from, so later edits to the structure or to a client do not rewrite an existing session.
 * Scripts, run steps and outlines are all produced from those frozen steps, filtered and ordered
 * by each session's selections. Sessions also move through a lifecycle of draft, prepared, in
 * progress, completed and cancelled, with timestamps and accumulated working time.
 */
using System.Collections.ObjectModel;
using System.IO;
using ValvoVio.Models;

namespace ValvoVio.Services;

/// <summary>
/// Single owner of all loaded data; the collection properties are get-only, so reloads refill these
/// same instances and never swap them, which keeps existing bindings pointing at live data.
/// </summary>
public sealed class AppStore
{
    /// <summary>
    /// The live session structure in display order; the IsFirst and IsLast flags on its items are
    /// kept in sync by RefreshStepFlags after every reorder, add or remove.
    /// </summary>
    public ObservableCollection<Step> Steps { get; }
    /// <summary>
    /// Sessions are matched by Id, not by reference, when upserting, and their stored position in
    /// this collection is preserved on replacement.
    /// </summary>
    public ObservableCollection<TherapySession> Sessions { get; }
    public ObservableCollection<NaslagBook> NaslagBooks { get; }
    public ObservableCollection<Client> Clients { get; }
    public ObservableCollection<SessionTemplate> Templates { get; }
    public ObservableCollection<IntakeTemplate> IntakeTemplates { get; }
    public ObservableCollection<ClientIntake> Intakes { get; }

    /// <summary>
    /// Evaluated on every access, so swapping CanEditProvider takes effect immediately for all
    /// later saves and edits.
    /// </summary>
    public bool CanEdit => CanEditProvider();
    /// <summary>
    /// Defaults to always-editable, which is what the constructor relies on when it writes defaults
    /// and migration results during start-up.
    /// </summary>
    public Func<bool> CanEditProvider { get; set; } = () => true;

    public AppStore()
    {
        // A null result for a missing structure file means the built-in default steps are used and
        // written out below. A file that exists but cannot be read stops the start, so the defaults
        // never overwrite it.
        var structure = StructureJson.Load(AppPaths.StructureFile);
        if (structure == null && File.Exists(AppPaths.StructureFile)) throw new InvalidDataException($"{AppPaths.StructureFile} kon niet worden gelezen.");
        Steps = structure?.Steps ?? DefaultSteps();
        // Zorg dat de eerste/laatste vlaggen kloppen (ook bij een verouderd
        // structuur-bestand zonder IsFirst/IsLast).
        RefreshStepFlags();
        // Only writes when nothing was loaded, so an existing structure file is never overwritten
        // at start-up.
        if (structure == null) Save();

        Sessions = new(SessionsJson.Load(AppPaths.SessionsFile));
        // The sources book is normalized right after loading and the file is rewritten only when
        // normalization actually changed something.
        NaslagBooks = new(NaslagJson.Load(AppPaths.NaslagFile));
        if (NormalizeSourcesBook()) NaslagJson.Save(NaslagBooks, AppPaths.NaslagFile);
        Clients = new(ClientsJson.Load(AppPaths.ClientsFile));
        // The client links must be repaired before the snapshot migration, because that migration
        // reads the linked client's goal, address form and pronoun into each session's
        // personalization snapshot.
        MigrateClientLinks();
        // Runs after Steps is loaded, since missing step snapshots are copied from the current
        // structure.
        MigrateSessionSnapshotsIfNeeded();
        MigrateSessionLifecycleIfNeeded();
        Templates = new(TemplatesJson.Load(AppPaths.TemplatesFile));
        var intakeTemplates = IntakesJson.Load<IntakeTemplate>(AppPaths.IntakeTemplatesFile);
        // An empty or missing intake-template file still leaves exactly one standard template in
        // memory, so intake creation always has a template to fall back on.
        if (intakeTemplates.Count == 0) intakeTemplates.Add(IntakeTemplate.Standard());
        IntakeTemplates = new(intakeTemplates);
        Intakes = new(IntakesJson.Load<ClientIntake>(AppPaths.IntakesFile));
        // Persists the standard template only when the file did not exist, not when it existed but
        // was empty.
        if (!File.Exists(AppPaths.IntakeTemplatesFile)) SaveIntakeTemplates();
    }

    /// <summary>
    /// Writes every collection unconditionally, bypassing the CanEdit gate that the individual save
    /// methods apply, and then lets the resource service tidy files for the current books.
    /// </summary>
    public void SaveAllForBackup()
    {
        StructureJson.Save(new HypnoStructure { Steps = Steps, IsPartial = false }, AppPaths.StructureFile);
        SessionsJson.Save(Sessions, AppPaths.SessionsFile);
        ClientsJson.Save(Clients, AppPaths.ClientsFile);
        TemplatesJson.Save(Templates, AppPaths.TemplatesFile);
        IntakesJson.Save(IntakeTemplates, AppPaths.IntakeTemplatesFile);
        IntakesJson.Save(Intakes, AppPaths.IntakesFile);
        NaslagJson.Save(NaslagBooks, AppPaths.NaslagFile);
        NaslagResourceService.Cleanup(NaslagBooks);
    }

    /// <summary>
    /// Refills every collection from disk in place; it throws when the structure file cannot be
    /// read, before any collection has been touched, so a failed structure load leaves the current
    /// data intact.
    /// </summary>
    public void ReloadFromDisk()
    {
        var structure = StructureJson.Load(AppPaths.StructureFile) ?? throw new InvalidDataException("De herstelde structuur kon niet worden geladen.");
        Replace(Steps, structure.Steps);
        RefreshStepFlags();
        Replace(Sessions, SessionsJson.Load(AppPaths.SessionsFile));
        Replace(Clients, ClientsJson.Load(AppPaths.ClientsFile));
        Replace(Templates, TemplatesJson.Load(AppPaths.TemplatesFile));
        var intakeTemplates = IntakesJson.Load<IntakeTemplate>(AppPaths.IntakeTemplatesFile);
        // As at start-up, an empty file still leaves the standard template.
        if (intakeTemplates.Count == 0) intakeTemplates.Add(IntakeTemplate.Standard());
        Replace(IntakeTemplates, intakeTemplates);
        Replace(Intakes, IntakesJson.Load<ClientIntake>(AppPaths.IntakesFile));
        // The reference books are reloaded before normalization and migration, matching the order
        // used by the constructor.
        Replace(NaslagBooks, NaslagJson.Load(AppPaths.NaslagFile));
        if (NormalizeSourcesBook()) NaslagJson.Save(NaslagBooks, AppPaths.NaslagFile);
        // Client links are repaired before snapshots are rebuilt, for the same reason as at
        // start-up.
        MigrateClientLinks();
        MigrateSessionSnapshotsIfNeeded();
        MigrateSessionLifecycleIfNeeded();
    }

    /// <summary>
    /// Clears and re-adds instead of assigning a new collection, so every observer of the existing
    /// instance sees the change.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> values)
    {
        target.Clear();
        foreach (var v in values) target.Add(v);
    }

    public void SaveIntakeTemplates()
    {
        if (!CanEdit) return;
        IntakesJson.Save(IntakeTemplates, AppPaths.IntakeTemplatesFile);
    }

    public void SaveIntakes()
    {
        if (!CanEdit) return;
        IntakesJson.Save(Intakes, AppPaths.IntakesFile);
    }

    /// <summary>
    /// Creates an empty template with a fresh identity; saving goes through SaveIntakeTemplates and
    /// its CanEdit check.
    /// </summary>
    public IntakeTemplate AddIntakeTemplate(string name = "")
    {
        var template = new IntakeTemplate { Name = name };
        IntakeTemplates.Add(template);
        SaveIntakeTemplates();
        return template;
    }

    public IntakeTemplate DuplicateIntakeTemplate(IntakeTemplate source)
    {
        // The deep copy gives the duplicate its own sections, so editing it later leaves the
        // source template untouched.
        IntakeTemplate copy = source.DeepCopy();
        IntakeTemplates.Add(copy);
        SaveIntakeTemplates();
        return copy;
    }

    /// <summary>
    /// Accepts either the instance already in the collection or a detached edited copy; a copy
    /// replaces the entry with the same Id at its position, and an unknown Id is appended.
    /// </summary>
    public void UpdateIntakeTemplate(IntakeTemplate template)
    {
        if (!CanEdit) return;
        template.UpdatedAt = DateTime.Now;
        // At most one template stays marked as default: when this one is default, every other
        // template's flag is cleared.
        if (template.IsDefault)
            foreach (var other in IntakeTemplates.Where(t => t.Id != template.Id)) other.IsDefault = false;
        if (!IntakeTemplates.Contains(template))
        {
            var existing = IntakeTemplates.FirstOrDefault(t => t.Id == template.Id);
            if (existing == null) IntakeTemplates.Add(template);
            else IntakeTemplates[IntakeTemplates.IndexOf(existing)] = template;
        }
        SaveIntakeTemplates();
    }

    /// <summary>
    /// Returns null without changes when editing is off or the given instance is not in the
    /// collection; otherwise it overwrites name and sections with a freshly built standard template
    /// and makes it the only default.
    /// </summary>
    public IntakeTemplate? ResetIntakeTemplateToStandard(IntakeTemplate template)
    {
        if (!CanEdit || !IntakeTemplates.Contains(template)) return null;
        var standard = IntakeTemplate.Standard();
        template.Name = standard.Name;
        template.Sections = standard.Sections;
        template.IsDefault = true;
        template.UpdatedAt = DateTime.Now;
        foreach (var other in IntakeTemplates.Where(t => t.Id != template.Id)) other.IsDefault = false;
        SaveIntakeTemplates();
        return template;
    }

    /// <summary>
    /// Removing the last template immediately inserts a new standard one, so the collection is
    /// never left empty.
    /// </summary>
    public void DeleteIntakeTemplate(IntakeTemplate template)
    {
        if (!CanEdit) return;
        IntakeTemplates.Remove(template);
        if (IntakeTemplates.Count == 0) IntakeTemplates.Add(IntakeTemplate.Standard());
        SaveIntakeTemplates();
    }

    /// <summary>
    /// Newest intake first, matched on the client id only.
    /// </summary>
    public List<ClientIntake> IntakesForClient(Guid clientId) =>
        Intakes.Where(i => i.ClientId == clientId).OrderByDescending(i => i.CreatedAt).ToList();

    /// <summary>
    /// Template choice: an explicit template wins; otherwise the default template is used when
    /// useDefault is true; with neither, the intake starts with no sections and an empty template
    /// name.
    /// </summary>
    public ClientIntake AddIntake(Guid clientId, IntakeTemplate? template = null, bool useDefault = true)
    {
        template ??= useDefault ? IntakeTemplates.FirstOrDefault(t => t.IsDefault) : null;
        var intake = new ClientIntake { ClientId = clientId };
        intake.TemplateId = template?.Id;
        intake.TemplateName = template?.DisplayName ?? "";
        // Sections are deep-copied, so answers entered on the intake never alter the template they
        // came from.
        intake.Sections = template?.Sections.Select(s => s.DeepCopy(false)).ToList() ?? new();
        Intakes.Add(intake);
        SaveIntakes();
        return intake;
    }

    public void UpdateIntake(ClientIntake intake)
    {
        if (!CanEdit) return;
        intake.UpdatedAt = DateTime.Now;
        SaveIntakes();
    }

    /// <summary>
    /// Completion is refused, with false and no change, while any required question is unanswered;
    /// reopening to draft is always accepted and clears the completion time.
    /// </summary>
    public bool SetIntakeCompleted(ClientIntake intake, bool completed)
    {
        if (completed && intake.UnansweredRequiredCount > 0) return false;
        intake.Status = completed ? IntakeStatus.Completed : IntakeStatus.Draft;
        intake.CompletedAt = completed ? DateTime.Now : null;
        UpdateIntake(intake);
        return true;
    }

    /// <summary>
    /// Removes the intake and then its associated recording file; any exception from the file
    /// delete is swallowed so the intake is still removed and saved.
    /// </summary>
    public void DeleteIntake(ClientIntake intake)
    {
        if (!CanEdit) return;
        Intakes.Remove(intake);
        try { File.Delete(RecordingService.IntakePathFor(intake.Id)); } catch { /* ook al weg */ }
        SaveIntakes();
    }

    public void SaveTemplates() { if (CanEdit) TemplatesJson.Save(Templates, AppPaths.TemplatesFile); }

    /// <summary>
    /// A null id yields null without searching.
    /// </summary>
    public SessionTemplate? TemplateById(Guid? id) =>
        id is { } v ? Templates.FirstOrDefault(t => t.Id == v) : null;

    /// Standaard sjabloon: alle stappen inbegrepen; een stap met precies één
    /// substap krijgt die meteen aangevinkt.
    public List<SessionStepSelection> DefaultTemplateSelections() =>
        Steps.Select(step => new SessionStepSelection
        {
            StepId = step.Id,
            IncludeText = !step.ExcludeTextByDefault,
            IncludedSubstepIds = step.Substeps.Count == 1 ? [step.Substeps[0].Id] : [],
            SubstepOrder = step.Substeps.Select(s => s.Id).ToList()
        }).ToList();

    /// <summary>
    /// A new template starts with the default selections: every step, each step's text unless
    /// excluded by default, and the single substep ticked for steps that have exactly one.
    /// </summary>
    public SessionTemplate AddTemplate(string name = "")
    {
        var t = new SessionTemplate { Name = name, Selections = DefaultTemplateSelections() };
        Templates.Add(t); SaveTemplates(); return t;
    }
    /// <summary>
    /// The name is trimmed and the audio settings are cloned, so the template does not share an
    /// audio-settings object with the caller.
    /// </summary>
    public SessionTemplate CreateTemplate(string name, List<SessionStepSelection> selections, SessionAudioSettings? sessionAudio = null)
    {
        var t = new SessionTemplate { Name = name.Trim(), Selections = selections, SessionAudio = AudioClipService.Clone(sessionAudio, false) };
        Templates.Add(t); SaveTemplates(); return t;
    }
    /// <summary>
    /// When the passed object is already the stored instance nothing is swapped and only the save
    /// happens; a different instance with the same Id replaces the stored one at its position.
    /// </summary>
    public void UpdateTemplate(SessionTemplate t)
    {
        if (!CanEdit) return;
        var existing = Templates.FirstOrDefault(x => x.Id == t.Id);
        if (existing == null) Templates.Add(t);
        else if (!ReferenceEquals(existing, t)) Templates[Templates.IndexOf(existing)] = t;
        SaveTemplates();
    }
    public void DeleteTemplate(SessionTemplate t) { if (!CanEdit) return; Templates.Remove(t); SaveTemplates(); }
    /// <summary>
    /// A blank or whitespace-only query matches every template; otherwise a case-insensitive
    /// substring test on the name.
    /// </summary>
    public bool TemplateMatches(SessionTemplate t, string query)
    {
        var q = query.Trim(); if (q.Length == 0) return true;
        return t.Name.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    public void SaveClients() { if (CanEdit) ClientsJson.Save(Clients, AppPaths.ClientsFile); }

    /// <summary>
    /// A null id yields null; otherwise the first client with that Id.
    /// </summary>
    public Client? ClientById(Guid? id) => id is { } v ? Clients.FirstOrDefault(c => c.Id == v) : null;

    public List<TherapySession> SessionsForClient(Guid clientId) =>
        Sessions.Where(s => s.ClientId == clientId).OrderByDescending(s => s.CreatedAt).ToList();

    /// <summary>
    /// Blank query matches all; otherwise a case-insensitive substring match on name, goal, e-mail
    /// or any single tag, so "anx" matches a tag "Anxiety".
    /// </summary>
    public bool ClientMatches(Client c, string query)
    {
        var q = query.Trim();
        if (q.Length == 0) return true;
        return c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || c.Goal.Contains(q, StringComparison.OrdinalIgnoreCase)
            || c.Email.Contains(q, StringComparison.OrdinalIgnoreCase)
            || c.Tags.Any(t => t.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    public Client AddClient(string firstName = "", string lastName = "")
    {
        var c = new Client { FirstName = firstName.Trim(), LastName = lastName.Trim() };
        Clients.Add(c); SaveClients(); return c;
    }
    /// <summary>
    /// A detached copy replaces the stored client with the same Id, or is appended when no such
    /// client exists.
    /// </summary>
    public void UpdateClient(Client client)
    {
        if (!CanEdit) return;
        if (!Clients.Contains(client))
        {
            var existing = Clients.FirstOrDefault(c => c.Id == client.Id);
            if (existing != null) Clients[Clients.IndexOf(existing)] = client; else Clients.Add(client);
        }
        // De naamgegevens op gekoppelde sessies worden met de cliënt gelijkgetrokken.
        bool changedSessions = false;
        // Every linked session is marked changed even when its names already matched, so sessions
        // are saved whenever at least one is linked.
        foreach (var s in Sessions.Where(s => s.ClientId == client.Id))
        {
            s.ClientFirstName = client.FirstName;
            s.ClientLastName = client.LastName;
            s.Client = client.Name;
            changedSessions = true;
        }
        SaveClients();
        if (changedSessions) SaveSessions();
    }
    /// <summary>
    /// Deletes the client's intakes and their recordings, then unlinks its sessions while leaving
    /// their stored names in place.
    /// </summary>
    public void DeleteClient(Client client)
    {
        if (!CanEdit) return;
        Clients.Remove(client);
        // IntakesForClient returns a separate list, so DeleteIntake can remove from Intakes while
        // this loop runs.
        foreach (var intake in IntakesForClient(client.Id)) DeleteIntake(intake);
        bool changedSessions = false;
        foreach (var s in Sessions.Where(s => s.ClientId == client.Id))
        {
            s.ClientId = null; // sessie blijft (met de naamsnapshot), de cliënt is weg
            changedSessions = true;
        }
        SaveClients();
        if (changedSessions) SaveSessions();
    }

    /// <summary>
    /// Builds personalization from current data: the first name falls back to the session's own
    /// FirstName when the client first name on the session is empty, and goal, address form and
    /// pronoun come from the linked client, or empty, informal and neutral without one.
    /// </summary>
    private Personalization LivePersonalizationFor(TherapySession session)
    {
        var client = ClientById(session.ClientId);
        return new Personalization
        {
            FirstName = string.IsNullOrEmpty(session.ClientFirstName) ? session.FirstName : session.ClientFirstName,
            LastName = session.ClientLastName,
            Goal = client?.Goal ?? "",
            Formal = client?.FormalAddress ?? false,
            Pronoun = client?.Pronoun ?? ClientPronoun.Neutral
        };
    }

    /// <summary>
    /// A stored snapshot always wins, so later edits to the client do not change the text of an
    /// existing session.
    /// </summary>
    public Personalization PersonalizationFor(TherapySession session) =>
        session.PersonalizationSnapshot ?? LivePersonalizationFor(session);

    /// <summary>
    /// Links a session to a client by full name, creating the client when none matches, or clears
    /// the link when the session carries no name.
    /// </summary>
    private void ResolveClientLink(TherapySession session)
    {
        var full = session.Client.Trim();
        // With no combined name, the first and last name are joined with a space, skipping blank
        // parts.
        if (full.Length == 0)
            full = string.Join(" ", new[] { session.ClientFirstName, session.ClientLastName }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
        if (string.IsNullOrWhiteSpace(full)) { session.ClientId = null; return; }
        var current = ClientById(session.ClientId);
        // An existing link is kept when the linked client's name still matches case-insensitively,
        // so renaming through case alone does not relink.
        if (current != null && string.Equals(current.Name, full, StringComparison.OrdinalIgnoreCase)) return;
        var client = Clients.FirstOrDefault(c => string.Equals(c.Name, full, StringComparison.OrdinalIgnoreCase));
        if (client == null)
        {
            // Splits at the first space only: "Anna de Vries" gives first name "Anna" and last
            // name "de Vries".
            var split = full.Split(' ', 2);
            client = new Client { FirstName = split[0], LastName = split.Length > 1 ? split[1].Trim() : "" };
            Clients.Add(client);
            // The new client is saved at once, separately from the session save that follows
            // later.
            SaveClients();
        }
        session.ClientId = client.Id;
    }

    /// Eenmalig: bestaande sessies met alleen een naam krijgen een cliënt-record.
    private void MigrateClientLinks()
    {
        // Same lookup and creation as ResolveClientLink, but over all sessions with one save per
        // collection at the end.
        bool changedClients = false, changedSessions = false;
        foreach (var s in Sessions)
        {
            bool hadName = !string.IsNullOrWhiteSpace(s.Client) || !string.IsNullOrWhiteSpace(s.ClientFirstName) || !string.IsNullOrWhiteSpace(s.ClientLastName);
            if (!hadName) continue;
            // Sessions whose id already points at an existing client are left alone; only missing
            // or dangling links are repaired.
            if (s.ClientId is { } id && Clients.Any(c => c.Id == id)) continue;
            var full = s.Client.Trim();
            if (full.Length == 0)
                full = string.Join(" ", new[] { s.ClientFirstName, s.ClientLastName }.Where(x => !string.IsNullOrWhiteSpace(x)));
            var client = Clients.FirstOrDefault(c => string.Equals(c.Name, full, StringComparison.OrdinalIgnoreCase));
            if (client == null)
            {
                var split = full.Split(' ', 2);
                client = new Client { FirstName = split[0], LastName = split.Length > 1 ? split[1].Trim() : "" };
                Clients.Add(client);
                changedClients = true;
            }
            s.ClientId = client.Id;
            changedSessions = true;
        }
        if (changedClients) SaveClients();
        if (changedSessions) SaveSessions();
    }

    private void MigrateSessionSnapshotsIfNeeded()
    {
        bool changed = false;
        foreach (var session in Sessions)
        {
            // Fills a missing step snapshot from the live structure, in the order of the session's
            // selections; selections whose step no longer exists are left out of the snapshot.
            if (session.SnapshotSteps.Count == 0)
            {
                session.SnapshotSteps = session.Selections
                    .Select(selection => Steps.FirstOrDefault(step => step.Id == selection.StepId))
                    .Where(step => step != null)
                    .Select(step => CloneStep(step!))
                    .ToList();
                changed = true;
            }
            if (session.PersonalizationSnapshot == null)
            {
                // Uses live personalization, which is why client links must already be repaired at
                // this point.
                session.PersonalizationSnapshot = LivePersonalizationFor(session);
                changed = true;
            }
        }
        if (changed) SaveSessions();
    }

    /// Oudere voltooide sessies hebben nog geen status of voltooiingstijd.
    private void MigrateSessionLifecycleIfNeeded()
    {
        bool changed = false;
        // Only sessions with lifecycle version 0 are touched; each is stamped version 1, so this
        // runs once per session.
        foreach (var session in Sessions.Where(session => session.LifecycleVersion == 0))
        {
            session.LifecycleVersion = 1;
            // A report with content or a recorded end score is taken as proof the session was held
            // and marks it completed; otherwise it becomes a draft.
            if (session.Report.HasContent || session.SudEnd != null)
            {
                session.Status = TherapySessionStatus.Completed;
                // The report time is read as seconds since the Unix epoch and multiplied by 1000
                // for milliseconds, so 12.345 seconds becomes 12345 ms; an existing completion
                // time is kept and the creation time is the fallback.
                session.CompletedAt ??= session.Report.UpdatedAt is { } reportTime
                    ? DateTimeOffset.FromUnixTimeMilliseconds((long)(reportTime * 1000)).LocalDateTime
                    : session.CreatedAt;
            }
            else session.Status = TherapySessionStatus.Draft;
            changed = true;
        }
        if (changed) SaveSessions();
    }
    /// <summary>
    /// Normalizes the sources book before writing, so every save leaves exactly one sources book in
    /// the file.
    /// </summary>
    public void SaveNaslag()
    {
        if (!CanEdit) return;
        NormalizeSourcesBook();
        NaslagJson.Save(NaslagBooks, AppPaths.NaslagFile);
        // Externe kopieën zijn slechts tijdelijke offline-werkexemplaren.
        // Een verwijderd of vervangen hoofdstuk mag daar later geen levensduur aan ontlenen.
        NaslagResourceService.Cleanup(NaslagBooks);
    }

    /// Het vaste boek met alle aangeleverde bronnen. Het kan niet worden verwijderd.
    public NaslagBook SourcesBook => NaslagBooks.First(book => book.Kind == NaslagBookKind.Sources);

    /// <summary>
    /// Adds the book then saves through SaveNaslag, which also re-checks the sources book.
    /// </summary>
    public NaslagBook AddBook(string name = "Nieuw boek")
    {
        var b = new NaslagBook { Name = name };
        NaslagBooks.Add(b); SaveNaslag(); return b;
    }
    /// <summary>
    /// The book is taken as given and appended; normalization during the save may merge it if it is
    /// named "Web".
    /// </summary>
    public void ImportBook(NaslagBook book)
    {
        NaslagBooks.Add(book); SaveNaslag();
    }
    /// <summary>
    /// Web pages are stored as online website resources, which AddSourceTopic files under the
    /// "Artikelen" chapter.
    /// </summary>
    public NaslagBook AddWebTopic(string name, string html, string sourceUrl) =>
        AddSourceTopic(name, html, new NaslagResource
        {
            Kind = NaslagResourceKind.Website,
            Storage = NaslagResourceStorage.Online,
            Url = sourceUrl
        });

    /// Slaat een item op in het vaste Bronnen-boek. De ondersteunde soort bepaalt
    /// het hoofdstuk, maar dit blijft desgewenst later overal verplaatsbaar.
    public NaslagBook AddSourceTopic(string name, string text, NaslagResource resource)
    {
        // Normalizing first guarantees that SourcesBook finds a book, since First would throw when
        // none exists.
        NormalizeSourcesBook();
        var book = SourcesBook;
        // The resource kind picks the chapter name; any kind not listed goes to "Bronnen".
        string chapterName = resource.Kind switch
        {
            NaslagResourceKind.Website => "Artikelen",
            NaslagResourceKind.Text => "Tekstbestanden",
            NaslagResourceKind.Audio => "Audio",
            NaslagResourceKind.Video => "Video",
            _ => "Bronnen"
        };
        // Chapter names are matched exactly and case-sensitively; a missing chapter is created at
        // the end of the book.
        var chapter = book.Chapters.FirstOrDefault(item => item.Name == chapterName);
        if (chapter == null)
        {
            chapter = new NaslagChapter { Name = chapterName };
            book.Chapters.Add(chapter);
        }
        chapter.Topics.Add(new NaslagTopic { Name = name, Text = text, Resource = resource });
        SaveNaslag();
        return book;
    }

    /// <summary>
    /// The sources book is never deleted, regardless of the edit state.
    /// </summary>
    public void DeleteBook(NaslagBook book) { if (CanEdit && !book.IsSources) { NaslagBooks.Remove(book); SaveNaslag(); } }
    public NaslagChapter AddChapter(NaslagBook book, string name = "Nieuw hoofdstuk")
    {
        var c = new NaslagChapter { Name = name }; book.Chapters.Add(c); SaveNaslag(); return c;
    }
    /// <summary>
    /// A chapter that belongs to no book removes nothing, but the save still runs.
    /// </summary>
    public void DeleteChapter(NaslagChapter chapter)
    {
        if (!CanEdit) return;
        BookOf(chapter)?.Chapters.Remove(chapter);
        SaveNaslag();
    }
    public NaslagTopic AddTopic(NaslagChapter chapter)
    {
        var t = new NaslagTopic { Name = "" }; chapter.Topics.Add(t); SaveNaslag(); return t;
    }
    /// <summary>
    /// Sanitizes the topic's HTML in place before saving, so stored text is always the cleaned
    /// version.
    /// </summary>
    public void UpdateTopic(NaslagTopic topic)
    {
        if (!CanEdit) return;
        // Bij bewerken opschonen.
        topic.Text = HtmlSanitizer.Clean(topic.Text);
        SaveNaslag();
    }
    public void DeleteTopic(NaslagChapter chapter, NaslagTopic topic)
    {
        if (!CanEdit) return;
        chapter.Topics.Remove(topic); SaveNaslag();
    }

    /// <summary>
    /// Linear scans over every book and chapter; a topic held by no chapter yields null.
    /// </summary>
    public NaslagChapter? ChapterOf(NaslagTopic topic) =>
        NaslagBooks.SelectMany(b => b.Chapters).FirstOrDefault(c => c.Topics.Contains(topic));
    public NaslagBook? BookOf(NaslagChapter chapter) =>
        NaslagBooks.FirstOrDefault(b => b.Chapters.Contains(chapter));
    public NaslagBook? BookOfTopic(NaslagTopic topic) =>
        NaslagBooks.FirstOrDefault(b => b.Chapters.Any(c => c.Topics.Contains(topic)));

    // Herschikken: Move() van ObservableCollection meldt elke wijziging zelf, dus
    // het navigatiepaneel werkt live bij.
    public void MoveBook(NaslagBook book, int delta)
    {
        if (!CanEdit) return;
        var from = NaslagBooks.IndexOf(book); var to = from + delta;
        if (from < 0 || to < 0 || to >= NaslagBooks.Count) return;
        NaslagBooks.Move(from, to); SaveNaslag();
    }
    /// <summary>
    /// The same bounds rule applies within the chapter's own book; a chapter in no book is ignored.
    /// </summary>
    public void MoveChapter(NaslagChapter chapter, int delta)
    {
        if (!CanEdit) return;
        var book = BookOf(chapter); if (book == null) return;
        var from = book.Chapters.IndexOf(chapter); var to = from + delta;
        if (from < 0 || to < 0 || to >= book.Chapters.Count) return;
        book.Chapters.Move(from, to); SaveNaslag();
    }
    /// <summary>
    /// Moves within the topic's current chapter only; crossing chapters goes through
    /// MoveTopicToChapter.
    /// </summary>
    public void MoveTopic(NaslagTopic topic, int delta)
    {
        if (!CanEdit) return;
        var chapter = ChapterOf(topic); if (chapter == null) return;
        var from = chapter.Topics.IndexOf(topic); var to = from + delta;
        if (from < 0 || to < 0 || to >= chapter.Topics.Count) return;
        chapter.Topics.Move(from, to); SaveNaslag();
    }
    /// Neemt een onderwerp uit het huidige hoofdstuk en plaatst het aan het eind
    /// van een ander hoofdstuk (over de grenzen van het boek heen).
    public void MoveTopicToChapter(NaslagTopic topic, NaslagChapter target)
    {
        if (!CanEdit) return;
        var source = ChapterOf(topic); if (source == null || source == target) return;
        source.Topics.Remove(topic);
        target.Topics.Add(topic);
        SaveNaslag();
    }

    /// Vervangt alle boeken (bij het importeren van een bestand).
    public void ReplaceNaslag(IEnumerable<NaslagBook> books)
    {
        NaslagBooks.Clear();
        foreach (var b in books) NaslagBooks.Add(b);
        NormalizeSourcesBook();
        SaveNaslag();
    }

    /// Zorgt dat er een vast Bronnen-boek is, ook bij bestanden van vóór
    /// deze functionaliteit. Een eerder los “Web”-boek wordt samengevoegd.
    private bool NormalizeSourcesBook()
    {
        bool changed = false;
        // Legacy books are found by the trimmed name "Web", in any letter case.
        var legacyWebBooks = NaslagBooks.Where(book => book.Name.Trim().Equals("Web", StringComparison.OrdinalIgnoreCase)).ToList();
        // Destination order: a book already of the sources kind, else a book named "Bronnen", else
        // the first legacy "Web" book.
        var destination = NaslagBooks.FirstOrDefault(book => book.Kind == NaslagBookKind.Sources)
            ?? NaslagBooks.FirstOrDefault(book => book.Name.Trim().Equals("Bronnen", StringComparison.OrdinalIgnoreCase))
            ?? legacyWebBooks.FirstOrDefault();
        if (destination == null)
        {
            destination = new NaslagBook { Name = "Bronnen", Kind = NaslagBookKind.Sources };
            NaslagBooks.Add(destination); changed = true;
        }
        // The chosen book is forced to the exact name and kind, so a converted "Web" or "bronnen"
        // book becomes "Bronnen" of the sources kind.
        if (destination.Name != "Bronnen" || destination.Kind != NaslagBookKind.Sources)
        {
            destination.Name = "Bronnen";
            destination.Kind = NaslagBookKind.Sources;
            changed = true;
        }
        // The destination itself is excluded, so a "Web" book that became the sources book is not
        // merged into itself.
        foreach (var legacyBook in legacyWebBooks.Where(book => book != destination).ToList())
        {
            foreach (var oldChapter in legacyBook.Chapters)
            {
                // Chapters are matched case-insensitively by non-empty name; an unmatched chapter
                // is moved over as a whole.
                var existingChapter = destination.Chapters.FirstOrDefault(item =>
                    !string.IsNullOrEmpty(item.Name) && item.Name.Equals(oldChapter.Name, StringComparison.OrdinalIgnoreCase));
                if (existingChapter == null) { destination.Chapters.Add(oldChapter); continue; }
                // Topics are merged by Id, skipping any the destination chapter already holds:
                // with topic A present and a legacy chapter holding A and B, only B is added.
                var ids = existingChapter.Topics.Select(topic => topic.Id).ToHashSet();
                foreach (var topic in oldChapter.Topics.Where(topic => !ids.Contains(topic.Id))) existingChapter.Topics.Add(topic);
            }
            NaslagBooks.Remove(legacyBook); changed = true;
        }
        return changed;
    }

    public void SaveSessions() { if (CanEdit) SessionsJson.Save(Sessions, AppPaths.SessionsFile); }

    /// Gebruikt voor vastgelegde sessies hun eigen stappenopbouw. Zo blijven
    /// nieuwe of gewijzigde structuurstappen uit die oudere sessies weg.
    public IReadOnlyList<Step> SessionStepsFor(TherapySession session) =>
        session.SnapshotSteps.Count > 0 ? session.SnapshotSteps : Steps;

    /// Bij het actualiseren van een oude sessie mag de structuur worden
    /// bijgewerkt. De al gebruikte oude stappen staan expliciet bovenaan, zodat
    /// een verouderde inhoud niet stilzwijgend wordt overschreven.
    public IReadOnlyList<Step> AvailableSessionStepsFor(TherapySession session)
    {
        // A null session or one without a snapshot simply gets a copy of the live steps.
        if (session == null || session.SnapshotSteps.Count == 0) return Steps.ToList();
        var available = session.SnapshotSteps.ToList();
        // Frozen steps come first; a current step is added only when no frozen step shares its Id
        // or, case-insensitively, its name, so a renamed-in-case step is not listed twice.
        available.AddRange(Steps.Where(current =>
            !session.SnapshotSteps.Any(frozen =>
                frozen.Id == current.Id ||
                string.Equals(frozen.Name, current.Name, StringComparison.OrdinalIgnoreCase))));
        return available;
    }

    /// Maakt een sessiemomentopname opnieuw aan op basis van dezelfde stappen-id's.
    /// Nieuwe stappen worden niet automatisch toegevoegd; verdwenen stappen blijven
    /// als oude kopie beschikbaar zodat altijd is terug te zien wat gebruikt werd.
    public TherapySession RefreshedSessionSnapshot(TherapySession session)
    {
        var available = AvailableSessionStepsFor(session);
        var selections = new List<SessionStepSelection>();
        var refreshedSteps = new List<Step>();
        foreach (var selection in session.Selections)
        {
            // Selections whose step is neither frozen nor current are dropped from the refreshed
            // session.
            var oldStep = available.FirstOrDefault(step => step.Id == selection.StepId);
            if (oldStep == null) continue;
            // The current step is found by Id first and then by case-insensitive name, so a step
            // that was recreated under the same name is still matched.
            var currentStep = Steps.FirstOrDefault(step => step.Id == oldStep.Id) ??
                              Steps.FirstOrDefault(step => string.Equals(step.Name, oldStep.Name, StringComparison.OrdinalIgnoreCase));
            // A step that has disappeared from the structure is kept as its frozen copy with an
            // unchanged selection.
            if (currentStep == null)
            {
                selections.Add(CloneSelection(selection));
                refreshedSteps.Add(CloneStep(oldStep));
                continue;
            }

            var refreshedStep = CloneStep(currentStep);
            // Substeps count as used when they are ticked or merely appear in the saved order.
            var referencedSubsteps = selection.IncludedSubstepIds.Concat(selection.SubstepOrder).ToHashSet();
            // Gebruikte substappen die in de huidige structuur ontbreken,
            // blijven behouden.
            foreach (var old in oldStep.Substeps.Where(substep => referencedSubsteps.Contains(substep.Id)))
            {
                // A used old substep is appended only when the current step has none with the same
                // Id or name, so used options removed from the structure survive the refresh.
                if (!refreshedStep.Substeps.Any(substep => substep.Id == old.Id || string.Equals(substep.Name, old.Name, StringComparison.OrdinalIgnoreCase)))
                    refreshedStep.Substeps.Add(CloneSubstep(old));
            }

            // Maps an old substep id onto the refreshed step: same id if present, otherwise the id
            // of the refreshed substep with the old one's name, otherwise null, which drops it.
            Guid? RemapSubstep(Guid id)
            {
                if (refreshedStep.Substeps.Any(substep => substep.Id == id)) return id;
                var old = oldStep.Substeps.FirstOrDefault(substep => substep.Id == id);
                return old == null
                    ? null
                    : refreshedStep.Substeps.FirstOrDefault(substep => string.Equals(substep.Name, old.Name, StringComparison.OrdinalIgnoreCase))?.Id;
            }

            // The selection keeps its own Id, text flag and expanded state, but takes the current
            // step's Id; for example old substep 1 "Oogfixatie" maps to current substep 2 named
            // "oogfixatie".
            selections.Add(new SessionStepSelection
            {
                Id = selection.Id,
                StepId = currentStep.Id,
                IncludeText = selection.IncludeText,
                IncludedSubstepIds = selection.IncludedSubstepIds.Select(RemapSubstep)
                    .Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToList(),
                SubstepOrder = selection.SubstepOrder.Select(RemapSubstep)
                    .Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToList(),
                Expanded = selection.Expanded
            });
            refreshedSteps.Add(refreshedStep);
        }
        session.Selections = selections;
        session.SnapshotSteps = refreshedSteps;
        // The personalization is also refreshed from live client data as part of the refresh.
        session.PersonalizationSnapshot = LivePersonalizationFor(session);
        return session;
    }

    /// <summary>
    /// Stamps the lifecycle version and decides whether the frozen steps and personalization must
    /// be rebuilt for this save.
    /// </summary>
    private TherapySession PrepareSessionForPersistence(TherapySession session, TherapySession? existing)
    {
        session.LifecycleVersion = 1;
        // Als er alleen andere velden wijzigden, blijven de al gebruikte stappen
        // en personalisatiegegevens behouden. Gewijzigde keuzes of cliëntgegevens
        // vernieuwen de snapshot.
        bool payloadOnly = existing != null && SelectionsEquivalent(existing.Selections, session.Selections) &&
                           existing.ClientId == session.ClientId && existing.ClientFirstName == session.ClientFirstName &&
                           existing.ClientLastName == session.ClientLastName;
        if (session.SnapshotSteps.Count == 0 || !payloadOnly)
        {
            // Rebuilding uses the available steps, so steps already frozen keep their frozen
            // content and only newly chosen steps are copied from the current structure.
            var source = AvailableSessionStepsFor(session);
            session.SnapshotSteps = session.Selections
                .Select(selection => source.FirstOrDefault(step => step.Id == selection.StepId))
                .Where(step => step != null).Select(step => CloneStep(step!)).ToList();
        }
        if (session.PersonalizationSnapshot == null || !payloadOnly)
            session.PersonalizationSnapshot = LivePersonalizationFor(session);
        return session;
    }

    /// <summary>
    /// Compares position by position, so the same choices in a different step order count as
    /// different; the selection Id and the expanded state are ignored.
    /// </summary>
    private static bool SelectionsEquivalent(IReadOnlyList<SessionStepSelection> left, IReadOnlyList<SessionStepSelection> right)
    {
        if (left.Count != right.Count) return false;
        for (int i = 0; i < left.Count; i++)
        {
            var a = left[i]; var b = right[i];
            if (a.StepId != b.StepId || a.IncludeText != b.IncludeText ||
                !a.IncludedSubstepIds.SequenceEqual(b.IncludedSubstepIds) ||
                !a.SubstepOrder.SequenceEqual(b.SubstepOrder)) return false;
        }
        return true;
    }

    /// <summary>
    /// Copies the id lists so the clone and the original can be changed independently.
    /// </summary>
    private static SessionStepSelection CloneSelection(SessionStepSelection selection) => new()
    {
        Id = selection.Id,
        StepId = selection.StepId,
        IncludeText = selection.IncludeText,
        IncludedSubstepIds = selection.IncludedSubstepIds.ToList(),
        SubstepOrder = selection.SubstepOrder.ToList(),
        Expanded = selection.Expanded
    };

    /// <summary>
    /// Copies content fields and clones the audio clip and every substep; the first and last flags
    /// are not copied.
    /// </summary>
    private static Step CloneStep(Step step) => new()
    {
        Id = step.Id,
        Name = step.Name,
        Text = step.Text,
        NameColorHex = step.NameColorHex,
        ExcludeTextByDefault = step.ExcludeTextByDefault,
        AudioClip = AudioClipService.Clone(step.AudioClip, false),
        Substeps = new(step.Substeps.Select(CloneSubstep))
    };

    private static Substep CloneSubstep(Substep substep) => new()
    {
        Id = substep.Id,
        Name = substep.Name,
        Description = substep.Description,
        NameColorHex = substep.NameColorHex,
        AudioClip = AudioClipService.Clone(substep.AudioClip, false)
    };
    /// <summary>
    /// Links the client, builds fresh snapshots as for a brand-new session, then stores and saves.
    /// </summary>
    public TherapySession AddSession(TherapySession session) { ResolveClientLink(session); session = PrepareSessionForPersistence(session, null); Sessions.Add(session); SaveSessions(); return session; }
    public void UpsertSession(TherapySession session)
    {
        if (!CanEdit) return;
        // Looks up by Id rather than reference, so a detached edited copy replaces the stored
        // session at the same position.
        int idx = -1; for (int i = 0; i < Sessions.Count; i++) if (Sessions[i].Id == session.Id) { idx = i; break; }
        var existing = idx >= 0 ? Sessions[idx] : null;
        // The client link is resolved before the snapshot check, so a name that now resolves to a
        // different client counts as a client change.
        ResolveClientLink(session);
        session = PrepareSessionForPersistence(session, existing);
        if (idx >= 0) Sessions[idx] = session; else Sessions.Add(session);
        SaveSessions();
    }
    public void DeleteSession(TherapySession session) { if (CanEdit) { Sessions.Remove(session); SaveSessions(); } }

    /// Opent voor het eerst of gaat na onderbreken verder. Voltooide of
    /// geannuleerde sessies worden niet opnieuw gestart.
    public bool BeginSessionRun(Guid sessionId)
    {
        if (!CanEdit) return false;
        var session = Sessions.FirstOrDefault(item => item.Id == sessionId);
        if (session == null || session.Status is TherapySessionStatus.Completed or TherapySessionStatus.Cancelled) return false;
        var now = DateTime.Now;
        session.LifecycleVersion = 1;
        session.Status = TherapySessionStatus.InProgress;
        // The start time is set only on the first run, while the last-opened time is updated on
        // every run.
        session.StartedAt ??= now; session.LastOpenedAt = now;
        SaveSessions();
        return true;
    }

    /// <summary>
    /// Adds elapsed time only for a positive amount and only while the session is in progress; for
    /// example 600 seconds plus 125.5 gives 725.5, and the status stays in progress.
    /// </summary>
    public void PauseSessionRun(Guid sessionId, double elapsedSeconds)
    {
        if (!CanEdit || elapsedSeconds <= 0) return;
        var session = Sessions.FirstOrDefault(item => item.Id == sessionId);
        if (session == null || session.Status != TherapySessionStatus.InProgress) return;
        session.DurationSeconds = Math.Max(0, session.DurationSeconds + elapsedSeconds);
        session.LastOpenedAt = DateTime.Now;
        SaveSessions();
    }

    /// Rondt de sessie af: lopende werktijd wordt bijgeteld en de status wordt voltooid.
    public void CompleteSessionRun(Guid sessionId, double elapsedSeconds = 0)
    {
        if (!CanEdit) return;
        var session = Sessions.FirstOrDefault(item => item.Id == sessionId); if (session == null) return;
        var now = DateTime.Now;
        if (session.Status == TherapySessionStatus.InProgress)
            session.DurationSeconds = Math.Max(0, session.DurationSeconds + Math.Max(0, elapsedSeconds));
        session.LifecycleVersion = 1;
        session.Status = TherapySessionStatus.Completed;
        // A start time is filled in when the session never ran, and any earlier cancellation time
        // is cleared.
        session.StartedAt ??= now; session.CompletedAt = now; session.CancelledAt = null; session.LastOpenedAt = now;
        SaveSessions();
    }

    /// Zet de sessie op voorbereid en wist de tijdsgegevens van eerdere runs.
    public void SetSessionPrepared(Guid sessionId)
    {
        if (!CanEdit || Sessions.FirstOrDefault(item => item.Id == sessionId) is not { } session) return;
        ResetLifecycle(session, TherapySessionStatus.Prepared);
        SaveSessions();
    }

    /// Markeert de sessie als geannuleerd. Alle opgeborgen gegevens blijven bewaard.
    public void CancelSession(Guid sessionId)
    {
        if (!CanEdit || Sessions.FirstOrDefault(item => item.Id == sessionId) is not { } session) return;
        session.LifecycleVersion = 1;
        session.Status = TherapySessionStatus.Cancelled;
        session.CompletedAt = null; session.CancelledAt = DateTime.Now; session.LastOpenedAt = session.CancelledAt;
        SaveSessions();
    }

    /// Zet een sessie terug op het concept zonder inhoud, stappenkeuze of metingen
    /// te verwijderen. Werktijd wordt wel gereset omdat ze opnieuw zou starten.
    public void ResetSessionToDraft(Guid sessionId)
    {
        if (!CanEdit || Sessions.FirstOrDefault(item => item.Id == sessionId) is not { } session) return;
        ResetLifecycle(session, TherapySessionStatus.Draft);
        SaveSessions();
    }

    /// <summary>
    /// Shared reset: status set, all four timestamps cleared and duration zeroed.
    /// </summary>
    private static void ResetLifecycle(TherapySession session, TherapySessionStatus status)
    {
        session.LifecycleVersion = 1;
        session.Status = status; session.StartedAt = session.CompletedAt = session.CancelledAt = session.LastOpenedAt = null;
        session.DurationSeconds = 0;
    }

    /// <summary>
    /// One label per selected step, e.g. "Inductie: Oogfixatie-methode, Spiegelmethode"; a ticked
    /// substep whose name equals the step's name is left out.
    /// </summary>
    public List<string> TechniqueNames(TherapySession session)
    {
        var names = new List<string>();
        foreach (var step in SessionStepsFor(session))
        {
            var sel = session.Selection(step.Id); if (sel == null) continue;
            var extras = OrderedSubsteps(step, sel)
                .Where(substep => sel.IncludedSubstepIds.Contains(substep.Id) && !string.Equals(substep.Name, step.Name, StringComparison.Ordinal))
                .Select(substep => substep.Name.Trim()).Where(name => name.Length > 0).ToList();
            string stepName = step.Name.Trim();
            // A nameless step yields only its substep names, and nothing at all when it has none.
            if (stepName.Length == 0) { if (extras.Count > 0) names.Add(string.Join(", ", extras)); }
            else names.Add(extras.Count == 0 ? stepName : stepName + ": " + string.Join(", ", extras));
        }
        return names;
    }

    /// Gebruikte substappen in de gekozen volgorde.
    public IReadOnlyList<Substep> OrderedSubsteps(Step step, SessionStepSelection sel)
    {
        // With no saved order the step's own substep collection is returned as is.
        if (sel.SubstepOrder.Count == 0) return step.Substeps;
        var rank = new Dictionary<Guid, int>();
        for (int i = 0; i < sel.SubstepOrder.Count; i++) rank[sel.SubstepOrder[i]] = i;
        return step.Substeps.OrderBy(s => rank.TryGetValue(s.Id, out var n) ? n : int.MaxValue).ToList();
    }

    /// <summary>
    /// Builds the full script: the escaped step name as a heading, the step's own HTML when
    /// included, then each ticked substep in chosen order, and applies personalization once to the
    /// joined text.
    /// </summary>
    public string GenerateSessionHtml(TherapySession session)
    {
        var parts = new List<string>();
        foreach (var step in SessionStepsFor(session))
        {
            var sel = session.Selection(step.Id); if (sel == null) continue;
            parts.Add($"<h2{ColorStyle(step.NameColorHex)}>{EscapeHtml(step.Name)}</h2>");
            // Step text and substep descriptions are inserted as stored HTML; only names are
            // escaped.
            if (sel.IncludeText && !string.IsNullOrEmpty(step.Text)) parts.Add(step.Text);
            foreach (var sub in OrderedSubsteps(step, sel))
                if (sel.IncludedSubstepIds.Contains(sub.Id))
                {
                    // A substep named exactly like its step gets no separate heading, so the step
                    // name is not repeated.
                    if (sub.Name != step.Name)
                        parts.Add($"<h3{ColorStyle(sub.NameColorHex)}>{EscapeHtml(sub.Name)}</h3>");
                    if (!string.IsNullOrEmpty(sub.Description)) parts.Add(sub.Description);
                }
        }
        return PersonalizationFor(session).Apply(string.Concat(parts));
    }

    /// <summary>
    /// An empty or null colour gives no attribute; otherwise the value is inserted as given, e.g.
    /// "#336699" becomes a style attribute with color:#336699.
    /// </summary>
    private static string ColorStyle(string? hex) => string.IsNullOrEmpty(hex) ? "" : " style=\"color:" + hex + "\"";

    // Per stap: naam, de gepersonaliseerde html (tekst + gekozen opties) en de selectie.
    public List<(string Name, string Html, SessionStepSelection Selection)> BuildRunSteps(TherapySession session)
    {
        var runSteps = new List<(string, string, SessionStepSelection)>();
        var personalization = PersonalizationFor(session);
        foreach (var step in SessionStepsFor(session))
        {
            var sel = session.Selection(step.Id); if (sel == null) continue;
            var html = new List<string>();
            if (sel.IncludeText && !string.IsNullOrEmpty(step.Text)) html.Add(step.Text);
            foreach (var sub in OrderedSubsteps(step, sel))
                if (sel.IncludedSubstepIds.Contains(sub.Id))
                {
                    if (sub.Name != step.Name)
                        html.Add($"<h3{ColorStyle(sub.NameColorHex)}>{EscapeHtml(sub.Name)}</h3>");
                    if (!string.IsNullOrEmpty(sub.Description)) html.Add(sub.Description);
                }
            // A blank step name is shown with a placeholder label.
            var name = string.IsNullOrWhiteSpace(step.Name) ? "Naamloze stap" : step.Name;
            runSteps.Add((name, personalization.Apply(string.Concat(html)), sel));
        }
        return runSteps;
    }

    /// Inhoudsopgave: stap + de gekozen substappen, in scriptvolgorde — maar een
    /// eerste substap met de naam van de stap zelf wordt niet apart vermeld.
    public List<OutlineStep> BuildSessionOutline(TherapySession session)
    {
        var outline = new List<OutlineStep>();
        foreach (var step in SessionStepsFor(session))
        {
            var sel = session.Selection(step.Id); if (sel == null) continue;
            var chosen = OrderedSubsteps(step, sel).Where(s => sel.IncludedSubstepIds.Contains(s.Id)).ToList();
            var folded = chosen.Count > 0 && chosen[0].Name == step.Name ? (Guid?)chosen[0].Id : null;
            var item = new OutlineStep { Name = string.IsNullOrWhiteSpace(step.Name) ? "Naamloze stap" : step.Name };
            foreach (var sub in chosen)
                if (sub.Id != folded) item.Substeps.Add(string.IsNullOrWhiteSpace(sub.Name) ? "Naamloze optie" : sub.Name);
            outline.Add(item);
        }
        return outline;
    }

    /// <summary>
    /// The ampersand is replaced first, so the ampersands inside the produced entities are not
    /// escaped a second time.
    /// </summary>
    private static string EscapeHtml(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// Sanitizes every step text and substep description in place, then writes the whole structure
    /// marked as complete.
    /// </summary>
    public void Save()
    {
        if (!CanEdit) return;
        // Opschonen bij opslaan.
        foreach (var step in Steps.ToList())
        {
            step.Text = HtmlSanitizer.Clean(step.Text);
            foreach (var sub in step.Substeps.ToList())
                sub.Description = HtmlSanitizer.Clean(sub.Description);
        }
        StructureJson.Save(new HypnoStructure { Steps = Steps, IsPartial = false }, AppPaths.StructureFile);
    }

    public void RefreshStepFlags()
    {
        // With three steps only index 0 is first and only index 2 is last; a single step is both.
        for (int i = 0; i < Steps.Count; i++) { Steps[i].IsFirst = i == 0; Steps[i].IsLast = i == Steps.Count - 1; }
    }

    /// <summary>
    /// A new step starts with an empty name at the end, so the previous last step loses its last
    /// flag.
    /// </summary>
    public Step AddStep()
    {
        var s = new Step { Name = "" };
        Steps.Add(s);
        RefreshStepFlags();
        Save();
        return s;
    }

    public void DeleteStep(Step step)
    {
        if (!CanEdit) return;
        Steps.Remove(step);
        RefreshStepFlags();
        Save();
    }

    /// Verplaatst een stap naar de opgegeven positie.
    public void MoveStepTo(Step step, int targetIndex)
    {
        if (!CanEdit) return;
        var from = Steps.IndexOf(step);
        if (from < 0 || targetIndex < 0 || targetIndex >= Steps.Count || from == targetIndex) return;
        Steps.Move(from, targetIndex);
        RefreshStepFlags();
        Save();
    }

    /// <summary>
    /// Replace clears the structure first; otherwise the imported steps are appended after the
    /// existing ones, and the flags are recomputed either way.
    /// </summary>
    public void Import(IEnumerable<Step> steps, bool replace)
    {
        if (replace) Steps.Clear();
        foreach (var s in steps) Steps.Add(s);
        RefreshStepFlags();
        Save();
    }

    /// <summary>
    /// The new substep is appended at the end; sessions that saved an explicit order place it after
    /// the ordered ones.
    /// </summary>
    public void AddSubstep(Step step, Substep substep)
    {
        if (!CanEdit) return;
        step.Substeps.Add(substep);
        Save();
    }

    public void DeleteSubstep(Step step, Substep substep)
    {
        if (!CanEdit) return;
        step.Substeps.Remove(substep);
        Save();
    }

    /// <summary>
    /// Built-in structure of sixteen steps with opening text; only the induction step gets its
    /// eight method options.
    /// </summary>
    private static ObservableCollection<Step> DefaultSteps()
    {
        var steps = new ObservableCollection<Step>(new (string, string)[]
        {
            ("Welkom & Rapport",
                "<p>Fijn dat je er bent. Ga lekker zitten en maak het jezelf gemakkelijk — er hoeft nu even niets. We nemen rustig de tijd.</p>"),
            ("Voorgesprek",
                "<p>Vertel eens in je eigen woorden wat je vandaag hierheen brengt. Wat speelt er, en wat zou je graag anders willen?</p>"),
            ("Cliëntbeoordeling",
                "<p>Hoe ervaar je deze klacht op dit moment? Wanneer is het sterker en wanneer juist minder? En wat heb je zelf al geprobeerd?</p>"),
            ("Doelstelling",
                "<p>Stel dat deze sessie je precies brengt wat je nodig hebt — waar zou je dat straks als eerste aan merken? Wat wil je vandaag bereiken?</p>"),
            ("Ademhaling & Ontspanning",
                "<p>Laat je adem rustig komen en gaan, helemaal vanzelf. Bij iedere uitademing mag er een beetje meer spanning los, van je schouders tot in je tenen.</p>"),
            ("Inductie",
                "<p>Richt je aandacht op één punt voor je. Laat je oogleden langzaam zwaarder worden, en laat ze zacht sluiten zodra dat vanzelf gaat.</p>"),
            ("Verdieping",
                "<p>Met elke ademhaling zak je iets dieper in een prettige, ontspannen rust. Hoe dieper je gaat, hoe aangenamer het voelt.</p>"),
            ("Suggestioneerbaarheid testen",
                "<p>Stel je voor dat aan je pols een lichte ballon hangt. Merk eens hoe je hand vanzelf een beetje lichter wordt en omhoog wil komen.</p>"),
            ("Therapeutisch werk",
                "<p><em>Vul hier je eigen therapeutische aanpak in.</em> We gaan nu samen rustig kijken naar wat je bezighoudt, op een tempo dat goed voor je voelt.</p>"),
            ("Positieve suggesties",
                "<p>Met elke dag die komt, voel je je rustiger, zekerder en meer jezelf. Wat je nodig hebt, draag je al in je.</p>"),
            ("Visualisatie",
                "<p>Stel je een plek voor waar je je helemaal veilig en op je gemak voelt. Kijk eens rond: wat zie je daar, wat hoor je, en wat voel je?</p>"),
            ("Ankering",
                "<p>Breng je duim en wijsvinger zachtjes bij elkaar, en koppel dat aan dit rustige, sterke gevoel. Telkens als je dit later herhaalt, komt die rust terug.</p>"),
            ("Ik-versterking",
                "<p>Je bent sterker dan je soms denkt, en je kunt meer aan dan je je realiseert. Met elke ademhaling groeit je vertrouwen in jezelf.</p>"),
            ("Toekomstpacing",
                "<p>Zie jezelf straks in een situatie die eerder lastig voelde — en merk hoe je nu rustig, helder en zelfverzekerd reageert.</p>"),
            ("Ontwaken",
                "<p>Zo dadelijk tel ik van één tot vijf. Bij vijf ben je weer helemaal wakker, fris en helder. Eén… twee… drie… vier… vijf — ogen open.</p>"),
            ("Nabespreking",
                "<p>Hoe voel je je nu? Wat is je het meest bijgebleven van deze sessie? <em>Noteer hier afspraken en eventuele oefeningen voor thuis.</em></p>"),
        }.Select(s => new Step { Name = s.Item1, Text = s.Item2 }));

        // Found by exact name, so the options are attached only when a step named "Inductie"
        // exists in the list above.
        var induction = steps.FirstOrDefault(s => s.Name == "Inductie");
        if (induction != null)
            foreach (var (name, desc) in new (string, string)[]
        {
            ("Oogfixatie-methode", "<p>De cliënt richt de blik op één punt terwijl ontspanningssuggesties worden gegeven. Dit helpt om focus te creëren en trance te initiëren.</p>"),
            ("Handbeweging-methode", "<p>De cliënt volgt een bewegende hand of vinger, wat de aandacht bundelt en afleiding vermindert.</p>"),
            ("Progressieve ontspanning", "<p>Het lichaam wordt stap voor stap ontspannen, waardoor ook de geest tot rust komt.</p>"),
            ("Aftellen of teltechniek", "<p>Door terug te tellen wordt de cliënt steeds dieper in ontspanning en trance gebracht.</p>"),
            ("Shock- of startle-inductie", "<p>Een snelle techniek waarbij een onverwachte prikkel wordt gebruikt om direct een trance te veroorzaken.</p>"),
            ("Spiegelmethode", "<p>De hypnotiseur stemt ademhaling en houding af op de cliënt, wat vertrouwen en ontspanning bevordert.</p>"),
            ("Ericksoniaanse inductie", "<p>Een indirecte methode waarbij gebruik wordt gemaakt van verhalen, metaforen en subtiele suggesties.</p>"),
            ("Handlifting-methode", "<p>De cliënt ervaart dat een hand vanzelf omhoog komt, wat de focus versterkt en trance verdiept.</p>"),
        }) induction.Substeps.Add(new Substep { Name = name, Description = desc });
        // The caller stores and flags these steps; nothing is written here.
        return steps;
    }
}
