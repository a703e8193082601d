/*
 * One step of the session structure and its substeps (the options within a step). Both bind to
 * the editor and round-trip through structure.json, through the snapshotSteps of sessions.json
 * and through exported structure files. HypnoStructure is the whole structure as one file, and
 * StructureJson loads and saves it.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValvoVio.Models;

/// <summary>Eén stap van de sessiestructuur, met lopende tekst en substappen.</summary>
public sealed class Step : ObservableObject
{
    private string _name = "";
    private string _text = "";
    private string? _nameColorHex;
    private bool _excludeTextByDefault;
    private AudioClipReference? _audioClip;
    private bool _isFirst;
    private bool _isLast;

    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("name")] public string Name { get => _name; set => Set(ref _name, value ?? ""); }
    /// <summary>Lopende tekst als HTML.</summary>
    [JsonPropertyName("text")] public string Text { get => _text; set => Set(ref _text, value ?? ""); }
    /// <summary>Kleur van de naam als hex (`#RRGGBB`); null = standaard.</summary>
    [JsonPropertyName("nameColorHex")] public string? NameColorHex { get => _nameColorHex; set => Set(ref _nameColorHex, value); }
    /// <summary>Nieuwe sessies en sjablonen nemen de tekst van deze stap standaard niet op.</summary>
    [JsonPropertyName("excludeTextByDefault")] public bool ExcludeTextByDefault { get => _excludeTextByDefault; set => Set(ref _excludeTextByDefault, value); }
    [JsonPropertyName("audioClip")] public AudioClipReference? AudioClip { get => _audioClip; set => Set(ref _audioClip, value); }
    [JsonPropertyName("substeps")] public ObservableCollection<Substep> Substeps { get; set; } = [];
    /// <summary>
    /// Kept by AppStore.RefreshStepFlags after every reorder, add or remove, so the move buttons
    /// can bind to them.
    /// </summary>
    [JsonPropertyName("isFirst")] public bool IsFirst { get => _isFirst; set => Set(ref _isFirst, value); }
    [JsonPropertyName("isLast")] public bool IsLast { get => _isLast; set => Set(ref _isLast, value); }
}

/// <summary>Een optie binnen een stap, met eigen beschrijving.</summary>
public sealed class Substep : ObservableObject
{
    private string _name = "";
    private string _description = "";
    private string? _nameColorHex;
    private AudioClipReference? _audioClip;

    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("name")] public string Name { get => _name; set => Set(ref _name, value ?? ""); }
    /// <summary>Beschrijving als HTML.</summary>
    [JsonPropertyName("description")] public string Description { get => _description; set => Set(ref _description, value ?? ""); }
    [JsonPropertyName("nameColorHex")] public string? NameColorHex { get => _nameColorHex; set => Set(ref _nameColorHex, value); }
    [JsonPropertyName("audioClip")] public AudioClipReference? AudioClip { get => _audioClip; set => Set(ref _audioClip, value); }
}

/// <summary>
/// The structure as one file. IsPartial marks an export of only some steps; the stored structure
/// is always complete.
/// </summary>
public sealed class HypnoStructure
{
    [JsonPropertyName("steps")] public ObservableCollection<Step> Steps { get; set; } = [];
    [JsonPropertyName("isPartial")] public bool IsPartial { get; set; }
}

/// <summary>Laden en opslaan van structure.json en geëxporteerde structuurbestanden.</summary>
public static class StructureJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Null when the file is missing, unreadable or not a structure, so the caller can tell an
    /// absent structure from an empty one.
    /// </summary>
    public static HypnoStructure? Load(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<HypnoStructure>(File.ReadAllText(path), Options);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(HypnoStructure structure, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(structure, Options));
    }
}
