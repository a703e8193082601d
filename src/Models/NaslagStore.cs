/*
 * Holds the reference library as books of chapters of topics, with case-insensitive text search
 * and deep copies, and reads and writes it as JSON. NaslagJson.Load accepts three layouts and
 * picks one by checking the raw text for property names. It wraps an older topic or chapter list
 * into a single book and writes the upgraded list straight back to the same path. Clones keep
 * their Ids, so merge code can still find copied chapters and topics by Id. NaslagFile is a
 * separate wrapper layout with its own load and save pair.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValvoVio.Models;

/// <summary>Eén hoofdstuk (bv. "Cognitief") met zijn onderwerpen.</summary>
public sealed class NaslagChapter : ObservableObject
{
    private string _name = "";

    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// DisplayTitle is derived from Name, so its change notice is raised only when Set reports that
    /// Name really changed.
    /// </summary>
    [JsonPropertyName("name")] public string Name { get => _name; set { if (Set(ref _name, value)) OnPropertyChanged(nameof(DisplayTitle)); } }
    [JsonPropertyName("topics")] public ObservableCollection<NaslagTopic> Topics { get; set; } = [];

    [JsonIgnore] public string DisplayTitle => string.IsNullOrWhiteSpace(Name) ? "Naamloos hoofdstuk" : Name;

    /// <summary>
    /// The query is trimmed once here and the trimmed value is passed down; a blank query matches
    /// everything, and a hit on the chapter name skips the topic scan.
    /// </summary>
    public bool Matches(string query)
    {
        var q = query.Trim();
        if (q.Length == 0) return true;
        if (Name.Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
        return Topics.Any(t => t.Matches(q));
    }

    /// <summary>
    /// When the chapter's own name matches, every topic is returned, so a search for "Cogn" shows
    /// the whole "Cognitief" chapter rather than an empty list. In that case the live Topics
    /// collection is returned, not a copy.
    /// </summary>
    public IEnumerable<NaslagTopic> MatchingTopics(string query)
    {
        var q = query.Trim();
        if (q.Length == 0 || Name.Contains(q, StringComparison.OrdinalIgnoreCase)) return Topics;
        return Topics.Where(t => t.Matches(q));
    }

    /// <summary>
    /// Deep copy that keeps the same Id, so a clone still counts as the same chapter for Id
    /// lookups.
    /// </summary>
    public NaslagChapter Clone() => new()
    {
        Id = Id,
        Name = Name,
        Topics = new ObservableCollection<NaslagTopic>(Topics.Select(t => t.Clone())),
    };
}

/// <summary>
/// Naslagboek met hoofdstukken. `Kind` is optioneel.
/// </summary>
public sealed class NaslagBook : ObservableObject
{
    private string _name = "";

    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("name")] public string Name { get => _name; set { if (Set(ref _name, value)) OnPropertyChanged(nameof(DisplayTitle)); } }
    [JsonPropertyName("chapters")] public ObservableCollection<NaslagChapter> Chapters { get; set; } = [];
    /// <summary>
    /// Nullable so books from older files carry no kind; with WhenWritingNull the property is then
    /// left out of the saved JSON.
    /// </summary>
    [JsonPropertyName("kind")] public NaslagBookKind? Kind { get; set; }

    [JsonIgnore] public string DisplayTitle => string.IsNullOrWhiteSpace(Name) ? "Naamloos boek" : Name;

    /// <summary>True voor het bronnenboek.</summary>
    [JsonIgnore] public bool IsSources => Kind == NaslagBookKind.Sources;

    public bool Matches(string query)
    {
        var q = query.Trim();
        if (q.Length == 0) return true;
        if (Name.Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
        return Chapters.Any(c => c.Matches(q));
    }

    public NaslagBook Clone() => new()
    {
        Id = Id,
        Name = Name,
        Kind = Kind,
        Chapters = new ObservableCollection<NaslagChapter>(Chapters.Select(c => c.Clone())),
    };
}

/// <summary>Zelfstandig boek-bestand (.json) op schijf.</summary>
public sealed class NaslagFile
{
    [JsonPropertyName("books")] public List<NaslagBook> Books { get; set; } = [];
    [JsonPropertyName("isPartial")] public bool IsPartial { get; set; }
}

/// <summary>
/// Laden/opslaan met drie bestandsformattypen:
///  * nieuw: `NaslagBook[]` (alle boeken)
///  * oud: `NaslagChapter[]` (één boek "Principles 1.0")
///  * oudst: `NaslagTopic[]` (één boek/hoofdstuk "Principles 1.0" / "Algemeen")
/// </summary>
public static class NaslagJson
{
    /// <summary>
    /// Enums are read and written as camelCase strings, and case-insensitive matching lets
    /// differently cased property keys still bind.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static List<NaslagBook> Load(string path)
    {
        if (!File.Exists(path)) return [];
        try
        {
            var raw = File.ReadAllText(path);
            // Order matters: the newest layout also contains "topics" inside its chapters, so
            // "chapters" must be tested first. The test is a plain substring check, so a topic
            // text containing that quoted word also routes here.
            if (raw.Contains("\"chapters\""))
                return JsonSerializer.Deserialize<List<NaslagBook>>(raw, Options) ?? [];
            if (raw.Contains("\"topics\""))
            {
                var chaptersOld = JsonSerializer.Deserialize<List<NaslagChapter>>(raw, Options) ?? [];
                // An empty old list yields an empty library and leaves the file untouched.
                if (chaptersOld.Count == 0) return [];
                var booksOld = new List<NaslagBook> { new() { Name = "Principles 1.0", Chapters = [.. chaptersOld] } };
                // Rewriting in the new layout means the next load takes the first branch. When the
                // file cannot be written, the books are still returned and the next load converts
                // again.
                try { Save(booksOld, path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                return booksOld;
            }
            // When neither key is found, the text is treated as a bare topic array and every topic
            // goes into one "Algemeen" chapter.
            var topicsOld = JsonSerializer.Deserialize<List<NaslagTopic>>(raw, Options) ?? [];
            if (topicsOld.Count == 0) return [];
            var chapter = new NaslagChapter { Name = "Algemeen" };
            foreach (var t in topicsOld) chapter.Topics.Add(t);
            var book = new NaslagBook { Name = "Principles 1.0" };
            book.Chapters.Add(chapter);
            var books = new List<NaslagBook> { book };
            try { Save(books, path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return books;
        }
        catch (Exception ex)
        {
            // Any read or parse failure is thrown, so the caller can tell it from a missing file
            // and no later save replaces the library with an empty one.
            throw new InvalidDataException($"{path} kon niet worden gelezen: {ex.Message}", ex);
        }
    }

    public static void Save(IEnumerable<NaslagBook> books, string path)
    {
        // The parent directory is created first so saving into a folder that does not exist yet
        // still works.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(books.ToList(), Options));
    }

    public static NaslagFile? LoadFile(string path)
    {
        try
        {
            // Unlike Load, there is no existence check and no format detection; a missing or
            // unreadable file gives null.
            return JsonSerializer.Deserialize<NaslagFile>(File.ReadAllText(path), Options);
        }
        catch
        {
            return null;
        }
    }

    public static void SaveFile(NaslagFile file, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(file, Options));
    }
}
