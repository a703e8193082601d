/*
 * Plain-text search over procedure steps: HTML is reduced to text before comparing, and a step
 * matches on its name, its text, or any substep's name or description.
 */
using System.Text.RegularExpressions;

namespace ValvoVio.Models;

/// <summary>
/// Zoek-helpers voor procedure en naslag.
/// Zoeken is plat-tekst: HTML wordt eerst tot platte tekst herleid.
/// </summary>
public static class SearchHelpers
{
    /// <summary>HTML tot plat zoekbare tekst via een regex-strip.</summary>
    public static string HtmlStripped(this string s) =>
        Regex.Replace(s, "<[^>]+>", " ")
             .Replace("&nbsp;", " ")
             .Replace("&amp;", "&")
             .Replace("&lt;", "<")
             .Replace("&gt;", ">");

    /// <summary>True als de stap (naam, platgeslagen lopende tekst of een substap)
    /// de zoekterm bevat, hoofdletterongevoelig.</summary>
    public static bool Matches(this Step step, string query)
    {
        var q = query.Trim();
        if (q.Length == 0) return true;
        if (step.Name.Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
        // Tags become spaces so words split by markup stay apart: "<b>Rust</b>ig" becomes " Rust
        // ig" and no longer matches "Rustig".
        if (step.Text.HtmlStripped().Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
        // Substep descriptions are stripped the same way; substep names are compared as they are.
        return step.Substeps.Any(s =>
            s.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            s.Description.HtmlStripped().Contains(q, StringComparison.OrdinalIgnoreCase));
    }
}
