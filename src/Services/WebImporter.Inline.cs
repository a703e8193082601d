/*
 * The inline half of WebImporter: the HTML of one element's content, used by Walk for paragraphs,
 * headings and quotes and by ListHtml for list items. Text is escaped with runs of white space
 * collapsed, b/i/u come from the Inline tag map, images go through ImgHtml and any other element
 * is descended into. Nested lists are left to ListHtml, which renders them after the item text.
 */
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp.Dom;

namespace ValvoVio.Services;

public static partial class WebImporter
{
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    private static string InlineHtml(IElement element)
    {
        var sb = new StringBuilder();
        foreach (var child in element.ChildNodes)
        {
            if (child.NodeType == NodeType.Text)
            {
                sb.Append(Esc(Spaces.Replace(child.TextContent, " ")));
                continue;
            }
            if (child is not IElement el) continue;
            switch (el.TagName)
            {
                case "UL": case "OL":
                    continue;
                case "BR":
                    sb.Append("<br>");
                    continue;
                case "IMG":
                    sb.Append(ImgHtml(el));
                    continue;
            }
            var inner = InlineHtml(el);
            // An empty b/i/u pair is dropped rather than written as bare tags.
            if (Inline.TryGetValue(el.TagName, out var tag))
            {
                if (inner.Trim().Length != 0) sb.Append('<').Append(tag).Append('>').Append(inner).Append("</").Append(tag).Append('>');
            }
            else sb.Append(inner);
        }
        return sb.ToString();
    }
}
