/*
 * Per-session records stored as JSON: which parts of each step are used and in what order, a
 * written report of the session, and a mark with a note for each step. The report and the step
 * annotation expose HasContent, which is true once any of their fields holds non-blank data.
 */
using System.Text.Json.Serialization;

namespace ValvoVio.Models;

/// <summary>
/// Per substap te kiezen inhoud van een sessiestap.
/// </summary>
public sealed class SessionStepSelection
{
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Links to a step by Id; the JSON key spellings such as "stepID" must stay as they are for
    /// saved files to keep loading.
    /// </summary>
    [JsonPropertyName("stepID")] public Guid StepId { get; set; }
    /// <summary>
    /// Defaults to including the step text, and Expanded below defaults to shown.
    /// </summary>
    [JsonPropertyName("includeText")] public bool IncludeText { get; set; } = true;
    [JsonPropertyName("includedSubstepIDs")] public List<Guid> IncludedSubstepIds { get; set; } = [];
    /// <summary>Volgorde van de substap-ID's.</summary>
    [JsonPropertyName("substepOrder")] public List<Guid> SubstepOrder { get; set; } = [];
    [JsonPropertyName("expanded")] public bool Expanded { get; set; } = true;
}

/// <summary>Verslag van gesprek en sessie.</summary>
public sealed class SessionReport
{
    [JsonPropertyName("goal")] public string Goal { get; set; } = "";
    [JsonPropertyName("techniques")] public List<string> Techniques { get; set; } = [];
    [JsonPropertyName("observations")] public string Observations { get; set; } = "";
    [JsonPropertyName("clientResponses")] public string ClientResponses { get; set; } = "";
    [JsonPropertyName("insights")] public string Insights { get; set; } = "";
    [JsonPropertyName("result")] public string Result { get; set; } = "";
    [JsonPropertyName("agreements")] public string Agreements { get; set; } = "";
    [JsonPropertyName("nextFocus")] public string NextFocus { get; set; } = "";
    /// <summary>
    /// A set UpdatedAt alone makes HasContent true, even when every text field is empty.
    /// </summary>
    [JsonPropertyName("updatedAt")] public double? UpdatedAt { get; set; }

    /// <summary>
    /// True when a timestamp is set or any text field or technique entry is non-blank;
    /// whitespace-only entries do not count. Techniques is checked with a null guard because
    /// deserialized JSON can set it to null.
    /// </summary>
    [JsonIgnore]
    public bool HasContent =>
        UpdatedAt != null ||
        new[] { Goal, Observations, ClientResponses, Insights, Result, Agreements, NextFocus }
            .Any(value => !string.IsNullOrWhiteSpace(value)) ||
        (Techniques?.Any(value => !string.IsNullOrWhiteSpace(value)) ?? false);
}

/// <summary>Markering en notitie per sessiestap.</summary>
public sealed class SessionStepAnnotation
{
    [JsonPropertyName("stepID")] public Guid StepId { get; set; }
    [JsonPropertyName("isMarked")] public bool IsMarked { get; set; }
    [JsonPropertyName("note")] public string Note { get; set; } = "";

    /// <summary>
    /// An annotation counts as filled when the step is marked or when its note has visible text; an
    /// unmarked step whose note is only spaces does not count.
    /// </summary>
    [JsonIgnore]
    public bool HasContent => IsMarked || !string.IsNullOrWhiteSpace(Note);
}
