/*
 * The reference library: books, chapters and topics, the sources book, older file layouts, merge
 * of an imported package, resource packaging, PDF import, web import and the HTML sanitizer.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using ValvoVio.Models;
using ValvoVio.Services;

namespace ValvoVio.Tests;

public class NaslagTests
{
    /// <summary>
    /// Builds a book with chapters and a topic, reorders and moves them, then checks the order and
    /// content that a fresh AppStore reads back from disk.
    /// </summary>
    [Fact]
    public void Books_AddMoveRenameAndDelete_Persist()
    {
        var store = TestData.FreshStore();
        var book = store.AddBook("Technieken");
        var first = store.AddChapter(book, "Inducties");
        var second = store.AddChapter(book);
        var topic = store.AddTopic(first);
        topic.Name = "Oogfixatie";
        // The javascript link is stored through UpdateTopic and must be gone from the saved text
        // after the reload.
        topic.Text = "<p>Kijk <a href=\"javascript:x()\">hier</a></p>";
        store.UpdateTopic(topic);
        // Moving up by one puts Technieken before Bronnen; the chapter added without a name, Nieuw
        // hoofdstuk, moves before Inducties and receives the topic.
        store.MoveBook(book, -1);
        store.MoveChapter(second, -1);
        store.MoveTopicToChapter(topic, second);
        // DeleteBook on the sources book leaves it in place, as the reloaded list still shows
        // Bronnen.
        store.DeleteBook(store.SourcesBook);

        var reloaded = new AppStore();
        Assert.Equal(["Technieken", "Bronnen"], reloaded.NaslagBooks.Select(b => b.Name));
        var chapters = reloaded.NaslagBooks[0].Chapters;
        Assert.Equal(["Nieuw hoofdstuk", "Inducties"], chapters.Select(c => c.Name));
        var saved = Assert.Single(chapters[0].Topics);
        Assert.DoesNotContain("javascript", saved.Text);
        // Matches finds the topic name Oogfixatie from the lower-case fragment oogfix.
        Assert.True(reloaded.NaslagBooks[0].Matches("oogfix"));
        Assert.False(reloaded.NaslagBooks[0].Matches("zzz"));

        store.DeleteChapter(first);
        store.DeleteBook(book);
        // Deleting the chapter and then the book leaves only Bronnen on disk.
        Assert.Equal(["Bronnen"], new AppStore().NaslagBooks.Select(b => b.Name));
    }

    [Fact]
    public void OldFileLayouts_AreUpgradedAndWebBookMergedIntoSources()
    {
        TestData.FreshStore();
        // A flat list of topics becomes a book Principles 1.0 with one chapter Algemeen, and the
        // file is written back in the chapters layout.
        File.WriteAllText(AppPaths.NaslagFile, """[ { "name": "Ankeren", "text": "<p>Duim</p>" } ]""");
        var store = new AppStore();
        Assert.Equal(["Principles 1.0", "Bronnen"], store.NaslagBooks.Select(b => b.Name));
        Assert.Equal("Algemeen", store.NaslagBooks[0].Chapters.Single().Name);
        Assert.Contains("\"chapters\"", File.ReadAllText(AppPaths.NaslagFile));

        // A list of chapters with topics becomes one book holding the chapter Cognitief.
        File.WriteAllText(AppPaths.NaslagFile, """
            [ { "name": "Cognitief", "topics": [ { "name": "Reframen" } ] } ]
            """);
        Assert.Equal("Cognitief", new AppStore().NaslagBooks[0].Chapters.Single().Name);

        var shared = Guid.NewGuid();
        // A book named " web " is merged into Bronnen: its chapter artikelen joins Artikelen
        // despite the case, the topic with the shared id appears once beside B, and Video is added
        // as a new chapter.
        File.WriteAllText(AppPaths.NaslagFile, $$"""
            [ { "name": "Bronnen", "chapters": [ { "name": "Artikelen", "topics": [ { "id": "{{shared}}", "name": "A" } ] } ] },
              { "name": " web ", "chapters": [ { "name": "artikelen", "topics": [ { "id": "{{shared}}", "name": "A" }, { "name": "B" } ] },
                                               { "name": "Video", "topics": [] } ] } ]
            """);
        store = new AppStore();
        var sources = Assert.Single(store.NaslagBooks);
        Assert.True(sources.IsSources);
        Assert.Equal(["A", "B"], sources.Chapters[0].Topics.Select(t => t.Name));
        Assert.Equal("Video", sources.Chapters[1].Name);
    }

    [Fact]
    public void Sources_WebPageAndLocalFile_GoToTheirChapters()
    {
        var store = TestData.FreshStore();
        // A web page goes into the Artikelen chapter as an online resource with its URL, and a
        // local text file goes into Tekstbestanden as a copy in the data folder that keeps its
        // original name.
        store.AddWebTopic("Artikel", "<p>Tekst</p>", "https://example.org/a");
        var source = TestData.OutsidePath("script.txt");
        File.WriteAllText(source, "Rustig ademen");
        var resource = NaslagResourceService.ImportLocal(source, NaslagResourceKind.Text);
        store.AddSourceTopic("script.txt", "", resource);

        var sources = new AppStore().SourcesBook;
        var web = sources.Chapters.Single(c => c.Name == "Artikelen").Topics.Single();
        Assert.Equal(NaslagResourceStorage.Online, web.Resource!.Storage);
        Assert.Equal("https://example.org/a", web.Resource.Url);
        var local = sources.Chapters.Single(c => c.Name == "Tekstbestanden").Topics.Single().Resource!;
        Assert.Equal("script.txt", local.OriginalFileName);
        Assert.Equal("Rustig ademen", File.ReadAllText(Path.Combine(AppPaths.DataDir, local.FileName!)));
        // NormalizeURL trims the text and adds an https scheme; a javascript address gives null.
        Assert.Equal("https://example.org/x", NaslagLink.NormalizeURL(" example.org/x "));
        Assert.Null(NaslagLink.NormalizeURL("javascript:alert(1)"));
    }

    /// <summary>
    /// Exports the library as a package with embedded resources, reinstalls it after the resource
    /// file is deleted, merges it back item by item and checks the merge and the clean-up.
    /// </summary>
    [Fact]
    public void Package_ExportInstallMergeAndCleanup()
    {
        var store = TestData.FreshStore();
        var book = store.AddBook("Technieken");
        var chapter = store.AddChapter(book, "Inducties");
        var topic = store.AddTopic(chapter);
        topic.Name = "Oogfixatie";
        topic.Text = "<p>oud</p>";
        var source = TestData.OutsidePath("bel.mp3");
        File.WriteAllBytes(source, [1, 2, 3]);
        store.AddSourceTopic("Bel", "", NaslagResourceService.ImportLocal(source, NaslagResourceKind.Audio));
        store.SaveNaslag();

        // Export as the export window does: ticked chapters, resources embedded.
        var exported = store.NaslagBooks.Select(b => b.Clone()).ToList();
        var copy = exported.Single(b => b.Name == "Technieken");
        // The clone is changed in four ways, one for each kind of merge item: new text with a
        // script, a new topic, a new chapter and a new book.
        copy.Chapters[0].Topics[0].Text = "<p>nieuw<script>x()</script></p>";
        copy.Chapters[0].Topics.Add(new NaslagTopic { Name = "Handlifting" });
        copy.Chapters.Add(new NaslagChapter { Name = "Verdieping" });
        exported.Add(new NaslagBook { Name = "Extra" });
        var path = TestData.OutsidePath("naslag.hkp");
        // Package embeds the resource bytes, so after the file itself is deleted, Install has to
        // write the same bytes 1, 2, 3 back.
        NaslagJson.SaveFile(NaslagResourceService.Package(new NaslagFile { Books = exported }), path);
        var resourceFile = Directory.GetFiles(AppPaths.DataDir, "naslag-resource-*").Single();
        File.Delete(resourceFile);

        var imported = NaslagJson.LoadFile(path)!;
        NaslagResourceService.Install(imported);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(resourceFile));
        // After Install no topic keeps embedded data; the bytes live only in the data folder.
        Assert.All(imported.Books.SelectMany(b => b.Chapters).SelectMany(c => c.Topics), t => Assert.Null(t.Resource?.EmbeddedData));

        var items = NaslagMerge.ComputeDiff(store.NaslagBooks.ToList(), imported.Books);
        // The diff lists the changed topic, the new topic, the new chapter and the new book in
        // that order; the old preview shows oud without tags.
        Assert.Equal(["NaslagChangedTopic", "NaslagNewTopic", "NaslagNewChapter", "NaslagNewBook"], items.Select(i => i.Kind.GetType().Name));
        Assert.Equal("oud", items[0].OldPreview);
        // Rejecting the fourth item, the new book, keeps Extra out of the merged library.
        items[3].Accepted = false;
        store.ReplaceNaslag(NaslagMerge.Apply(items, store.NaslagBooks.ToList()));

        var merged = new AppStore().NaslagBooks;
        // Bronnen stays first, Technieken gets Handlifting and Verdieping, and the script in the
        // changed text is stripped.
        Assert.Equal(["Bronnen", "Technieken"], merged.Select(b => b.Name));
        Assert.Equal(["Oogfixatie", "Handlifting"], merged[1].Chapters[0].Topics.Select(t => t.Name));
        Assert.DoesNotContain("<script", merged[1].Chapters[0].Topics[0].Text);
        Assert.Equal("Verdieping", merged[1].Chapters[1].Name);

        // A resource no topic refers to any more is removed when the library is saved.
        store.DeleteChapter(store.SourcesBook.Chapters.Single(c => c.Name == "Audio"));
        // The mp3 source was filed under Audio, so deleting that chapter removes its resource
        // file; a missing package file loads as null.
        Assert.False(File.Exists(resourceFile));
        Assert.Null(NaslagJson.LoadFile(TestData.OutsidePath("ontbreekt.hkp")));
    }

    /// <summary>
    /// Writes a one-page PDF whose 16-point lines are headings and whose 11-point lines are body
    /// text, then checks how PdfImporter splits it.
    /// </summary>
    [Fact]
    public void PdfImport_SplitsChaptersAtHeadings()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // A page of 595 by 842 points; each line is written at y, which then drops by 1.6 times
        // the font size.
        var page = builder.AddPage(595, 842);
        var y = 800.0;
        void Line(string text, double size = 11) { page.AddText(text, size, new UglyToad.PdfPig.Core.PdfPoint(60, y), font); y -= size * 1.6; }
        Line("Voorwoord bij dit boek over ontspanning en rust.");
        Line("Hoofdstuk 1 Ademhaling", 16);
        Line("Adem rustig in door de neus en tel tot vier.");
        Line("Adem langzaam uit door de mond en tel tot zes.");
        Line("");
        Line("Hoofdstuk 2 Ontspanning", 16);
        Line("Span elke spiergroep kort aan en laat dan los.");

        var book = PdfImporter.Parse(builder.Build(), "Rustboek");

        Assert.NotNull(book);
        // Text before the first heading lands in a chapter Inhoud, and each heading names a new
        // chapter without appearing in its topic text.
        Assert.Equal(["Inhoud", "Hoofdstuk 1 Ademhaling", "Hoofdstuk 2 Ontspanning"], book!.Chapters.Select(c => c.Name));
        Assert.Contains("tel tot vier", book.Chapters[1].Topics.Single().Text);
        Assert.DoesNotContain("Hoofdstuk", book.Chapters[1].Topics.Single().Text);
        var store = TestData.FreshStore();
        store.ImportBook(book);
        // The imported book is placed after Bronnen, at index 1.
        Assert.Equal("Rustboek", new AppStore().NaslagBooks[1].Name);
        var empty = new PdfDocumentBuilder();
        empty.AddPage(595, 842);
        // A page with no text gives null rather than an empty book.
        Assert.Null(PdfImporter.Parse(empty.Build(), "Leeg"));
    }

    /// <summary>
    /// Serves one page from a local HttpListener and checks that WebImporter keeps only the article
    /// content, in simplified markup.
    /// </summary>
    [Fact]
    public async Task WebImport_FetchesPageAndKeepsOnlyContent()
    {
        // Binding to port 0 gets a free port from the system; it is released at once so the
        // HttpListener can use it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var page = """
                <html><head><title> Ademhaling </title><script>bad()</script></head><body>
                <nav>menu</nav>
                <article><h2>Kop</h2><p>Adem   <strong>rustig</strong> in &amp; uit.</p>
                <ul><li>Een<ul><li>Sub</li></ul></li><li> </li></ul><img src="/plaatje.png" alt="A"></article>
                </body></html>
                """;
            var bytes = Encoding.UTF8.GetBytes(page);
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        });

        var url = $"http://127.0.0.1:{port}/artikel";
        var article = await WebImporter.Fetch(url);
        // Awaiting the server task also surfaces any error it raised.
        await serve;

        Assert.NotNull(article);
        Assert.Equal("Ademhaling", article!.Title);
        // The title is trimmed; script and nav are dropped; the h2 becomes a bold paragraph;
        // spaces collapse; strong becomes b; the blank list item is removed; and the relative
        // image source becomes absolute against the page URL.
        Assert.Equal($"<p><b>Kop</b></p><p>Adem <b>rustig</b> in &amp; uit.</p><ul><li>Een<ul><li>Sub</li></ul></li></ul><img src=\"http://127.0.0.1:{port}/plaatje.png\" alt=\"A\">", article.Html);
        // A blank address gives null.
        Assert.Null(await WebImporter.Fetch("  "));
        var store = TestData.FreshStore();
        store.AddWebTopic(article.Title, article.Html, url);
        // The web topic keeps the fetched URL as its resource address.
        Assert.Equal(url, store.SourcesBook.Chapters.Single().Topics.Single().Resource!.Url);
    }

    [Fact]
    public void HtmlSanitizer_KeepsAllowedMarkupOnly()
    {
        // Null gives an empty string; strong becomes b and em becomes i; a colour is kept but
        // font-size is removed; onclick and the javascript target are dropped while the link text
        // slecht stays; the file image and the iframe are removed; the unclosed u is closed.
        Assert.Equal("", HtmlSanitizer.Clean(null));
        var clean = HtmlSanitizer.Clean("<div><strong>Vet</strong> <em>schuin</em> <span style=\"color:#FF0000;font-size:40px\">rood</span>" +
            "<a href=\"https://example.org\" onclick=\"x()\">link</a><a href=\"javascript:alert(1)\">slecht</a>" +
            "<img src=\"file:///c:/x.png\"><iframe>weg</iframe><u>onder");
        Assert.Contains("<b>Vet</b>", clean);
        Assert.Contains("<i>schuin</i>", clean);
        Assert.Contains("#FF0000", clean, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("font-size", clean);
        Assert.Contains("href=\"https://example.org\"", clean);
        Assert.DoesNotContain("onclick", clean);
        Assert.DoesNotContain("javascript", clean);
        Assert.Contains("slecht", clean);
        Assert.DoesNotContain("<img", clean);
        Assert.DoesNotContain("<iframe", clean);
        Assert.Contains("<u>onder</u>", clean);
        // Bare text is wrapped in a paragraph and its < is escaped.
        Assert.Equal("<p>Rust &lt; onrust</p>", HtmlSanitizer.Clean("Rust < onrust"));
    }
}
