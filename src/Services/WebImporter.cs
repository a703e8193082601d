/*
 * Downloads a web page and reduces it to a small set of simple HTML blocks for import. Fetch
 * normalizes the address, downloads the markup, parses it with AngleSharp and hands the document
 * to Sanitize. Sanitize strips non-content elements, picks the article, main or body element, and
 * lets Walk flatten it into paragraphs, bold headings, lists and absolute-URL images. The result
 * is the page title, or the host name when the title is empty, together with the concatenated
 * blocks.
 */
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;

namespace ValvoVio.Services;

public static partial class WebImporter
{
    /// <summary>
    /// One shared client serves all fetches, with a 25-second timeout and a fixed user-agent
    /// header.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; MelmeRen/1.0)");
        return c;
    }

    public sealed record WebArticle(string Title, string Html);

    /// <summary>
    /// Returns null for blank input and for pages that reduce to no content. Download failures and
    /// timeouts surface as exceptions from GetStringAsync.
    /// </summary>
    public static async Task<WebArticle?> Fetch(string rawUrl)
    {
        var url = Normalize(rawUrl);
        if (url is null) return null;

        var html = await Http.GetStringAsync(url);

        var context = BrowsingContext.New(Configuration.Default);
        var document = await context.OpenAsync(req =>
        {
            req.Content(html);
            // Setting the address gives the parsed document its base URL, so that relative links
            // and sources are resolved against the page location.
            req.Address(url);
        });

        var (title, cleanHtml) = Sanitize(document);

        if (string.IsNullOrWhiteSpace(cleanHtml))
            return null;

        var host = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : "Webpagina";
        return new WebArticle(string.IsNullOrWhiteSpace(title) ? host : title.Trim(), cleanHtml);
    }

    private static string? Normalize(string raw)
    {
        var s = (raw ?? "").Trim();
        if (s.Length == 0) return null;
        if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            s = "https://" + s;
        return s;
    }

    private static (string Title, string Html) Sanitize(IDocument doc)
    {
        // The matches are copied to a list before removal, so removing elements does not disturb
        // the iteration.
        foreach (var el in doc.QuerySelectorAll("script,style,noscript,nav,header,footer,aside,form,iframe,svg,button,input,select,textarea,link,meta").ToList())
            el.Remove();

        // The first article element wins, then the first main, then the body. With none of them
        // the result is empty.
        var root = doc.QuerySelector("article") ?? doc.QuerySelector("main") ?? doc.Body;
        var blocks = new List<string>();
        if (root is not null) Walk(root, blocks);

        return (doc.Title ?? "", string.Concat(blocks));
    }

    /// <summary>
    /// Maps uppercase DOM tag names to the short tag that is emitted: STRONG to b, EM to i, INS to
    /// u.
    /// </summary>
    private static readonly Dictionary<string, string> Inline = new()
    {
        ["B"] = "b", ["STRONG"] = "b",
        ["I"] = "i", ["EM"] = "i",
        ["U"] = "u", ["INS"] = "u",
    };

    private static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    private static string EscAttr(string s) => Esc(s).Replace("\"", "&quot;");
    private static readonly Regex HttpUrl = new(@"^https?://", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static string ImgHtml(IElement n)
    {
        if (n is not IHtmlImageElement img) return "";
        var src = img.Source ?? "";
        // Only absolute http or https sources are kept. Any other source drops the image entirely.
        if (!HttpUrl.IsMatch(src)) return "";
        var alt = n.GetAttribute("alt") ?? "";
        return $"<img src=\"{EscAttr(src)}\" alt=\"{EscAttr(alt)}\">";
    }

    private static string ListHtml(IElement list)
    {
        // Any list that is not OL becomes ul. Only direct LI children count, and nested UL or OL
        // lists inside an item are rendered recursively after the item's inline content.
        var tag = list.TagName == "OL" ? "ol" : "ul";
        var sb = new StringBuilder("<" + tag + ">");
        foreach (var li in list.ChildNodes)
        {
            if (li is not IElement e || e.TagName != "LI") continue;

            var nested = new StringBuilder();
            foreach (var sub in e.ChildNodes)
                if (sub is IElement se && (se.TagName == "UL" || se.TagName == "OL"))
                    nested.Append(ListHtml(se));

            var inner = InlineHtml(e).Trim();
            // An item with neither text nor a nested list is dropped, so a list of empty items
            // returns just the bare tags, which Walk then discards.
            if (inner.Length != 0 || nested.Length != 0)
                sb.Append("<li>").Append(inner).Append(nested).Append("</li>");
        }
        return sb.Append($"</{tag}>").ToString();
    }

    private static void Para(string html, List<string> blocks)
    {
        html = html.Trim();
        if (html.Length != 0) blocks.Add("<p>" + html + "</p>");
    }

    private static void Walk(INode node, List<string> blocks)
    {
        foreach (var child in node.ChildNodes)
        {
            // Loose text directly under a container becomes its own escaped paragraph.
            if (child.NodeType == NodeType.Text)
            {
                var t = child.TextContent.Trim();
                if (t.Length != 0) blocks.Add("<p>" + Esc(t) + "</p>");
                continue;
            }
            if (child is not IElement el) continue;

            // Tag names are compared in uppercase, which is how the DOM reports HTML element
            // names.
            switch (el.TagName)
            {
                case "BR":
                    continue;
                case "P":
                    Para(InlineHtml(el), blocks);
                    continue;
                // All heading levels flatten to one bold paragraph, so the heading hierarchy is
                // not kept.
                case "H1": case "H2": case "H3": case "H4": case "H5": case "H6":
                    {
                        var txt = InlineHtml(el).Trim();
                        if (txt.Length != 0) blocks.Add("<p><b>" + txt + "</b></p>");
                        continue;
                    }
                case "UL": case "OL":
                    {
                        var s = ListHtml(el);
                        if (s != "<ul></ul>" && s != "<ol></ol>") blocks.Add(s);
                        continue;
                    }
                case "IMG":
                    {
                        var s = ImgHtml(el);
                        if (s.Length != 0) blocks.Add(s);
                        continue;
                    }
                // Preformatted text keeps only its escaped text content, placed in one paragraph.
                case "PRE":
                    Para(Esc(el.TextContent ?? ""), blocks);
                    continue;
                case "BLOCKQUOTE":
                    Para(InlineHtml(el), blocks);
                    continue;
                // Any other element is descended into, so content nested in containers is still
                // found.
                default:
                    Walk(el, blocks);
                    continue;
            }
        }
    }
}
