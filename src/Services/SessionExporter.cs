/*
 * Writes a therapy session to a standalone HTML file. Export first works out which optional parts
 * exist (report, run note, notes, recording). It asks the user to choose among them only when at
 * least one exists, then asks for a target path; cancelling either dialog ends the export with
 * nothing written. BuildExportHtml wraps the store-generated body with the chosen sections, and
 * SessionReportHtml renders the report section. A chosen recording is copied beside the HTML file
 * and referenced by its bare file name, so the two files must stay in the same folder.
 */
using System.Globalization;
using System.IO;
using System.Text;
using ValvoVio.Models;
using ValvoVio.Views;

namespace ValvoVio.Services;

public static class SessionExporter
{
    public static void Export(TherapySession session, AppStore store, System.Windows.Window owner)
    {
        var audioPath = RecordingService.PathFor(session.Id);
        bool audioExists = File.Exists(audioPath);
        bool hasRunNote = !string.IsNullOrWhiteSpace(session.RunNote);
        bool hasNotes = !string.IsNullOrWhiteSpace(session.Notes);
        // The report counts as present when its own fields have content or when any step
        // annotation exists, because the annotations are rendered inside the report section.
        bool hasReport = session.Report.HasContent || session.OrderedStepAnnotations.Any();

        // The defaults equal availability. They only take effect when no optional part exists, and
        // then every flag stays false and no options dialog is shown.
        bool includeReport = hasReport;
        bool includeRunNote = hasRunNote;
        bool includeNotes = hasNotes;
        bool includeAudio = audioExists;
        if (hasReport || hasRunNote || hasNotes || audioExists)
        {
            var options = new SessionExportWindow(hasReport, hasRunNote, hasNotes, audioExists) { Owner = owner };
            // Anything other than an explicit OK aborts before the save dialog opens, including
            // the null returned when the window is just closed.
            if (options.ShowDialog() != true) return;
            includeReport = options.IncludeReport;
            includeRunNote = options.IncludeRunNote;
            includeNotes = options.IncludeNotes;
            includeAudio = options.IncludeAudio;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Sessie exporteren",
            FileName = (string.IsNullOrWhiteSpace(session.Name) ? "Sessie" : session.Name) + ".html",
            Filter = "HTML-bestand (*.html)|*.html",
            DefaultExt = ".html",
        };
        if (dialog.ShowDialog(owner) != true) return;

        try
        {
            // The recording goes next to the HTML file with the same base name; a chosen
            // Sessie.html gives Sessie.wav in that folder.
            var audioDestination = Path.ChangeExtension(dialog.FileName, ".wav");
            // Rechecking audioExists keeps the name null when the recording file is absent, so no
            // audio tag is written and no copy is made.
            var audioFileName = includeAudio && audioExists ? Path.GetFileName(audioDestination) : null;
            var content = BuildExportHtml(session, store.GenerateSessionHtml(session),
                includeReport, includeRunNote, includeNotes, audioFileName);
            // The HTML is written before the copy, so a failing copy still leaves the page behind.
            // The copy overwrites an existing .wav at the destination.
            File.WriteAllText(dialog.FileName, content);
            if (audioFileName is not null) File.Copy(audioPath, audioDestination, true);
        }
        catch (Exception ex)
        {
            // Any failure from building, writing or copying is reported to the user in a message
            // box instead of propagating to the caller.
            System.Windows.MessageBox.Show(owner, ex.Message, "Exporteren mislukt",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Appends the chosen sections after the store-generated body in a fixed order: report, run
    /// note, notes, audio. A chosen run note and notes go inside the report when it is chosen too,
    /// so each shows once. Run note and notes are skipped when blank, even if they were selected.
    /// </summary>
    private static string BuildExportHtml(TherapySession session, string body,
        bool includeReport, bool includeRunNote, bool includeNotes, string? audioFileName)
    {
        var title = string.IsNullOrWhiteSpace(session.Name) ? "Sessie" : session.Name;
        var content = new StringBuilder(body);

        if (includeReport) SessionReportHtml.AppendSection(content, session, includeRunNote, includeNotes);

        if (includeRunNote && !includeReport && !string.IsNullOrWhiteSpace(session.RunNote))
            content.Append($"<h2>Aantekeningen</h2><p>{NotesToHtml(session.RunNote)}</p>");
        if (includeNotes && !includeReport && !string.IsNullOrWhiteSpace(session.Notes))
            content.Append($"<h2>Sessienotities</h2><p>{NotesToHtml(session.Notes)}</p>");
        if (!string.IsNullOrEmpty(audioFileName))
            content.Append($"<h2>Audio</h2><audio controls src=\"{audioFileName}\"></audio>");

        // The $$ raw string keeps single braces literal, so the CSS rules need no escaping and
        // only {{...}} is interpolated. The session-report, meta and score rules style the markup
        // that SessionReportHtml produces.
        return $$"""
<!DOCTYPE html>
<html>
<head>
<meta charset="utf-8">
<title>{{title}}</title>
<style>
  body { font-family: 'Segoe UI', sans-serif; font-size: 16px; line-height: 1.6;
         max-width: 720px; margin: 40px auto; padding: 0 20px; color: #1c1c1e; }
  h2 { font-size: 19px; margin-top: 28px; }
  h3 { font-size: 16px; margin-top: 16px; }
  .session-report { border-top: 2px solid #D1D5DB; margin-top: 38px; padding-top: 12px; }
  .session-report h1 { font-size: 24px; margin: 0 0 12px; }
  .session-report .meta { color: #666; margin-bottom: 18px; }
  .session-report .score { display: inline-block; margin-right: 24px; }
  ul, ol { padding-left: 1.4em; }
  audio { width: 100%; margin-top: 8px; }
</style>
</head>
<body>{{content}}</body>
</html>
""";
    }

    /// <summary>
    /// The ampersand is replaced first; otherwise the &amp; in a produced &amp;lt; would be escaped
    /// again into &amp;amp;lt;.
    /// </summary>
    private static string Escape(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// CRLF is collapsed to LF before LF becomes &lt;br&gt;, so "a\r\nb" yields a&lt;br&gt;b with
    /// no stray carriage return. The text is not trimmed here.
    /// </summary>
    private static string NotesToHtml(string s)
        => Escape(s).Replace("\r\n", "\n").Replace("\n", "<br>");
}

/// <summary>
/// Renders the session report as one section element, appended to a StringBuilder that the caller
/// owns.
/// </summary>
public static class SessionReportHtml
{
    /// <summary>
    /// The heading and the meta line are always written. Every other part appears only when it has
    /// content: SUD scores when either score is set, each text field when it is not blank (notes and
    /// run note only when included), and the techniques and annotation lists when they have entries.
    /// </summary>
    public static void AppendSection(StringBuilder html, TherapySession session, bool includeRunNote, bool includeNotes)
    {
        var report = session.Report;
        html.Append("<section class=\"session-report\"><h1>Sessieverslag</h1>");

        var client = string.IsNullOrWhiteSpace(session.Client) ? "Niet gekoppeld" : session.Client!;
        // Uses the nl-NL culture, so the date shows the day, the full Dutch month name, the year
        // and a 24-hour time. A session without a client shows "Niet gekoppeld".
        html.Append($"<div class=\"meta\"><strong>{Escape(session.Name)}</strong><br>" +
            $"{Escape(client)} · {Escape(session.CreatedAt.ToString("d MMMM yyyy, HH:mm", CultureInfo.GetCultureInfo("nl-NL")))}</div>");

        if (session.SudStart.HasValue || session.SudEnd.HasValue)
        {
            html.Append("<h2>SUD-score</h2><p>");
            // Each score is written on its own, so a session with only a start value shows just
            // "Begin".
            if (session.SudStart is { } start) html.Append($"<span class=\"score\"><strong>Begin:</strong> {start}</span>");
            if (session.SudEnd is { } end) html.Append($"<span class=\"score\"><strong>Eind:</strong> {end}</span>");
            html.Append("</p>");
        }

        AddText(html, "Doel van de sessie", report.Goal);

        // A null technique list is treated as empty. Blank entries are dropped, and the entries
        // that remain are trimmed.
        var steps = (report.Techniques ?? new()).Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
        if (steps.Count > 0)
        {
            html.Append("<h2>Toegepaste stappen en technieken</h2><ul>");
            foreach (var step in steps) html.Append($"<li>{Escape(step.Trim())}</li>");
            html.Append("</ul>");
        }

        AddText(html, "Observaties", report.Observations);
        AddText(html, "Reacties van de cliënt", report.ClientResponses);
        AddText(html, "Inzichten en veranderingen", report.Insights);
        AddText(html, "Resultaat", report.Result);
        AddText(html, "Afspraken", report.Agreements);
        AddText(html, "Volgend aandachtspunt", report.NextFocus);
        if (includeNotes) AddText(html, "Vrije notities", session.Notes);
        if (includeRunNote) AddText(html, "Aantekeningen tijdens de sessie", session.RunNote);

        var annotations = session.OrderedStepAnnotations.ToList();
        if (annotations.Count > 0)
        {
            html.Append("<h2>Markeringen tijdens de sessie</h2><ul>");
            foreach (var item in annotations)
            {
                html.Append("<li>");
                // Marked annotations get a bold prefix before the step name. A note that is not
                // blank follows on a new line.
                if (item.IsMarked) html.Append("<strong>Gemarkeerd</strong> · ");
                html.Append($"<strong>{Escape(session.AnnotationStepName(item))}</strong>");
                if (!string.IsNullOrWhiteSpace(item.Note)) html.Append($"<br>{Lines(item.Note)}");
                html.Append("</li>");
            }
            html.Append("</ul>");
        }

        html.Append("</section>");
    }

    private static void AddText(StringBuilder html, string title, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        html.Append($"<h2>{Escape(title)}</h2><p>{Lines(value)}</p>");
    }

    /// <summary>
    /// Trims before escaping, then turns CRLF or LF line breaks into &lt;br&gt;.
    /// </summary>
    private static string Lines(string value) => Escape(value.Trim()).Replace("\r\n", "\n").Replace("\n", "<br>");
    /// <summary>
    /// Unlike SessionExporter.Escape, this version also turns double quotes into &amp;quot;.
    /// </summary>
    private static string Escape(string value) => value.Replace("&", "&amp;").Replace("<", "&lt;")
        .Replace(">", "&gt;").Replace("\"", "&quot;");
}
