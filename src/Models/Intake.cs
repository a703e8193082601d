/*
 * Intake forms. An IntakeTemplate (intake structure) holds sections of questions; a ClientIntake
 * takes deep copies of those sections when it is created, so later edits to the structure never
 * change an intake already filled in. Answers and comments are kept per question Id, which is why
 * a copy for an intake keeps the question Ids and a duplicated structure gets new ones.
 * IntakesJson loads and saves both lists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValvoVio.Models;

/// <summary>Een intakestructuur: secties met vragen.</summary>
public sealed class IntakeTemplate : ObservableObject
{
    private string _name = "";
    private bool _isDefault;

    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("name")] public string Name { get => _name; set { if (Set(ref _name, value ?? "")) OnPropertyChanged(nameof(DisplayName)); } }
    /// <summary>De structuur die een nieuwe intake krijgt als er geen andere wordt gekozen.</summary>
    [JsonPropertyName("isDefault")] public bool IsDefault { get => _isDefault; set => Set(ref _isDefault, value); }
    [JsonPropertyName("sections")] public List<IntakeSection> Sections { get; set; } = [];
    [JsonPropertyName("updatedAt")] public DateTime UpdatedAt { get; set; } = DateTime.Now;

    [JsonIgnore] public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "Naamloze intakestructuur" : Name;

    /// <summary>
    /// A duplicate with its own identity: new Ids throughout, never the default, and the name
    /// marked as a copy.
    /// </summary>
    public IntakeTemplate DeepCopy() => new()
    {
        Name = Name + " (kopie)",
        Sections = Sections.Select(s => s.DeepCopy(true)).ToList(),
    };

    /// <summary>Het standaard intakeformulier van de praktijk.</summary>
    public static IntakeTemplate Standard() => new()
    {
        Name = "Standaard intake",
        IsDefault = true,
        Sections =
        [
            Section("Persoonlijke gegevens",
                Q("Geboortedatum", IntakeQuestionType.Date),
                Q("Beroep of dagbesteding", IntakeQuestionType.ShortText),
                Q("Gezinssituatie", IntakeQuestionType.ShortText),
                Q("Huisarts", IntakeQuestionType.ShortText)),
            Section("Hulpvraag",
                Q("Wat brengt je hier?", IntakeQuestionType.LongText, required: true,
                    help: "Beschrijf de klacht of het thema in je eigen woorden."),
                Q("Sinds wanneer speelt dit?", IntakeQuestionType.ShortText),
                Q("Hoeveel last heb je er op dit moment van?", IntakeQuestionType.Scale,
                    help: "0 = geen last, 10 = ondraaglijk."),
                Q("Wat heb je zelf al geprobeerd?", IntakeQuestionType.LongText)),
            Section("Gezondheid",
                Q("Gebruik je medicijnen?", IntakeQuestionType.YesNo),
                Q("Ben je onder behandeling van een arts, psycholoog of psychiater?", IntakeQuestionType.YesNo),
                Q("Is er sprake van epilepsie, psychose of een dissociatieve stoornis?", IntakeQuestionType.YesNo, required: true,
                    help: "Bij ja: eerst overleg met de behandelaar."),
                Q("Hoe slaap je?", IntakeQuestionType.SingleChoice, options: ["Goed", "Wisselend", "Slecht"])),
            Section("Ervaring met hypnose",
                Q("Heb je eerder hypnose of hypnotherapie gehad?", IntakeQuestionType.YesNo),
                Q("Wat verwacht je van hypnose?", IntakeQuestionType.LongText)),
            Section("Doel",
                Q("Wat wil je met deze sessies bereiken?", IntakeQuestionType.LongText, required: true),
                Q("Hoeveel sessies verwacht je nodig te hebben?", IntakeQuestionType.Number)),
        ],
    };

    private static IntakeSection Section(string title, params IntakeQuestion[] questions) =>
        new() { Title = title, Questions = [.. questions] };

    private static IntakeQuestion Q(string prompt, IntakeQuestionType type, bool required = false, string help = "", List<string>? options = null) =>
        new() { Prompt = prompt, Type = type, Required = required, HelpText = help, Options = options ?? [] };
}

public sealed class IntakeSection
{
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("questions")] public List<IntakeQuestion> Questions { get; set; } = [];

    /// <summary>
    /// With newIds false the section and question Ids stay, so answers stored by question Id keep
    /// pointing at the copy; with true the copy is independent of the original.
    /// </summary>
    public IntakeSection DeepCopy(bool newIds) => new()
    {
        Id = newIds ? Guid.NewGuid() : Id,
        Title = Title,
        Questions = Questions.Select(q => new IntakeQuestion
        {
            Id = newIds ? Guid.NewGuid() : q.Id,
            Prompt = q.Prompt,
            HelpText = q.HelpText,
            Type = q.Type,
            Options = q.Options.ToList(),
            Required = q.Required,
        }).ToList(),
    };
}

public sealed class IntakeQuestion
{
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("prompt")] public string Prompt { get; set; } = "";
    [JsonPropertyName("helpText")] public string HelpText { get; set; } = "";
    [JsonPropertyName("type")] public IntakeQuestionType Type { get; set; }
    /// <summary>Keuzes voor een enkele-keuzevraag.</summary>
    [JsonPropertyName("options")] public List<string> Options { get; set; } = [];
    [JsonPropertyName("required")] public bool Required { get; set; }
}

/// <summary>Een ingevulde (of nog in te vullen) intake van één cliënt.</summary>
public sealed class ClientIntake
{
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("clientId")] public Guid ClientId { get; set; }
    [JsonPropertyName("templateId")] public Guid? TemplateId { get; set; }
    [JsonPropertyName("templateName")] public string TemplateName { get; set; } = "";
    [JsonPropertyName("sections")] public List<IntakeSection> Sections { get; set; } = [];
    /// <summary>Antwoord per vraag-Id; ja/nee als "yes"/"no", datums als yyyy-MM-dd.</summary>
    [JsonPropertyName("answers")] public Dictionary<Guid, string> Answers { get; set; } = [];
    [JsonPropertyName("comments")] public Dictionary<Guid, string> Comments { get; set; } = [];
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";
    [JsonPropertyName("status")] public IntakeStatus Status { get; set; }
    [JsonPropertyName("createdAt")] public DateTime CreatedAt { get; set; } = DateTime.Now;
    [JsonPropertyName("updatedAt")] public DateTime UpdatedAt { get; set; } = DateTime.Now;
    [JsonPropertyName("completedAt")] public DateTime? CompletedAt { get; set; }

    public string ValueFor(Guid questionId) => Answers.TryGetValue(questionId, out var value) ? value : "";
    public void SetValue(Guid questionId, string value) => Answers[questionId] = value;
    public string CommentFor(Guid questionId) => Comments.TryGetValue(questionId, out var value) ? value : "";
    public void SetComment(Guid questionId, string comment) => Comments[questionId] = comment;

    private IEnumerable<IntakeQuestion> Questions => Sections.SelectMany(s => s.Questions);

    [JsonIgnore] public int QuestionCount => Questions.Count();
    /// <summary>Whitespace-only answers do not count as answered.</summary>
    [JsonIgnore] public int AnsweredCount => Questions.Count(q => !string.IsNullOrWhiteSpace(ValueFor(q.Id)));
    [JsonIgnore] public int UnansweredRequiredCount => Questions.Count(q => q.Required && string.IsNullOrWhiteSpace(ValueFor(q.Id)));
    [JsonIgnore] public string StatusLabel => Status.Label();
    [JsonIgnore] public string DisplayName => string.IsNullOrWhiteSpace(TemplateName) ? "Intake" : TemplateName;
}

/// <summary>Laden en opslaan van intake_templates.json en client_intakes.json.</summary>
public static class IntakesJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>A missing file gives an empty list; an unreadable or malformed one is thrown.</summary>
    public static List<T> Load<T>(string path)
    {
        if (!File.Exists(path)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), Options) ?? [];
        }
        catch (Exception ex)
        {
            throw new InvalidDataException($"{path} kon niet worden gelezen: {ex.Message}", ex);
        }
    }

    public static void Save<T>(IEnumerable<T> items, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(items.ToList(), Options));
    }
}
