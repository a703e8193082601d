/*
 * One topic of the reference library, with an optional attached source (a web page or an
 * imported file), and NaslagLink, which turns typed addresses into the links the editor and the
 * resource service accept. Clones keep their Ids, like the chapter and book clones beside them.
 */
using System.Text.Json.Serialization;

namespace ValvoVio.Models;

/// <summary>Eén onderwerp met HTML-tekst en eventueel een bron.</summary>
public sealed class NaslagTopic : ObservableObject
{
    private string _name = "";
    private string _text = "";
    private string? _nameColorHex;
    private NaslagResource? _resource;

    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("name")] public string Name { get => _name; set { if (Set(ref _name, value ?? "")) OnPropertyChanged(nameof(DisplayTitle)); } }
    [JsonPropertyName("text")] public string Text { get => _text; set => Set(ref _text, value ?? ""); }
    [JsonPropertyName("nameColorHex")] public string? NameColorHex { get => _nameColorHex; set => Set(ref _nameColorHex, value); }
    [JsonPropertyName("resource")] public NaslagResource? Resource { get => _resource; set => Set(ref _resource, value); }

    [JsonIgnore] public string DisplayTitle => string.IsNullOrWhiteSpace(Name) ? "Naamloos onderwerp" : Name;

    /// <summary>
    /// Case-insensitive on the name and on the text reduced to plain text; a blank query matches.
    /// </summary>
    public bool Matches(string query)
    {
        var q = query.Trim();
        if (q.Length == 0) return true;
        return Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || Text.HtmlStripped().Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    public NaslagTopic Clone() => new()
    {
        Id = Id,
        Name = Name,
        Text = Text,
        NameColorHex = NameColorHex,
        Resource = Resource?.Clone(),
    };
}

/// <summary>Bron bij een onderwerp: online (URL) of geïmporteerd (bestand in de datamap).</summary>
public sealed class NaslagResource
{
    [JsonPropertyName("kind")] public NaslagResourceKind Kind { get; set; }
    [JsonPropertyName("storage")] public NaslagResourceStorage Storage { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    /// <summary>Stored name ("naslag-resource-…") of an imported file.</summary>
    [JsonPropertyName("fileName")] public string? FileName { get; set; }
    [JsonPropertyName("originalFileName")] public string? OriginalFileName { get; set; }
    /// <summary>Base64 file content, only inside an exported package.</summary>
    [JsonPropertyName("embeddedData")] public string? EmbeddedData { get; set; }

    public NaslagResource Clone() => new()
    {
        Kind = Kind,
        Storage = Storage,
        Url = Url,
        FileName = FileName,
        OriginalFileName = OriginalFileName,
        EmbeddedData = EmbeddedData,
    };
}

public static class NaslagLink
{
    /// <summary>
    /// Trims the text and adds "https://" when no scheme is given; the result must be an absolute
    /// http or https address with a host, otherwise null.
    /// </summary>
    public static string? NormalizeURL(string text)
    {
        var s = (text ?? "").Trim();
        if (s.Length == 0) return null;
        if (!s.Contains("://")) s = "https://" + s;
        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
        return string.IsNullOrEmpty(uri.Host) ? null : s;
    }
}
