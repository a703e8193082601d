/*
 * Compares an imported library with the current one and turns accepted differences into edits.
 * ComputeDiff walks imported books, chapters and topics, pairs them with current ones by exact
 * name, and emits one NaslagMergeItem per new book, new chapter, new topic or changed topic; the
 * user then toggles Accepted on each. Apply replays the accepted items against the current books,
 * finds targets by the Ids captured in the diff, and passes topic HTML through HtmlSanitizer.Clean
 * before inserting it. Nothing is ever removed: content missing from the import produces no
 * difference.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValvoVio.Models;

/// <summary>
/// Soort verschil tussen het huidige en het te importeren naslag-boek.
/// </summary>
public abstract class NaslagMergeKind;

/// <summary>
/// Carries the whole imported book; its chapters and topics are not listed as separate items.
/// </summary>
public sealed class NaslagNewBook : NaslagMergeKind
{
    public NaslagBook Book { get; init; } = new();
}

public sealed class NaslagNewChapter : NaslagMergeKind
{
    public NaslagChapter Chapter { get; init; } = new();
}

/// <summary>
/// ChapterId points at the existing chapter in the current library that will receive the topic.
/// </summary>
public sealed class NaslagNewTopic : NaslagMergeKind
{
    public NaslagTopic Topic { get; init; } = new();
    public Guid ChapterId { get; init; }
    public string ChapterName { get; init; } = "";
}

/// <summary>
/// The Ids refer to the current library; Old and New hold the two HTML texts, and NewResource is a
/// copy taken when the diff is computed.
/// </summary>
public sealed class NaslagChangedTopic : NaslagMergeKind
{
    public Guid ChapterId { get; init; }
    public Guid TopicId { get; init; }
    public string ChapterName { get; init; } = "";
    public string TopicName { get; init; } = "";
    public string Old { get; init; } = "";
    public string New { get; init; } = "";
    public NaslagResource? NewResource { get; init; }
}

/// <summary>Eén verschil tussen het huidige en het te importeren naslag-boek.</summary>
public sealed class NaslagMergeItem : ObservableObject
{
    /// <summary>
    /// Starts true, so every difference is applied unless the user unticks it.
    /// </summary>
    private bool _accepted = true;

    public Guid Id { get; } = Guid.NewGuid();
    public NaslagMergeKind Kind { get; init; } = new NaslagNewChapter();
    public Guid BookId { get; init; }
    public string BookName { get; init; } = "";

    /// <summary>Standaard aangekruist.</summary>
    public bool Accepted { get => _accepted; set => Set(ref _accepted, value); }

    public string SectionName => string.IsNullOrWhiteSpace(BookName) ? "Naamloos boek" : BookName;

    public string Title => Kind switch
    {
        NaslagNewBook nb => string.IsNullOrWhiteSpace(nb.Book.Name) ? "Naamloos boek" : nb.Book.Name,
        NaslagNewChapter nc => string.IsNullOrWhiteSpace(nc.Chapter.Name) ? "Naamloos hoofdstuk" : nc.Chapter.Name,
        NaslagNewTopic nt => string.IsNullOrWhiteSpace(nt.Topic.Name) ? "Naamloos onderwerp" : nt.Topic.Name,
        NaslagChangedTopic ct => string.IsNullOrWhiteSpace(ct.TopicName) ? "Naamloos onderwerp" : ct.TopicName,
        _ => "",
    };

    public bool IsNew => Kind is NaslagNewBook or NaslagNewChapter or NaslagNewTopic;

    public bool IsChanged => Kind is NaslagChangedTopic;

    /// <summary>
    /// Header reads this only when IsNew holds, so the fallback arm stands for new topics.
    /// </summary>
    public string Badge => Kind switch
    {
        NaslagNewBook => "Nieuw boek",
        NaslagNewChapter => "Nieuw hoofdstuk",
        _ => "Nieuw onderwerp",
    };

    public string ChangedLabel => $"“{SectionName} › {Title}” gewijzigd";

    /// <summary>
    /// Example: a new chapter in book "Cognitief" gives "Cognitief · Nieuw hoofdstuk"; a changed
    /// topic "Ankers" gives "Cognitief · “Ankers” gewijzigd".
    /// </summary>
    public string Header => SectionName + " · " + (IsNew ? Badge : $"“{Title}” gewijzigd");

    public string OldPreview => Kind is NaslagChangedTopic ct ? Strip(ct.Old) : "";

    public string NewPreview => Kind is NaslagChangedTopic ct ? Strip(ct.New) : "";

    /// <summary>
    /// Tags are removed without leaving a space, then entities are decoded, &amp;amp; last so its
    /// result is not decoded again, and the result trimmed: "&lt;p&gt;A &amp;amp; B&lt;/p&gt;"
    /// becomes "A &amp; B".
    /// </summary>
    private static string Strip(string html) =>
        Regex.Replace(html, @"<[^>]+>", "").Replace("&lt;", "<").Replace("&gt;", ">").Replace("&nbsp;", " ").Replace("&amp;", "&").Trim();
}

public static class NaslagMerge
{
    public static List<NaslagMergeItem> ComputeDiff(IReadOnlyList<NaslagBook> current, IReadOnlyList<NaslagBook> imported)
    {
        var items = new List<NaslagMergeItem>();
        foreach (var impBook in imported)
        {
            // Books pair by exact, case-sensitive name, and a current book with an empty name
            // never pairs, so an unnamed imported book is always reported as new. When names
            // repeat, only the first current book is used.
            var book = current.FirstOrDefault(b => !string.IsNullOrEmpty(b.Name) && b.Name == impBook.Name);
            if (book is null)
            {
                // BookId stays empty because there is no current book yet; Apply appends this book
                // instead of looking one up.
                items.Add(new NaslagMergeItem { BookId = Guid.Empty, BookName = impBook.Name, Kind = new NaslagNewBook { Book = impBook } });
                continue;
            }
            foreach (var impChapter in impBook.Chapters)
            {
                // Chapters follow the same name rule; an unmatched chapter is reported whole, and
                // its topics are not compared one by one.
                var chapter = book.Chapters.FirstOrDefault(c => !string.IsNullOrEmpty(c.Name) && c.Name == impChapter.Name);
                if (chapter is null)
                {
                    items.Add(new NaslagMergeItem { BookId = book.Id, BookName = book.Name, Kind = new NaslagNewChapter { Chapter = impChapter } });
                    continue;
                }
                foreach (var impTopic in impChapter.Topics)
                {
                    // Topics pair by name too. A paired topic counts as changed when its text
                    // differs or its Resource serializes to different JSON, so resources compare
                    // by content rather than by reference.
                    var topic = chapter.Topics.FirstOrDefault(t => !string.IsNullOrEmpty(t.Name) && t.Name == impTopic.Name);
                    if (topic is null)
                    {
                        items.Add(new NaslagMergeItem
                        {
                            BookId = book.Id,
                            BookName = book.Name,
                            Kind = new NaslagNewTopic { Topic = impTopic, ChapterId = chapter.Id, ChapterName = chapter.Name },
                        });
                    }
                    else if (impTopic.Text != topic.Text || (JsonSerializer.Serialize(impTopic.Resource) != JsonSerializer.Serialize(topic.Resource)))
                    {
                        // The item records the current topic's Id, not the imported one, so Apply
                        // overwrites the existing topic in place.
                        items.Add(new NaslagMergeItem
                        {
                            BookId = book.Id,
                            BookName = book.Name,
                            Kind = new NaslagChangedTopic
                            {
                                ChapterId = chapter.Id,
                                TopicId = topic.Id,
                                ChapterName = chapter.Name,
                                TopicName = topic.Name,
                                Old = topic.Text,
                                New = impTopic.Text,
                                NewResource = impTopic.Resource?.Clone(),
                            },
                        });
                    }
                }
            }
        }
        return items;
    }

    /// <summary>Voegt de aangekruiste verschillen (gesaneerd) in de huidige boeken.</summary>
    public static List<NaslagBook> Apply(IReadOnlyList<NaslagMergeItem> items, IReadOnlyList<NaslagBook> books)
    {
        // Only the list is new; the books in it are the caller's objects, so added chapters and
        // topics and changed texts land in those same instances.
        var result = books.ToList();
        // Items are applied in list order, and unticked ones are skipped.
        foreach (var item in items.Where(i => i.Accepted))
        {
            switch (item.Kind)
            {
                case NaslagNewBook nb:
                    {
                        // The imported content is cloned before cleaning, so the diff items keep
                        // their original text.
                        var b = nb.Book.Clone();
                        foreach (var c in b.Chapters)
                            foreach (var t in c.Topics)
                                t.Text = HtmlSanitizer.Clean(t.Text);
                        result.Add(b);
                        break;
                    }
                case NaslagNewChapter nc:
                    {
                        var book = result.FirstOrDefault(b => b.Id == item.BookId);
                        // A book that is no longer present is skipped without error; missing
                        // chapters and topics below are skipped the same way.
                        if (book is null) break;
                        var c = nc.Chapter.Clone();
                        foreach (var t in c.Topics)
                            t.Text = HtmlSanitizer.Clean(t.Text);
                        book.Chapters.Add(c);
                        break;
                    }
                case NaslagNewTopic nt:
                    {
                        var book = result.FirstOrDefault(b => b.Id == item.BookId);
                        var chapter = book?.Chapters.FirstOrDefault(c => c.Id == nt.ChapterId);
                        if (chapter is null) break;
                        var t = nt.Topic.Clone();
                        t.Text = HtmlSanitizer.Clean(t.Text);
                        chapter.Topics.Add(t);
                        break;
                    }
                case NaslagChangedTopic ct:
                    {
                        var book = result.FirstOrDefault(b => b.Id == item.BookId);
                        var chapter = book?.Chapters.FirstOrDefault(c => c.Id == ct.ChapterId);
                        var topic = chapter?.Topics.FirstOrDefault(t => t.Id == ct.TopicId);
                        if (topic is not null)
                        {
                            // The new text is cleaned here, and the resource is replaced by a
                            // fresh clone, or cleared when the import had none.
                            topic.Text = HtmlSanitizer.Clean(ct.New);
                            topic.Resource = ct.NewResource?.Clone();
                        }
                        break;
                    }
            }
        }
        return result;
    }
}
