/*
 * Models a client session and a reusable template as observable objects whose fields map to
 * camel-case JSON names, and loads or saves lists of each as whole files. A session's status and
 * timing setters raise change notices for the derived labels, colour and summary. Those derived
 * values are computed on read and never written to JSON. Annotations are ordered by the position
 * of their step in the pinned snapshot steps, which also supply their display names. The two
 * static JSON helpers read the full list and rewrite the whole file on each save, so callers must
 * pass every item they want kept.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValvoVio.Models;

/// <summary>
/// One concrete person + the ordered list of chosen steps for that person. Persisted to disk in
/// sessions.json. Also used as an in-memory draft while the therapist is building a session.
/// </summary>
public sealed class TherapySession : ObservableObject
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    private string _name = "";
    [JsonPropertyName("name")]
    public string Name { get => _name; set => Set(ref _name, value); }

    private string _client = "";
    [JsonPropertyName("client")]
    public string Client { get => _client; set => Set(ref _client, value); }

    private string _clientFirstName = "";
    [JsonPropertyName("clientFirstName")]
    public string ClientFirstName { get => _clientFirstName; set => Set(ref _clientFirstName, value); }

    private string _clientLastName = "";
    [JsonPropertyName("clientLastName")]
    public string ClientLastName { get => _clientLastName; set => Set(ref _clientLastName, value); }

    /// <summary>
    /// Falls back to the first word of Client when ClientFirstName is blank. For example, Client "
    /// Anna de Vries " trims to "Anna de Vries", splits at the first space into two parts and
    /// yields "Anna". An empty Client gives an empty string.
    /// </summary>
    [JsonIgnore]
    public string FirstName =>
        string.IsNullOrWhiteSpace(ClientFirstName)
            ? (Client.Trim().Split(' ', 2).FirstOrDefault() ?? "").Trim()
            : ClientFirstName;

    /// <summary>Links this session to a record in the client catalog.</summary>
    [JsonPropertyName("clientId")]
    public Guid? ClientId { get; set; }

    /// <summary>
    /// Nullable so an unrecorded score stays absent rather than zero. Because the session options
    /// omit nulls when writing, the key is left out of the file entirely.
    /// </summary>
    private int? _sudStart;
    [JsonPropertyName("sudStart")]
    public int? SudStart { get => _sudStart; set => Set(ref _sudStart, value); }

    private int? _sudEnd;
    [JsonPropertyName("sudEnd")]
    public int? SudEnd { get => _sudEnd; set => Set(ref _sudEnd, value); }

    private string _notes = "";
    [JsonPropertyName("notes")]
    public string Notes { get => _notes; set => Set(ref _notes, value); }

    private string _runNote = "";
    [JsonPropertyName("runNote")]
    public string RunNote { get => _runNote; set => Set(ref _runNote, value); }
    /// <summary>
    /// RunScrollOffset and RunStepIndex are plain auto-properties, so changing them raises no
    /// change notice and bindings to them do not refresh on their own.
    /// </summary>
    [JsonPropertyName("runScrollOffset")]
    public double RunScrollOffset { get; set; }
    [JsonPropertyName("runStepIndex")]
    public int RunStepIndex { get; set; }

    private SessionReport _report = new();
    /// <summary>
    /// The setter swaps null for a fresh report, so a JSON null or a caller assigning null still
    /// leaves Report non-null. A missing key keeps the field initializer's instance.
    /// </summary>
    [JsonPropertyName("report")]
    public SessionReport Report { get => _report; set => _report = value ?? new SessionReport(); }

    [JsonPropertyName("sessionAudio")]
    public SessionAudioSettings? SessionAudio { get; set; }

    [JsonPropertyName("personalizationSnapshot")]
    public Personalization? PersonalizationSnapshot { get; set; }

    [JsonPropertyName("lifecycleVersion")]
    public int LifecycleVersion { get; set; }

    /// <summary>
    /// Has no initializer, so a new session, or a file without the key, holds the enum's default
    /// value.
    /// </summary>
    private TherapySessionStatus _status;
    [JsonPropertyName("status")]
    public TherapySessionStatus Status
    {
        get => _status;
        set
        {
            // Set reports whether the value really changed. The dependent display properties are
            // re-announced only on a real change, which avoids redundant binding refreshes.
            if (!Set(ref _status, value))
                return;
            OnPropertyChanged(nameof(StatusLabel));
            OnPropertyChanged(nameof(StatusColor));
            OnPropertyChanged(nameof(OpenActionLabel));
            OnPropertyChanged(nameof(LifecycleActionLabel));
            OnPropertyChanged(nameof(LifecycleSummary));
        }
    }

    /// <summary>
    /// LifecycleSummary reads StartedAt and DurationSeconds, so both setters re-announce it.
    /// CompletedAt, CancelledAt and LastOpenedAt raise nothing.
    /// </summary>
    private DateTime? _startedAt;
    [JsonPropertyName("startedAt")]
    public DateTime? StartedAt
    {
        get => _startedAt;
        set { if (Set(ref _startedAt, value)) OnPropertyChanged(nameof(LifecycleSummary)); }
    }

    [JsonPropertyName("completedAt")]
    public DateTime? CompletedAt { get; set; }

    [JsonPropertyName("cancelledAt")]
    public DateTime? CancelledAt { get; set; }

    [JsonPropertyName("lastOpenedAt")]
    public DateTime? LastOpenedAt { get; set; }

    private double _durationSeconds;
    [JsonPropertyName("durationSeconds")]
    public double DurationSeconds
    {
        get => _durationSeconds;
        set { if (Set(ref _durationSeconds, value)) OnPropertyChanged(nameof(LifecycleSummary)); }
    }

    [JsonPropertyName("selections")]
    public List<SessionStepSelection> Selections { get; set; } = new();

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    [JsonPropertyName("stepAnnotations")]
    public List<SessionStepAnnotation> StepAnnotations { get; set; } = new();

    [JsonIgnore]
    public IEnumerable<SessionStepAnnotation> OrderedStepAnnotations
    {
        get
        {
            // Maps each snapshot step's Id to its position. Snapshot step Ids must be unique, or
            // ToDictionary throws. The map is rebuilt on every read.
            var order = SnapshotSteps
                .Select((step, index) => (step.Id, index))
                .ToDictionary(value => value.Id, value => value.index);
            // Skips annotations without content and sorts the rest by snapshot position.
            // Annotations whose step is not in the snapshot get int.MaxValue and come last, and
            // this includes all of them when the snapshot is empty. They keep their stored
            // relative order because OrderBy is stable.
            return (StepAnnotations ?? new List<SessionStepAnnotation>())
                .Where(value => value.HasContent)
                .OrderBy(value => order.TryGetValue(value.StepId, out var index) ? index : int.MaxValue);
        }
    }

    /// <summary>
    /// Looks the step up only in the snapshot, not the live catalog. A step missing there, or one
    /// with a blank name, yields the fixed fallback label.
    /// </summary>
    public string AnnotationStepName(SessionStepAnnotation annotation)
        => SnapshotSteps.FirstOrDefault(step => step.Id == annotation.StepId)?.Name is { } name
           && !string.IsNullOrWhiteSpace(name)
            ? name
            : "Sessieonderdeel";

    /// <summary>Immutable copies of the steps *and their saved variants* as they were when this
    /// session was opened. Pinning variants too — not just step names — is what guarantees re-opening an
    /// old session shows exactly what was chosen then, even if the catalog (or e.g. the set of QIGong
    /// locaties) changes later. Old sessions saved before this existed simply have it empty, in which
    /// case the app falls back to the live step (previous behaviour).</summary>
    [JsonPropertyName("snapshotSteps")]
    public List<Step> SnapshotSteps { get; set; } = new();

    /// <summary>
    /// Any value outside the five named statuses shows the same label as Draft.
    /// </summary>
    [JsonIgnore]
    public string StatusLabel => Status switch
    {
        TherapySessionStatus.Draft => "Concept",
        TherapySessionStatus.Prepared => "Voorbereid",
        TherapySessionStatus.InProgress => "Bezig",
        TherapySessionStatus.Completed => "Afgerond",
        TherapySessionStatus.Cancelled => "Geannuleerd",
        _ => "Concept"
    };

    /// <summary>
    /// Draft and any unnamed value share the default colour string. The strings are "#RRGGBB" text,
    /// suitable for the hex-to-brush converter.
    /// </summary>
    [JsonIgnore]
    public string StatusColor => Status switch
    {
        TherapySessionStatus.Prepared => "#2563EB",
        TherapySessionStatus.InProgress => "#D97706",
        TherapySessionStatus.Completed => "#16803A",
        TherapySessionStatus.Cancelled => "#C0392B",
        _ => "#666666"
    };

    /// <summary>
    /// Draft, Prepared and any unnamed value fall to the default start label.
    /// </summary>
    [JsonIgnore]
    public string OpenActionLabel => Status switch
    {
        TherapySessionStatus.InProgress => "▶ Hervatten",
        TherapySessionStatus.Completed or TherapySessionStatus.Cancelled => "Bekijken",
        _ => "▶ Starten"
    };

    [JsonIgnore]
    public string LifecycleActionLabel => Status switch
    {
        TherapySessionStatus.Draft => "Markeer als voorbereid",
        TherapySessionStatus.Prepared => "Terug naar concept",
        TherapySessionStatus.InProgress => "Sessie annuleren",
        TherapySessionStatus.Completed or TherapySessionStatus.Cancelled => "Opnieuw als concept",
        _ => "Status wijzigen"
    };

    [JsonIgnore]
    public string LifecycleSummary
    {
        get
        {
            // Empty until the session has a start time. Without a positive duration, only the
            // start stamp is shown.
            if (StartedAt is not DateTime startedAt)
                return "";
            // No culture is passed, so the month abbreviation and date order follow the current
            // thread culture.
            var detail = $"Gestart {startedAt:d MMM yyyy HH:mm}";
            if (DurationSeconds <= 0)
                return detail;
            // Rounds to whole seconds, then splits the total into hours and leftover minutes,
            // dropping seconds. For example, 3725.4 s rounds to 3725, giving 1 hour and (3725 %
            // 3600) / 60 = 2 minutes, so "1 u 2 min". A duration of 42 s gives 0 minutes and the
            // under-a-minute text.
            var total = Math.Max(0, (int)Math.Round(DurationSeconds));
            var hours = total / 3600;
            var minutes = (total % 3600) / 60;
            var text = hours > 0 ? $"{hours} u {minutes} min" : minutes > 0 ? $"{minutes} min" : "minder dan 1 min";
            return detail + " · Uitvoertijd " + text;
        }
    }

    /// <summary>
    /// Both lookups match on StepId alone. Selection returns the first match if a step appears more
    /// than once, or null if it is absent.
    /// </summary>
    public bool IsStepSelected(Guid stepId) => Selections.Any(s => s.StepId == stepId);

    public SessionStepSelection? Selection(Guid stepId) => Selections.FirstOrDefault(s => s.StepId == stepId);

    [JsonIgnore]
    public string DisplayTitle
    {
        get
        {
            // A blank Name uses the unnamed label. The client is appended in parentheses only when
            // Client is not blank, and it is used untrimmed.
            var core = string.IsNullOrWhiteSpace(Name) ? "Naamloze sessie" : Name;
            return string.IsNullOrWhiteSpace(Client) ? core : $"{core} ({Client})";
        }
    }
}

/// <summary>One indented sub-step within a step: the main text plus its sub-lines.</summary>
public sealed class OutlineStep
{
    /// <summary>
    /// Init-only, so the properties are fixed after construction, though the Substeps list itself
    /// can still be modified.
    /// </summary>
    public string Name { get; init; } = "";
    public List<string> Substeps { get; init; } = new();
}

/// <summary>Loads/saves the persisted list of saved sessions (sessions.json).</summary>
public static class SessionsJson
{
    /// <summary>
    /// Reads property names case-insensitively and accepts enums either as camel-case strings or as
    /// integers, so numeric status values still load. Writing emits camel-case names and omits null
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    public static List<TherapySession> Load(string path)
    {
        // A missing file and a document that deserializes to null produce an empty list. An
        // unreadable file or malformed JSON is thrown, so no later save replaces it with that list.
        if (!File.Exists(path))
            return new List<TherapySession>();
        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<List<TherapySession>>(json, Options) ?? new List<TherapySession>();
        }
        catch (Exception ex)
        {
            throw new InvalidDataException($"{path} kon niet worden gelezen: {ex.Message}", ex);
        }
    }

    public static void Save(IEnumerable<TherapySession> sessions, string path)
    {
        // The parent folder is created first. GetDirectoryName is asserted non-null, so the path
        // must include a directory part. The sequence is materialised once and then the whole file
        // is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.Serialize(sessions.ToList(), Options);
        File.WriteAllText(path, json);
    }
}

/// <summary>
/// A named selection preset: its own step order, chosen steps and the variant chosen for each.
/// </summary>
public sealed class SessionTemplate : ObservableObject
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    private string _name = "";
    /// <summary>
    /// Re-announces DisplayName, which derives from Name.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get => _name; set { if (Set(ref _name, value)) OnPropertyChanged(nameof(DisplayName)); } }

    /// <summary>Data URI (data:image/...;base64,...) the therapist can assign. Empty = no image.</summary>
    [JsonPropertyName("imageData")]
    public string? ImageData { get; set; }

    private List<SessionStepSelection> _selections = new();
    /// <summary>
    /// Assigning a new list re-announces StepCount. Adding to or removing from the existing list
    /// raises nothing, so StepCount bindings would go stale.
    /// </summary>
    [JsonPropertyName("selections")]
    public List<SessionStepSelection> Selections { get => _selections; set { if (Set(ref _selections, value)) OnPropertyChanged(nameof(StepCount)); } }

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    [JsonPropertyName("sessionAudio")]
    public SessionAudioSettings? SessionAudio { get; set; }

    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "Naamloos sjabloon" : Name;

    [JsonIgnore]
    public int StepCount => Selections.Count;

    public SessionStepSelection? Selection(Guid stepId) => Selections.FirstOrDefault(s => s.StepId == stepId);
}

/// <summary>Loads/saves the persisted list of saved templates (templates.json).</summary>
public static class TemplatesJson
{
    /// <summary>
    /// Unlike the session options, no enum converter is registered, so any enum reachable from a
    /// template is read and written as its integer value.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static List<SessionTemplate> Load(string path)
    {
        // Any read or parse failure is thrown, exactly as in the session loader.
        if (!File.Exists(path))
            return new List<SessionTemplate>();
        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<List<SessionTemplate>>(json, Options) ?? new List<SessionTemplate>();
        }
        catch (Exception ex)
        {
            throw new InvalidDataException($"{path} kon niet worden gelezen: {ex.Message}", ex);
        }
    }

    public static void Save(IEnumerable<SessionTemplate> templates, string path)
    {
        // The path needs a directory part, and the whole file is rewritten on each call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.Serialize(templates.ToList(), Options);
        File.WriteAllText(path, json);
    }
}
