/*
 * Rebuilds handout HTML from an allowlist. Parse turns the input into a loose tree, using a stack
 * of open elements that tolerates unclosed and mismatched tags. RenderBlocks walks that tree: it
 * groups inline content into p elements, sends lists to RenderList and RenderLiContent, and sends
 * inline content to RenderInline. Only b, i and u, coloured spans, links with an accepted href,
 * and images with an accepted src are written back, with attributes rebuilt from parsed values.
 * Every other tag is dropped while its text content is kept.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValvoVio.Models
{
    /// <summary>Maakt HTML veilig via een **allowlist** (alles wat niet expliciet herkend wordt, wordt weggelaten):
    /// blok-tags (div/p/br/ul/ol) + inline-opmaak (b/i/u, span-kleur, a, img) + hex-kleur.</summary>
    public static class HtmlSanitizer
    {
        public static string Clean(string? html)
        {
            // Both null and empty input give an empty string, so no paragraph is produced.
            if (string.IsNullOrEmpty(html)) return "";
            return RenderBlocks(Parse(html));
        }

        // ---- Knopen --------------------------------------------------------------------------

        private abstract class Node { }

        private sealed class TextNode : Node
        {
            public string Text = "";
        }

        /// <summary>
        /// A finished element in the tree. Its Attrs holds the raw attribute text, which is only
        /// read later by AttrValue.
        /// </summary>
        private sealed class ElementNode : Node
        {
            public string Tag = "";
            public string Attrs = "";
            public List<Node> Children = new();
        }

        /// <summary>
        /// A mutable entry for an element that is still open on the parse stack. It is converted
        /// into an ElementNode when it closes.
        /// </summary>
        private sealed class OpenElement
        {
            public string Tag;
            public string Attrs;
            public List<Node> Children = new();
            public OpenElement(string tag, string attrs) { Tag = tag; Attrs = attrs; }
        }

        /// <summary>
        /// Tags in this set are never pushed onto the stack, so they need no closing tag and cannot
        /// swallow the content that follows them.
        /// </summary>
        private static readonly HashSet<string> VoidTags = new() { "br", "img", "hr", "input", "meta", "link" };
        private static readonly HashSet<string> InlineTags = new() { "b", "i", "u" };

        // ---- Normaliseer een tagnaam ---------------------------------------------------------

        private static string NormalizeTag(string name) => name switch
        {
            "strong" => "b",
            "em" => "i",
            _ => name
        };

        // ---- Tags & attributen ---------------------------------------------------------------

        private static string TagName(string inner)
        {
            // Reads up to the first "/" or whitespace and lower-cases the result. For example "A
            // href=x" gives "a" and "br/" gives "br".
            var sb = new StringBuilder();
            foreach (char c in inner)
            {
                if (c == '/' || c == ' ' || c == '\t' || c == '\n' || c == '\r') break;
                sb.Append(c);
            }
            return sb.ToString().ToLowerInvariant();
        }

        /// <summary>De ruwe tekst vanaf de eerste spatie/tab/newline (een afsluitende "/" getrimd, behalve na een waarde zonder aanhalingstekens).</summary>
        private static string AttrString(string inner)
        {
            // Finds the first whitespace character. The slice starting there keeps its leading
            // space, which AttrValue relies on as a left boundary. For example "img src=x /" gives
            // " src=x ".
            int i = 0;
            foreach (char c in inner)
            {
                if (c == ' ' || c == '\t' || c == '\n' || c == '\r') break;
                i++;
            }
            string attrs = inner.Substring(i);
            bool closing = attrs.EndsWith("/") && (char.IsWhiteSpace(attrs[^2]) || attrs[^2] == '"' || attrs[^2] == '\'');
            return closing ? attrs.Substring(0, attrs.Length - 1) : attrs;
        }

        /// <summary>Waarde van `name="..."` uit een ruwe attributentekst, of null.</summary>
        private static string? AttrValue(string name, string attrs)
        {
            // The search is case-insensitive and requires "name=" with no spaces around "=". The
            // match must sit at the start or after whitespace, so "data-src=" is never taken for
            // "src=".
            string needle = (name + "=").ToLowerInvariant();
            for (int idx = 0; idx + needle.Length <= attrs.Length; idx++)
            {
                bool match = true;
                for (int k = 0; k < needle.Length; k++)
                {
                    if (char.ToLowerInvariant(attrs[idx + k]) != needle[k]) { match = false; break; }
                }
                bool leftBoundary = idx == 0 || char.IsWhiteSpace(attrs[idx - 1]);
                if (match && leftBoundary)
                {
                    int start = idx + needle.Length;
                    // A bare "name=" at the very end of the attribute text yields an empty value
                    // rather than null.
                    if (start >= attrs.Length) return "";
                    char q = attrs[start];
                    var val = new StringBuilder();
                    // A quoted value runs to the matching quote, or to the end of the text if that
                    // quote is missing. An unquoted value stops at whitespace. For example, "
                    // style='color:red' x" gives "color:red".
                    if (q == '"' || q == '\'')
                    {
                        start++;
                        while (start < attrs.Length && attrs[start] != q) { val.Append(attrs[start]); start++; }
                    }
                    else
                    {
                        while (start < attrs.Length && !char.IsWhiteSpace(attrs[start]))
                        { val.Append(attrs[start]); start++; }
                    }
                    return val.ToString();
                }
            }
            return null;
        }

        private static string RenderImage(string attrs)
        {
            // Only src is carried over, and every other attribute is dropped. A missing src or one
            // with another scheme produces no output at all.
            string? src = AttrValue("src", attrs)?.Trim();
            if (src == null) return "";
            string lower = src.ToLowerInvariant();
            bool allowed = lower.StartsWith("data:image/") || lower.StartsWith("http://") || lower.StartsWith("https://");
            if (!allowed) return "";
            // Double quotes are written as &quot; because the value is placed between double
            // quotes in the rebuilt tag.
            var safe = src.Replace("\"", "&quot;");
            return "<img src=\"" + safe + "\">";
        }

        private static string? AnchorHref(string attrs)
        {
            // Returns null for a missing href or an unlisted scheme. Callers then output the link
            // text without the a element.
            string? href = AttrValue("href", attrs)?.Trim();
            if (href == null) return null;
            string lower = href.ToLowerInvariant();
            if (!lower.StartsWith("hypno://topic/") && !lower.StartsWith("http://") && !lower.StartsWith("https://")) return null;
            return href.Replace("\"", "&quot;");
        }

        private static string? TextColor(string attrs)
        {
            // The style attribute is checked first, and the first color declaration that
            // normalizes wins. The color attribute, as used on font, is only a fallback.
            string? style = AttrValue("style", attrs);
            if (style != null)
            {
                // {name}:{value}
                foreach (string part in style.Split(';'))
                {
                    // The split is limited to two parts, so colons inside the value are kept.
                    var kv = part.Split(':', 2);
                    if (kv.Length == 2 && kv[0].Trim().ToLowerInvariant() == "color")
                    {
                        string? c = NormalizedColor(kv[1]);
                        if (c != null) return c;
                    }
                }
            }
            string? legacy = AttrValue("color", attrs);
            return legacy != null ? NormalizedColor(legacy) : null;
        }

        // #RGB/#RRGGBB/rgb(r,g,b) -> #RRGGBB.
        private static string? NormalizedColor(string raw)
        {
            static bool IsHex(string s) => s.All(ch => char.IsDigit(ch) || (ch >= 'a' && ch <= 'f'));

            // Lower-casing first means IsHex only has to accept a–f. Named colours such as "red"
            // fall through and give null.
            string v = raw.Trim().ToLowerInvariant();
            if (v.StartsWith("#"))
            {
                string hex = v.Substring(1);
                if (hex.Length == 6 && IsHex(hex)) return "#" + hex;
                // Each digit is doubled, so "#F0a" gives "#ff00aa".
                if (hex.Length == 3 && IsHex(hex)) return "#" + hex.Select(ch => $"{ch}{ch}").Aggregate("", (a, b) => a + b);
            }
            if (v.StartsWith("rgb(") && v.EndsWith(")"))
            {
                string inner = v.Substring(4, v.Length - 1 - 4);
                var parts = inner.Split(',');
                // Unparseable parts become -1, so a single bad or out-of-range part rejects the
                // whole value. For example "rgb(255, 0, 128)" passes and becomes "#ff0080".
                if (parts.Length == 3 && parts.Select(p => int.TryParse(p.Trim(), out var n) ? n : -1).All(value => value >= 0 && value <= 255))
                {
                    var values = parts.Select(p => int.Parse(p.Trim()));
                    return "#" + values.Select(value => value.ToString("x2")).Aggregate("", (a, b) => a + b);
                }
            }
            return null;
        }

        // ---- Parser --------------------------------------------------------------------------

        private static List<Node> Parse(string html)
        {
            // Finished nodes go into root when no element is open, otherwise into the children of
            // the innermost open element.
            var root = new List<Node>();
            var stack = new List<OpenElement>();
            void Append(Node node)
            {
                if (stack.Count == 0) root.Add(node);
                else stack[^1].Children.Add(node);
            }

            // Searches from the top of the stack for the nearest open element with this name, and
            // ignores the close tag if none is open. Otherwise it pops that element and everything
            // above it, attaching each to its parent, so "<b><i>x</b>" closes i as well as b.
            void CloseTag(string name)
            {
                int idx = -1;
                for (int i = stack.Count - 1; i >= 0; i--)
                {
                    if (stack[i].Tag == name) { idx = i; break; }
                }
                if (idx < 0) return;
                while (stack.Count > idx)
                {
                    OpenElement el = stack[^1];
                    stack.RemoveAt(stack.Count - 1);
                    var node = new ElementNode { Tag = el.Tag, Attrs = el.Attrs, Children = el.Children };
                    if (stack.Count == 0) root.Add(node);
                    else stack[^1].Children.Add(node);
                }
            }

            int i = 0;
            int n = html.Length;
            while (i < n)
            {
                if (html[i] == '<')
                {
                    int gt = html.IndexOf('>', i + 1);
                    // Without a closing ">", the rest of the input is kept as text, its "<"
                    // escaped so no tag can open there, and parsing stops.
                    if (gt < 0) { Append(new TextNode { Text = html.Substring(i).Replace("<", "&lt;") }); break; }
                    string inner = html.Substring(i + 1, gt - (i + 1)); // inhoud tussen < en >
                    i = gt + 1;

                    // Comments, doctypes and processing instructions are dropped. The skip only
                    // goes as far as the first ">".
                    if (inner.Length > 0 && (inner[0] == '!' || inner[0] == '?')) continue; // comment/doctype weglaten

                    if (inner.Length > 0 && inner[0] == '/')
                    {
                        // Close tags are normalized the same way as open tags, so "</strong>"
                        // closes an element opened as "<strong>" and stored as b.
                        CloseTag(NormalizeTag(TagName(inner.Substring(1))));
                        continue;
                    }

                    string tag = NormalizeTag(TagName(inner));
                    // A tag with no name, such as "< x>", is skipped entirely.
                    if (tag.Length == 0) continue;
                    string attrs = AttrString(inner);
                    // Both an explicit trailing "/" and a void tag name make the element a
                    // childless leaf that is never pushed onto the stack. A "/" that AttrString
                    // kept ends an unquoted value, such as a URL, and closes nothing.
                    bool selfClose = (inner.EndsWith("/") && !attrs.EndsWith("/")) || VoidTags.Contains(tag);
                    if (selfClose) { Append(new ElementNode { Tag = tag, Attrs = attrs }); continue; }
                    // An unclosed li is closed when a sibling li opens directly on top of it. For
                    // example "<ul><li>a<li>b</ul>" yields two items instead of nested ones.
                    if (tag == "li" && stack.Count > 0 && stack[^1].Tag == "li") CloseTag("li");
                    stack.Add(new OpenElement(tag, attrs));
                }
                else
                {
                    // Text runs up to the next "<" and is stored unchanged; whitespace is
                    // collapsed only during rendering.
                    int next = i;
                    while (next < n && html[next] != '<') next++;
                    Append(new TextNode { Text = html.Substring(i, next - i) });
                    i = next;
                }
            }
            // Elements still open at the end are closed innermost first, the same way CloseTag
            // unwinds them.
            while (stack.Count > 0)
            {
                OpenElement el = stack[^1];
                stack.RemoveAt(stack.Count - 1);
                var node = new ElementNode { Tag = el.Tag, Attrs = el.Attrs, Children = el.Children };
                if (stack.Count == 0) root.Add(node);
                else stack[^1].Children.Add(node);
            }
            return root;
        }

        // ---- Renderer ------------------------------------------------------------------------

        /// <summary>Witruimte wordt één gewone spatie (HTML-witruimte).</summary>
        private static string Collapse(string s)
        {
            // Each run of spaces, tabs and line breaks becomes one space. For example "a \n\t b"
            // gives "a b".
            var sb = new StringBuilder();
            bool space = false;
            foreach (char c in s)
            {
                if (c == ' ' || c == '\t' || c == '\n' || c == '\r')
                {
                    if (!space) { sb.Append(' '); space = true; }
                }
                else { sb.Append(c); space = false; }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Renders content that sits inside a paragraph or list item. Block and unknown tags are
        /// unwrapped here, keeping their children without the tag.
        /// </summary>
        private static string RenderInline(List<Node> nodes)
        {
            var sb = new StringBuilder();
            foreach (Node node in nodes)
            {
                if (node is TextNode t) { sb.Append(Collapse(t.Text)); continue; }
                if (node is not ElementNode el) continue;
                switch (el.Tag)
                {
                    case "b" or "i" or "u":
                        string inner = RenderInline(el.Children);
                        // A formatting tag containing only whitespace is replaced by that
                        // whitespace, so the spacing between words survives.
                        sb.Append(inner.Trim().Length == 0 ? inner : $"<{el.Tag}>{inner}</{el.Tag}>");
                        break;
                    case "img":
                        sb.Append(RenderImage(el.Attrs));
                        break;
                    case "span" or "font":
                        string txt = RenderInline(el.Children);
                        string? c = TextColor(el.Attrs);
                        sb.Append(c != null && txt.Trim().Length > 0 ? $"<span style=\"color:{c}\">{txt}</span>" : txt);
                        break;
                    case "a":
                        string linkText = RenderInline(el.Children);
                        string? href = AnchorHref(el.Attrs);
                        sb.Append(href != null && linkText.Trim().Length > 0 ? $"<a href=\"{href}\">{linkText}</a>" : linkText);
                        break;
                    // Inside inline content a line break becomes a space, because a paragraph
                    // cannot be split at this level.
                    case "br":
                        sb.Append(' ');
                        break;
                    default:
                        sb.Append(RenderInline(el.Children));
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>De inhoud van één lijstitem: inline-tekst gevolgd door geneste lijsten.</summary>
        private static string RenderLiContent(List<Node> children)
        {
            // Nested lists are split from the inline content so they follow the trimmed item text.
            // For example "<li>a <ul>…</ul></li>" becomes "a<ul>…</ul>".
            var inline = new List<Node>();
            var nested = new StringBuilder();
            foreach (Node node in children)
            {
                if (node is ElementNode el && (el.Tag == "ul" || el.Tag == "ol"))
                    nested.Append(RenderList(el.Tag, el.Children));
                else
                    inline.Add(node);
            }
            return RenderInline(inline).Trim() + nested;
        }

        /// <summary>Rendert een lijst: alleen li-kinderen en geneste lijsten tellen mee.</summary>
        private static string RenderList(string tag, List<Node> nodes)
        {
            // Text directly inside a list is dropped, and an li that renders to nothing is left
            // out.
            var items = new List<string>();
            foreach (Node node in nodes)
            {
                if (node is not ElementNode el) continue;
                if (el.Tag == "li")
                {
                    string it = RenderLiContent(el.Children);
                    if (it.Length > 0) items.Add(it);
                }
                else if (el.Tag == "ul" || el.Tag == "ol")
                {
                    // A list that sits directly in another list is attached to the previous item.
                    // With no previous item, it becomes its own item.
                    string nested = RenderList(el.Tag, el.Children);
                    if (nested.Length == 0) continue;
                    if (items.Count == 0) items.Add(nested);
                    else items[^1] += nested;
                }
            }
            // A list with no remaining items produces nothing, not an empty ul or ol.
            if (items.Count == 0) return "";
            string body = string.Concat(items.Select(it => "<li>" + it + "</li>"));
            return $"<{tag}>{body}</{tag}>";
        }

        private static string RenderBlocks(List<Node> nodes)
        {
            var outSb = new StringBuilder();
            var para = new StringBuilder();

            // EndLine always emits a paragraph, even an empty one, so "a<br><br>b" becomes
            // "<p>a</p><p></p><p>b</p>". Flush emits only non-empty text.
            void EndLine()
            {
                string t = para.ToString().Trim();
                outSb.Append(t.Length == 0 ? "<p></p>" : "<p>" + t + "</p>");
                para.Clear();
            }

            void Flush()
            {
                string t = para.ToString().Trim();
                if (t.Length > 0) outSb.Append($"<p>{t}</p>");
                para.Clear();
            }

            foreach (Node node in nodes)
            {
                if (node is TextNode t) { para.Append(Collapse(t.Text)); continue; }
                if (node is not ElementNode el) continue;
                switch (el.Tag)
                {
                    case "br":
                        EndLine();
                        break;
                    case "div" or "p":
                    {
                        // Pending inline text is flushed first so it cannot merge with the block.
                        // The block's children are rendered recursively, so paragraphs never nest.
                        // An empty div or p still leaves "<p></p>".
                        Flush();
                        string body = RenderBlocks(el.Children);
                        outSb.Append(body.Length == 0 ? "<p></p>" : body);
                        break;
                    }
                    case "ul" or "ol":
                        Flush();
                        outSb.Append(RenderList(el.Tag, el.Children));
                        break;
                    case "b" or "i" or "u":
                    {
                        string inner = RenderInline(el.Children);
                        // At block level an empty formatting tag is dropped completely, its
                        // whitespace included.
                        if (inner.Trim().Length == 0) break;
                        para.Append($"<{el.Tag}>{inner}</{el.Tag}>");
                        break;
                    }
                    case "img":        para.Append(RenderImage(el.Attrs)); break;
                    case "span" or "font":
                    {
                        string txt = RenderInline(el.Children);
                        string? c = TextColor(el.Attrs);
                        para.Append(c != null && txt.Trim().Length > 0 ? $"<span style=\"color:{c}\">{txt}</span>" : txt);
                        break;
                    }
                    case "a":
                    {
                        string linkText = RenderInline(el.Children);
                        string? href = AnchorHref(el.Attrs);
                        para.Append(href != null && linkText.Trim().Length > 0 ? $"<a href=\"{href}\">{linkText}</a>" : linkText);
                        break;
                    }
                    // Unknown elements contribute their children's inline rendering to the current
                    // paragraph.
                    default: para.Append(RenderInline(el.Children)); break;
                }
            }
            // Writes any text left after the last block or line break.
            Flush();
            return outSb.ToString();
        }
    }
}
