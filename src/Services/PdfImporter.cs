/*
 * Turns PDF bytes into a book of chapters. Parse opens the document, and ExtractSegments walks
 * each page, building reading-order lines from letters (BuildLines, BuildLine, CollapseLeaders)
 * and weaving in filtered images by height. Two whole-document statistics, the full-line length
 * threshold and the dominant glyph size, then steer the structure pass. BuildChapters splits the
 * segment stream at headings judged against the body size, and ParagraphHtml joins each chapter's
 * lines into paragraphs, choosing a space or a <br> at every line break. Pages or images that fail
 * to load are skipped rather than aborting the import, and null comes back only when nothing
 * usable remains.
 */
using System.Text;
using System.Text.RegularExpressions;
using ValvoVio.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ValvoVio.Services;

/// <summary>
/// Parses an imported PDF straight into a naslag book, entirely locally — the PDF is
/// read on this machine and nothing is uploaded. It rebuilds line structure (PdfPig
/// returns a flat stream with no line breaks and no paragraph blocks), detects chapters
/// from short headings ("Hoofdstuk …" or upper-case lines set larger than body text, never
/// lines with dotted leaders), joins sentences over the line wrap while keeping list lines
/// apart, and turns dot-leader runs into spaces so there is no stray punctuation where a
/// dotted line used to be.
/// </summary>
public static class PdfImporter {
    /// <summary>
    /// Characters counted toward a dot leader in CollapseLeaders; a run needs four of them, so a
    /// lone bullet or a three-dot ellipsis survives.
    /// </summary>
    private static readonly HashSet<char> LeaderDots = new() { '.', '·', '•', '…' };

    private static readonly Regex ReHoofdstuk = new(@"^hoofdstuk\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// A bullet, dash or star, or a number or single letter followed by '.' or ')', then
    /// whitespace, marks a list line that IsHeading never treats as a chapter.
    /// </summary>
    private static readonly Regex ReListItem = new(@"^\s*([•·\-–—*]|\d+[.)]|[a-zA-Z][.)])\s", RegexOptions.Compiled);
    /// <summary>
    /// Matches a line of only one to four digits, optionally flanked by dashes and spaces, such as
    /// "- 12 -"; such lines are dropped during extraction.
    /// </summary>
    private static readonly Regex RePageNum = new(@"^[\-–—\s]*\d{1,4}[\-–—\s]*$", RegexOptions.Compiled);
    /// <summary>
    /// Joiner's list test on the following line; unlike ReListItem it takes only lower-case letter
    /// markers, so a wrapped sentence starting with "A. " can still be joined.
    /// </summary>
    private static readonly Regex ReNextLineListItem = new(@"^\s*(\d+[.)]|[a-z][.)]|[\-–—•·*])\s", RegexOptions.Compiled);
    private static readonly Regex ReNumberOnly = new(@"^\d+$", RegexOptions.Compiled);
    /// <summary>
    /// A line ending in sentence punctuation, optionally followed by one closing quote, bracket or
    /// parenthesis, counts as finished, so the next line starts after a &lt;br&gt;.
    /// </summary>
    private static readonly Regex ReSentEnd = new(@"[.!?:;][""'”’)\]]?$", RegexOptions.Compiled);

    /// <summary>
    /// One output character with the bold/italic state of its glyph; inserted spaces and leader
    /// replacements always carry no style.
    /// </summary>
    private readonly record struct Cell(char Ch, bool Bold, bool Italic);

    /// <summary>
    /// One reading-order line or one image; Text drives the structure decisions and Html is what
    /// ends up in the book.
    /// </summary>
    private sealed class Segment {
        public string Text = "";           // plain text of the line, for structure decisions
        public string Html = "";           // escaped line with bold restored
        public bool HadLeaders;            // had a dotted leader (then not a heading)
        public bool AllBold;               // whole line set bold
        public double Size;                // glyph size, for the body-size estimate
        public double Y = double.MinValue; // baseline height of content; MinValue = inline anywhere
        public bool IsImage;               // this segment is an embedded image, not text
    }

    /// <summary>Parses PDF bytes into a three-level naslag book (book → chapters → one topic).</summary>
    public static NaslagBook? Parse(byte[] bytes, string bookName) {
        // The document is disposed when Parse returns, so extraction must finish first; segments
        // hold only strings and numbers.
        using var doc = PdfDocument.Open(bytes);
        var segs = ExtractSegments(doc);
        // Image segments have non-empty Html, so a PDF with pictures but no text still proceeds;
        // only a document with neither returns null here.
        if (!segs.Any(s => s.Html.Length > 0)) return null;
        // Both statistics cover the whole book, so a short chapter is judged against the
        // document's typical lines.
        int fullLen = FullLineThreshold(segs);
        double body = BodyFontSize(segs);
        var chapters = BuildChapters(segs, fullLen, body);
        // Empty when every buffer produced no HTML, for instance when all text consisted of
        // headings.
        if (chapters.Count == 0) return null;
        var book = new NaslagBook { Name = bookName };
        foreach (var c in chapters) book.Chapters.Add(c);
        return book;
    }

    /// <summary>Every page's text as lines with a bold/leader flag, in page and reading order.</summary>
    private static List<Segment> ExtractSegments(PdfDocument doc) {
        var segs = new List<Segment>();
        for (int i = 1; i <= doc.NumberOfPages; i++) {
            Page page;
            // Pages are numbered from 1; a page that cannot be loaded is skipped.
            try { page = doc.GetPage(i); } catch { continue; }
            try {
                double pageH = page.Height;
                // Within a page, text and images are merged in reading order (top to
                // bottom), under the spans of lines they belong next to.
                var pageSegs = new List<Segment>();
                foreach (var (row, size, topY) in BuildLines(page)) {
                    var line = BuildLine(row, size, topY);
                    // Blank lines are kept with empty Text and Html because ParagraphHtml uses
                    // them as paragraph ends; only page-number lines are dropped.
                    if (!IsPageNumber(line.Text)) pageSegs.Add(line);
                }
                List<Segment> images;
                // An image failure falls back to text only, while a failure anywhere else in the
                // outer try drops the whole page.
                try { images = ImageSegments(page, pageH); } catch { images = new List<Segment>(); }
                segs.AddRange(Merge(pageSegs, images));
            } catch {
                continue;
            }
        }
        return segs;
    }

    /// <summary>
    /// Embedded images on a page as image lines. Only images worth reading are
    /// kept — not tiny inline graphics, hairlines or edge decorations. JPEG data is kept
    /// as it is; other images use PdfPig's own PNG conversion, and an image that cannot be
    /// converted is skipped.
    /// </summary>
    private static List<Segment> ImageSegments(Page page, double pageH) {
        var segs = new List<Segment>();
        foreach (var img in page.GetImages()) {
            var r = img.Bounds;
            double w = r.Width, h = r.Height;
            // Images under 64 by 40 units are taken as inline graphics and dropped.
            if (w < 64 || h < 40) continue;
            double ratio = w / Math.Max(1, h);
            // An aspect ratio beyond 6:1 either way marks a strip or rule; 600 by 80 gives 7.5 and
            // is dropped. Math.Max keeps a zero height from dividing by zero.
            if (ratio > 6 || ratio < 1.0 / 6) continue;
            // A band at the very top or bottom of the page is a running header or footer,
            // not the artwork belonging under the heading that precedes it.
            double v = (r.Bottom + r.Top) / 2;
            // The vertical centre must lie in the middle 86%; on a page 842 high, a centre above
            // 783 or below 59 is dropped.
            if (v > 0.93 * pageH || v < 0.07 * pageH) continue;
            var uri = ImageDataUri(img);
            // Y is the image's top edge, comparable to the glyph-top Y that Merge reads on text
            // lines.
            if (uri != null) segs.Add(new Segment { Html = $"<img src=\"{uri}\">", IsImage = true, Y = r.Top });
        }
        return segs;
    }

    private static string? ImageDataUri(IPdfImage img) {
        try {
            var raw = img.RawBytes;
            // JPEG bytes pass through untouched — convertible PNG *would* be larger,
            // and a <img> with a JPEG data URI is the common, cheap case.
            if (raw.Length > 2 && raw[0] == 0xFF && raw[1] == 0xD8)
                return "data:image/jpeg;base64," + Convert.ToBase64String(raw);
            // Anything not starting with the JPEG marker depends on the PNG conversion; an
            // exception or failed conversion yields null, and the caller skips the image.
            if (img.TryGetPng(out var png) && png != null && png.Length > 0)
                return "data:image/png;base64," + Convert.ToBase64String(png);
        } catch { }
        return null;
    }

    /// <summary>
    /// Weaves images into the page's text segments by baseline height. Content is laid out
    /// top to bottom and PDF's y runs bottom to top, so higher y comes first: an image is
    /// inserted before the first text line whose baseline is lower than it. An image below
    /// every line goes last.
    /// </summary>
    private static List<Segment> Merge(List<Segment> text, List<Segment> images) {
        if (images.Count == 0) return text;
        // Highest images first, so one index i advances through them in step with the text lines,
        // which BuildLines already emits top to bottom.
        var imgs = images.OrderByDescending(s => s.Y).ToList();
        var result = new List<Segment>(text.Count + imgs.Count);
        int i = 0;
        foreach (var line in text) {
            if (line.Y > double.MinValue)
                while (i < imgs.Count && imgs[i].Y >= line.Y) result.Add(imgs[i++]);
            result.Add(line);
        }
        while (i < imgs.Count) result.Add(imgs[i++]);
        return result;
    }

    /// <summary>
    /// Letters grouped into reading-order lines, with each line's glyph size and top. A
    /// new line starts only when the baseline drops by more than half a point size;
    /// smaller movement — sub-scripts — stays with the surrounding line.
    /// </summary>
    private static List<(List<Cell> row, double size, double topY)> BuildLines(Page page) {
        // Letters with empty values are excluded, so they neither start lines nor affect sizes.
        var letters = page.Letters.Where(l => !string.IsNullOrEmpty(l.Value)).ToList();
        var lines = new List<(List<Cell>, double, double)>();
        if (letters.Count == 0) return lines;

        // Group into lines by baseline y, highest line first
        // (the PDF y-axis points up, so larger y is higher on the page).
        var sortedLetters = letters.OrderByDescending(l => l.StartBaseLine.Y).ToList();
        var grouped = new List<List<Letter>>();
        var current = new List<Letter>();
        double? currentY = null;
        foreach (var l in sortedLetters) {
            double y = l.StartBaseLine.Y;
            if (current.Count == 0) { current.Add(l); currentY = y; continue; }
            // The gap is measured from the line's first, highest baseline rather than the previous
            // letter, so small steps cannot chain downward; at 10 pt, a drop of 4 stays and a drop
            // of 6 starts a new line.
            if (currentY!.Value - y > 0.5 * l.PointSize) {
                grouped.Add(current);
                current = new List<Letter> { l };
                currentY = y;
            } else {
                current.Add(l);
            }
        }
        if (current.Count > 0) grouped.Add(current);

        foreach (var rowLetters in grouped) {
            // Left to right by baseline start; letters at the same height anywhere across the page
            // end up in one row.
            var ordered = rowLetters.OrderBy(l => l.StartBaseLine.X).ToList();
            var parts = new List<Cell>();
            Letter? prev = null;
            double maxSize = 0, topY = double.MinValue;
            foreach (var l in ordered) {
                // A space goes in when the horizontal gap exceeds a quarter of the previous
                // letter's point size, more than 3 units at 12 pt.
                if (prev != null && l.GlyphRectangle.Left - prev.GlyphRectangle.Right > 0.25 * prev.PointSize)
                    parts.Add(new Cell(' ', false, false));
                var (bold, italic) = FontFlags(l.FontName);
                foreach (char c in l.Value) parts.Add(new Cell(c, bold, italic));
                maxSize = Math.Max(maxSize, l.PointSize);
                // The highest glyph top becomes the line's Y that Merge compares against image
                // tops.
                topY = Math.Max(topY, l.GlyphRectangle.Top);
                prev = l;
            }
            lines.Add((parts, maxSize, topY));
        }
        return lines;
    }

    /// <summary>
    /// Whether a font name marks bold and/or italic, from weight and slant words in the
    /// name, so a styled heading carries its weight and slant into the stored HTML.
    /// </summary>
    private static (bool bold, bool italic) FontFlags(string fontName) {
        string n = (fontName ?? "").ToLowerInvariant();
        // Substring matching on the lower-cased name, so any font name containing these words
        // counts; a null name yields no style.
        bool bold = n.Contains("bold") || n.Contains("black") || n.Contains("heavy")
                    || n.Contains("semibold");
        bool italic = n.Contains("italic") || n.Contains("oblique");
        return (bold, italic);
    }

    /// <summary>
    /// One reading-order line: its plain text (leaders → spaces) plus its escaped HTML
    /// with bold/italic restored from the glyphs. The heading/leader logic uses the text.
    /// </summary>
    private static Segment BuildLine(List<Cell> cells, double size, double topY) {
        // Leaders collapse before trimming, so a leader at either end of a line disappears
        // entirely.
        var (collapsed, hadLeaders) = CollapseLeaders(cells);
        // Trim whitespace both ends.
        int start = 0, end = collapsed.Count;
        while (start < end && char.IsWhiteSpace(collapsed[start].Ch)) start++;
        while (end > start && char.IsWhiteSpace(collapsed[end - 1].Ch)) end--;
        var trimmed = collapsed.GetRange(start, end - start);
        string text = new string(trimmed.Select(x => x.Ch).ToArray());
        // A line of only whitespace or leaders keeps its size and height but has empty Text and
        // Html, which later ends a paragraph.
        if (text.Length == 0) return new Segment { HadLeaders = hadLeaders, Size = size, Y = topY };

        // HTML: each maximal run of constant (bold, italic), escaped, tagged.
        var sb = new StringBuilder();
        int k = 0;
        while (k < trimmed.Count) {
            // Each run of identical style gets one tag pair, with bold outside italic and closed
            // in reverse; bold "ab" then plain "c" gives <b>ab</b>c.
            var (_, bold, italic) = trimmed[k];
            int j = k;
            var run = new StringBuilder();
            while (j < trimmed.Count && trimmed[j].Bold == bold && trimmed[j].Italic == italic) {
                run.Append(trimmed[j].Ch);
                j++;
            }
            string openTags = "", closeTags = "";
            if (bold) { openTags += "<b>"; closeTags = "</b>" + closeTags; }
            if (italic) { openTags += "<i>"; closeTags = "</i>" + closeTags; }
            sb.Append(openTags).Append(Escape(run.ToString())).Append(closeTags);
            k = j;
        }

        // "All bold" means at least two letters and most of them bold.
        var letters = trimmed.Where(x => char.IsLetter(x.Ch)).ToList();
        int boldCount = letters.Count(x => x.Bold);
        // Only letters count, so digits and punctuation don't dilute the share; 7 bold of 10 gives
        // 0.7 and qualifies, a single bold letter never does.
        bool allBold = letters.Count >= 2 && (double)boldCount / letters.Count >= 0.7;

        return new Segment { Text = text, Html = sb.ToString(), HadLeaders = hadLeaders, AllBold = allBold, Size = size, Y = topY };
    }

    /// <summary>
    /// Collapses dot-leader runs (title····page-number) to a single space — never a wall
    /// of dots, and four in a row count as a leader even when the PDF put spaces between them.
    /// </summary>
    private static (List<Cell> cells, bool hadLeaders) CollapseLeaders(List<Cell> cells) {
        var collapsed = new List<Cell>(cells.Count);
        bool hadLeaders = false;
        int i = 0;
        while (i < cells.Count) {
            if (LeaderDots.Contains(cells[i].Ch)) {
                int j = i;
                int dots = 0;
                // Spaces between dots are swallowed too, so ". . . ." counts as four, and spaces
                // after the last dot are consumed with the run.
                while (j < cells.Count && (LeaderDots.Contains(cells[j].Ch) || cells[j].Ch == ' ')) {
                    if (LeaderDots.Contains(cells[j].Ch)) dots++;
                    j++;
                }
                // With fewer than four dots only the current character is copied, and the
                // remaining dots are rescanned on later iterations.
                if (dots >= 4) {
                    collapsed.Add(new Cell(' ', false, false));
                    hadLeaders = true;
                    i = j;
                    continue;
                }
            }
            collapsed.Add(cells[i]);
            i++;
        }
        return (collapsed, hadLeaders);
    }

    /// <summary>
    /// Recognises a chapter heading: not dot-leader stuffed, not a list line, starts with
    /// "Hoofdstuk" (case-insensitive), or — if there is no such prefix — is an upper-case
    /// line set noticeably larger than body text (i.e. a genuine header, not just upper-case).
    /// </summary>
    private static bool IsHeading(Segment s, double bodySize) {
        string t = s.Text;
        // The trimmed text must be 2 to 60 characters; leader lines, as in a table of contents,
        // are never headings.
        if (s.HadLeaders || t.Length < 2 || t.Length > 60) return false;
        if (!t.Any(char.IsLetter)) return false;
        if (ReListItem.IsMatch(t)) return false;     // a list item is never a chapter
        if (ReHoofdstuk.IsMatch(t)) return true;
        // A chapter title is short and upper-case, set noticeably larger than body text.
        return !t.Any(char.IsLower) && t.Any(char.IsUpper) && s.Size >= bodySize * 1.1;
    }

    /// <summary>
    /// Empty text is never a page number, so blank lines survive extraction.
    /// </summary>
    private static bool IsPageNumber(string t) => t.Length > 0 && RePageNum.IsMatch(t);

    /// <summary>
    /// Chapters from headings. Everything between two headings becomes the HTML of one
    /// topic in a chapter named after the preceding heading; text before the first heading
    /// goes into a chapter named "Inhoud".
    /// </summary>
    private static List<NaslagChapter> BuildChapters(List<Segment> lines, int fullLen, double bodySize) {
        var chapters = new List<NaslagChapter>();
        string? title = null;
        var buffer = new List<Segment>();

        // Each flush makes one chapter holding one topic of the same name; a heading followed by
        // nothing produces no chapter, and two chapters may share a name.
        void Flush() {
            string html = ParagraphHtml(buffer, fullLen);
            if (html.Length > 0) {
                string name = title ?? "Inhoud";
                var topic = new NaslagTopic { Name = name, Text = html };
                var chapter = new NaslagChapter { Name = name };
                chapter.Topics.Add(topic);
                chapters.Add(chapter);
            }
            buffer.Clear();
        }

        foreach (var s in lines) {
            if (IsHeading(s, bodySize)) {
                Flush();
                // The heading text itself never enters any topic HTML; it only names the chapter
                // that follows.
                title = s.Text;
            } else {
                buffer.Add(s);
            }
        }
        // Final flush emits the text after the last heading.
        Flush();
        return chapters;
    }

    /// <summary>
    /// Lines → HTML paragraphs. Consecutive prose lines form one paragraph, joined by a space
    /// or a `<br>` as <see cref="Joiner"/> decides. An empty line ends the paragraph, an image
    /// line stands alone (not part of any paragraph), and a bold line becomes its own paragraph.
    /// </summary>
    private static string ParagraphHtml(List<Segment> segs, int fullLen) {
        var html = new StringBuilder();
        var para = new List<Segment>();
        void Flush() {
            if (para.Count == 0) return;
            // Each later line is preceded by the joiner chosen from the plain texts of it and the
            // line before.
            var body = new StringBuilder(para[0].Html);
            for (int k = 1; k < para.Count; k++) {
                body.Append(Joiner(para[k - 1].Text, para[k].Text, fullLen)).Append(para[k].Html);
            }
            html.Append("<p>").Append(body).Append("</p>");
            para.Clear();
        }
        foreach (var line in segs) {
            if (line.Html.Length == 0) { Flush(); continue; }
            if (line.IsImage) {
                Flush();
                // Image HTML sits between paragraphs, never wrapped in <p>.
                html.Append(line.Html);
            } else if (line.AllBold) {
                // A bold-only line is a heading: emphasis that is its own line, so it
                // gets its own paragraph.
                Flush();
                para.Add(line);
                Flush();
            } else {
                para.Add(line);
            }
        }
        Flush();
        return html.ToString();
    }

    /// <summary>Between two lines, what reads as one sentence gets a space; anything else a break.</summary>
    private static string Joiner(string a, string b, int fullLen) {
        // Checks run in order and the first match decides; only a full-width line without a
        // sentence end, followed by a non-list, non-number line, joins with a space.
        if (ReNextLineListItem.IsMatch(b)) return "<br>";
        if (ReNumberOnly.IsMatch(b)) return "<br>";
        if (ReSentEnd.IsMatch(a)) return "<br>";
        // With threshold 50, a 42-character line stopped short of the margin, so the next line
        // starts after a <br>.
        if (a.Length < fullLen) return "<br>";
        return " ";
    }

    /// <summary>A line counts as full (ran to the right edge) when it is at least 80% as long as the 90th-percentile line length, with a minimum of 24 characters.</summary>
    private static int FullLineThreshold(List<Segment> segs) {
        // Only non-empty text lines count; images and blank lines are ignored.
        var lens = segs.Where(s => s.Text.Length > 0).Select(s => s.Text.Length).OrderBy(x => x).ToList();
        if (lens.Count == 0) return 40;
        // Picks the length at 90% of the sorted list; with 21 lengths, index (int)(20 × 0.9) = 18,
        // and if that is 70 the threshold is 56.
        int p90 = lens[(int)((lens.Count - 1) * 0.9)];
        // Never below 24, so a document of short lines still needs lines of 24 characters before
        // joining with a space.
        return Math.Max(24, (int)(p90 * 0.8));
    }

    /// <summary>The most common glyph size among lines, which is taken as the document's body text size.</summary>
    private static double BodyFontSize(List<Segment> segs) {
        var weight = new Dictionary<int, int>(); // size → letter-weight
        foreach (var s in segs) {
            if (s.Size <= 0 || s.Text.Length == 0) continue;
            // Sizes round to whole points and each line weighs by its character count, so 10.6 and
            // 11.2 both count toward 11, and a few large headings don't outweigh body text.
            int k = (int)Math.Round(s.Size);
            weight.TryGetValue(k, out int prev);
            weight[k] = prev + s.Text.Length;
        }
        // Falls back to 11 when no line has both a size and text.
        return weight.Count == 0 ? 11 : weight.OrderByDescending(kv => kv.Value).First().Key;
    }

    /// <summary>
    /// Escapes &amp;, &lt; and &gt; only; the results always land in element text, never inside an
    /// attribute.
    /// </summary>
    private static string Escape(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
