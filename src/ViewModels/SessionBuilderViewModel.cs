/*
 * Edits one therapy session's name, client, background audio and step/substep selection, starting
 * from either a blank new session or an existing one, and turns the result into a TherapySession
 * through Build. The constructor copies every stored field of the existing session into private
 * fields so that Build can write them back unchanged, while only Name, the client, SessionAudio
 * and Steps can be edited. ApplyTemplate and ApplyRefreshedSession rewrite the selection after
 * construction. Validate checks the two conditions that Build itself does not enforce.
 */
using System.Collections.ObjectModel;
using ValvoVio.Models;
using ValvoVio.Services;

namespace ValvoVio.ViewModels;

public sealed class SessionBuilderViewModel : ObservableObject
{
    private string _name = "";
    private string _clientFirstName = "";
    private string _clientLastName = "";
    private readonly Guid _id;
    private readonly DateTime _createdAt;
    private readonly string _notes;
    private readonly string _runNote;
    private readonly double _runScrollOffset;
    private readonly int _runStepIndex;
    private readonly int? _sudStart;
    private readonly int? _sudEnd;
    private readonly SessionReport _report;
    private readonly List<SessionStepAnnotation> _stepAnnotations;
    private List<Step> _snapshotSteps;
    private Personalization _personalizationSnapshot;
    private readonly int _lifecycleVersion;
    private readonly TherapySessionStatus _status;
    private readonly DateTime? _startedAt;
    private readonly DateTime? _completedAt;
    private readonly DateTime? _cancelledAt;
    private readonly DateTime? _lastOpenedAt;
    private readonly double _durationSeconds;
    private SessionAudioSettings _sessionAudio;
    public ObservableCollection<StepSelectionVM> Steps { get; }
    public string Name { get => _name; set => Set(ref _name, value); }
    public string ClientFirstName { get => _clientFirstName; private set => Set(ref _clientFirstName, value); }
    public string ClientLastName { get => _clientLastName; private set => Set(ref _clientLastName, value); }
    public Guid? ClientId { get; private set; }
    /// <summary>
    /// Joins the trimmed first and last name with one space and skips empty parts, so " Anna " with
    /// "" gives "Anna", and two empty names give "".
    /// </summary>
    private string CombinedClient => string.Join(" ", new[] { ClientFirstName.Trim(), ClientLastName.Trim() }.Where(s => s.Length > 0));
    public string ClientDisplay => string.IsNullOrWhiteSpace(CombinedClient) ? "Kies of maak een cliënt" : CombinedClient;
    /// <summary>
    /// A null client clears the id and both names. ClientDisplay is computed from the names, so its
    /// change has to be raised here by hand.
    /// </summary>
    public void SetClient(Client c) { ClientId = c?.Id; ClientFirstName = c?.FirstName ?? ""; ClientLastName = c?.LastName ?? ""; OnPropertyChanged(nameof(ClientDisplay)); }

    public SessionAudioSettings SessionAudio
    {
        get => _sessionAudio;
        // The display text only changes with the audio, so it is raised only when Set reports an
        // actual change.
        set { if (Set(ref _sessionAudio, value)) OnPropertyChanged(nameof(SessionAudioDisplay)); }
    }

    public string SessionAudioDisplay => SessionAudio?.Clip is { } a
        ? "🎵 " + a.Name
        : "Geen sessie-audio ingesteld";

    public SessionBuilderViewModel(IEnumerable<Step> structure, TherapySession existing, Client presetClient = null)
    {
        // isNew is handed to every StepSelectionVM built below; for an existing session it is
        // false.
        bool isNew = existing == null;
        _id = existing?.Id ?? Guid.NewGuid();
        _createdAt = existing?.CreatedAt ?? DateTime.Now;
        _notes = existing?.Notes ?? "";
        _runNote = existing?.RunNote ?? "";
        _runScrollOffset = existing?.RunScrollOffset ?? 0;
        _runStepIndex = existing?.RunStepIndex ?? 0;
        _sudStart = existing?.SudStart;
        _sudEnd = existing?.SudEnd;
        _report = existing?.Report ?? new();
        // Each annotation is rebuilt as a new object in a new list, so edits made through this
        // builder leave the existing session's annotation objects untouched.
        _stepAnnotations = existing?.StepAnnotations.Select(value => new SessionStepAnnotation { StepId = value.StepId, IsMarked = value.IsMarked, Note = value.Note }).ToList() ?? [];
        _snapshotSteps = existing?.SnapshotSteps.ToList() ?? [];
        _personalizationSnapshot = existing?.PersonalizationSnapshot;
        _lifecycleVersion = existing?.LifecycleVersion ?? 1;
        _status = existing?.Status ?? TherapySessionStatus.Draft;
        _startedAt = existing?.StartedAt;
        _completedAt = existing?.CompletedAt;
        _cancelledAt = existing?.CancelledAt;
        _lastOpenedAt = existing?.LastOpenedAt;
        _durationSeconds = existing?.DurationSeconds ?? 0;
        _sessionAudio = AudioClipService.Clone(existing?.SessionAudio, false);
        _name = existing?.Name ?? "";
        if (existing != null)
        {
            ClientId = existing.ClientId;
            // When no separate first name is stored, the combined Client string is split at its
            // first space: "Jan de Vries" gives "Jan" and "de Vries", and "Jan" gives "Jan" and
            // "". The fields are set directly, so no change notifications fire during
            // construction.
            if (!string.IsNullOrWhiteSpace(existing.ClientFirstName)) { _clientFirstName = existing.ClientFirstName; _clientLastName = existing.ClientLastName; }
            else { var p = existing.Client.Trim(); var i = p.IndexOf(' '); _clientFirstName = i < 0 ? p : p[..i]; _clientLastName = i < 0 ? "" : p[(i + 1)..].Trim(); }
        }
        else if (presetClient != null) { ClientId = presetClient.Id; _clientFirstName = presetClient.FirstName; _clientLastName = presetClient.LastName; }
        // Builds one row per structure step, in structure order, each getting the existing
        // session's selection for that step id, or null.
        Steps = new ObservableCollection<StepSelectionVM>(
            structure.Select(s => new StepSelectionVM(s, existing?.Selection(s.Id), isNew)));
    }

    public bool Validate(out string error)
    {
        if (string.IsNullOrWhiteSpace(Name)) { error = "Geef de sessie een naam."; return false; }
        // Only step selection is checked; a selected step with no substeps selected still passes.
        if (!Steps.Any(s => s.IsSelected)) { error = "Selecteer minstens één stap."; return false; }
        error = ""; return true;
    }

    /// <summary>
    /// All fields not edited here are written back exactly as the constructor read them. Name and
    /// both client names are trimmed, and Client is rebuilt from them.
    /// </summary>
    public TherapySession Build() => new()
    {
        Id = _id,
        Name = Name.Trim(),
        ClientId = ClientId,
        ClientFirstName = ClientFirstName.Trim(),
        ClientLastName = ClientLastName.Trim(),
        Client = CombinedClient,
        CreatedAt = _createdAt,
        Notes = _notes,
        RunNote = _runNote,
        RunScrollOffset = _runScrollOffset,
        RunStepIndex = _runStepIndex,
        SudStart = _sudStart,
        SudEnd = _sudEnd,
        Report = _report,
        StepAnnotations = _stepAnnotations,
        Selections = CurrentSelections(),
        SnapshotSteps = _snapshotSteps,
        PersonalizationSnapshot = _personalizationSnapshot,
        LifecycleVersion = _lifecycleVersion,
        Status = _status,
        StartedAt = _startedAt,
        CompletedAt = _completedAt,
        CancelledAt = _cancelledAt,
        LastOpenedAt = _lastOpenedAt,
        DurationSeconds = _durationSeconds,
        SessionAudio = AudioClipService.Clone(SessionAudio, false),
    };

    /// <summary>
    /// Steps whose BuildSelection returns null are dropped, so the list holds only the steps that
    /// produce a selection.
    /// </summary>
    public List<SessionStepSelection> CurrentSelections() =>
        Steps.Select(s => s.BuildSelection()).Where(s => s != null).ToList()!;

    /// <summary>
    /// Swaps in the refreshed snapshots and rebuilds every row from the refreshed selection. Name,
    /// client, audio and annotations are kept as they are in this builder.
    /// </summary>
    public void ApplyRefreshedSession(IEnumerable<Step> availableSteps, TherapySession refreshed)
    {
        _snapshotSteps = refreshed.SnapshotSteps.ToList();
        _personalizationSnapshot = refreshed.PersonalizationSnapshot;
        Steps.Clear();
        foreach (var step in availableSteps)
            Steps.Add(new StepSelectionVM(step, refreshed.Selection(step.Id), false));
    }

    public void ApplyTemplate(SessionTemplate template)
    {
        // The template's audio always replaces the current SessionAudio, even before any step is
        // looked at.
        SessionAudio = AudioClipService.Clone(template.SessionAudio, false);
        foreach (var item in Steps)
        {
            var selection = template.Selection(item.Step.Id);
            // Steps missing from the template are deselected, but their IncludeText and substep
            // flags are left as they were, because those are only set for steps the template
            // includes.
            item.IsSelected = selection != null;
            if (selection != null)
            {
                item.IncludeText = selection.IncludeText;
                foreach (var sub in item.Substeps)
                    sub.IsSelected = selection.IncludedSubstepIds.Contains(sub.Substep.Id);
            }
        }
    }
}
