/*
 * Renders a client's record as one self-contained Dutch HTML page. The page has a profile table,
 * optional goal and note blocks, and then intakes and sessions merged into one timeline ordered by
 * creation time. Build assembles the page in a raw string, while Intake and Session render each
 * event. All three share the Row, Field and Optional helpers. Those helpers and Lines escape the
 * text they receive before turning its line breaks into <br>. FileName gives a matching file name
 * for the same client and period.
 */
using System.Globalization;
using System.Text;
using ValvoVio.Models;

namespace ValvoVio.Services;

/// <summary>Human-readable client dossier. It is deliberately a presentation snapshot, not restorable data.</summary>
public static class ClientDossierHtml
{
    private static readonly CultureInfo Dutch = CultureInfo.GetCultureInfo("nl-NL");
    private const string Empty = "<span class='empty'>Niet ingevuld</span>";

    /// <summary>
    /// Characters that are not allowed in file names become underscores, so "A/B" becomes "A_B".
    /// The start and end of the period appear as eight-digit year-month-day stamps.
    /// </summary>
    public static string FileName(Client client, DateTime start, DateTime end)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var name = new string(client.DisplayName.Select(value => invalid.Contains(value) ? '_' : value).ToArray());
        return $"Clientdossier - {name} - {start:yyyyMMdd}-{end:yyyyMMdd}.html";
    }

    public static string Build(Client client, IReadOnlyList<TherapySession> sessions, IReadOnlyList<ClientIntake> intakes,
        DateTime start, DateTime end)
    {
        // Intakes are concatenated before sessions and OrderBy is stable, so when an intake and a
        // session share a CreatedAt, the intake comes first.
        var events = intakes.Select(value => (value.CreatedAt, html: Intake(value)))
            .Concat(sessions.Select(value => (value.CreatedAt, html: Session(value))))
            .OrderBy(value => value.CreatedAt).Select(value => value.html).ToArray();
        var profile = Row("Naam", client.DisplayName) + Row("E-mail", client.Email) + Row("Telefoon", client.Phone) +
            Row("Status", client.TrajectoryStatusLabel) + Row("Aanspreekvorm", client.AanspreekvormLabel) +
            Row("Voornaamwoord", client.PronounLabel) + Row("Aangemaakt", DateTimeText(client.CreatedAt)) +
            Row("Labels", string.Join(", ", client.Tags));
        // The triple-dollar raw string keeps single and double braces literal for the CSS, so only
        // {{{…}}} is interpolated. The counts read "1 intake", "2 intakes" or "0 sessies".
        return $$$"""
<!doctype html><html><head><meta charset="utf-8"><title>Cliëntdossier</title><style>
body{font-family:-apple-system,"Segoe UI",Arial,sans-serif;max-width:820px;margin:40px auto;padding:0 24px;line-height:1.5;color:#1c1c1e;font-size:15px}h1{font-size:28px;margin-bottom:3px}h2{font-size:21px;margin-top:30px;border-bottom:1px solid #aaa;padding-bottom:6px}h3{font-size:18px;margin-bottom:3px}h4{font-size:15px;margin:14px 0 4px}.meta{color:#666;margin-bottom:18px}.summary{background:#f1f2f4;padding:10px 13px;border-radius:7px}.event{margin:0 0 26px}.event-head,.question,.field,.annotation{break-inside:avoid;page-break-inside:avoid}.question,.field,.annotation{margin:9px 0}.label,.prompt{font-weight:600}.comment{color:#555;margin-top:2px}.empty{color:#777;font-style:italic}table{border-collapse:collapse;width:100%;margin-bottom:12px}td{vertical-align:top;padding:4px 0;border-bottom:1px solid #eee}td:first-child{width:31%;font-weight:600;color:#555}.pill{border:1px solid #aaa;border-radius:9px;padding:1px 6px;font-size:12px}.note{font-size:12px;color:#777;margin-top:30px}@media print{body{margin:0;max-width:none}.event-head,.question,.field,.annotation{break-inside:avoid}}
</style></head><body><h1>Cliëntdossier</h1>
<div class="meta">{{{Escape(client.DisplayName)}}} · periode {{{DateText(start)}}} t/m {{{DateText(end)}}} · gemaakt op {{{DateTimeText(DateTime.Now)}}}</div>
<div class="summary"><strong>Overzicht:</strong> {{{intakes.Count}}} intake{{{(intakes.Count == 1 ? "" : "s")}}} en {{{sessions.Count}}} sessie{{{(sessions.Count == 1 ? "" : "s")}}} binnen de gekozen periode.</div>
<h2>Cliëntgegevens</h2><table>{{{profile}}}</table>{{{Optional("Doel", client.Goal)}}}{{{Optional("Volgende focus", client.NextFocus)}}}{{{Optional("Cliëntnotities", client.Notes)}}}
<h2>Traject</h2>{{{(events.Length == 0 ? "<p class='empty'>Geen intakes of sessies binnen deze periode.</p>" : string.Concat(events))}}}
<div class="note">Audio-opnames maken geen deel uit van dit document. Indien geselecteerd zijn ze als afzonderlijke bestanden in een map naast het dossier opgeslagen.</div>
</body></html>
""";
    }

    private static string Intake(ClientIntake intake)
    {
        var sections = new StringBuilder();
        foreach (var section in intake.Sections)
        {
            sections.Append($"<h4>{Escape(string.IsNullOrWhiteSpace(section.Title) ? "Intakevragen" : section.Title)}</h4>");
            foreach (var question in section.Questions)
            {
                var raw = intake.ValueFor(question.Id).Trim();
                // Empty answers show the placeholder. Yes/no questions map the stored "yes" and
                // "no" to Ja and Nee and show any other value escaped, without line breaks. Other
                // question types keep their line breaks through Lines.
                var value = raw.Length == 0 ? Empty : question.Type == IntakeQuestionType.YesNo ? raw == "yes" ? "Ja" : raw == "no" ? "Nee" : Escape(raw) : Lines(raw);
                var comment = intake.CommentFor(question.Id).Trim();
                sections.Append($"<div class='question'><div class='prompt'>{Escape(string.IsNullOrWhiteSpace(question.Prompt) ? "Vraag" : question.Prompt)}</div><div>{value}</div>");
                if (comment.Length > 0) sections.Append($"<div class='comment'><strong>Opmerking:</strong> {Lines(comment)}</div>");
                sections.Append("</div>");
            }
        }
        return $"<div class='event'><div class='event-head'><h3>Intake · {Escape(intake.DisplayName)}</h3><div class='meta'>{DateTimeText(intake.CreatedAt)} · {intake.StatusLabel} · {intake.AnsweredCount} van {intake.QuestionCount} beantwoord</div></div>{sections}{Optional("Aanvullende intakenotities", intake.Notes)}</div>";
    }

    private static string Session(TherapySession session)
    {
        // With both scores the change is end minus start, so begin 7 and end 3 give "verschil -4".
        // With only one score, the other is reported as not filled in.
        var scores = session.SudStart is { } start && session.SudEnd is { } end ? $"Begin {start} / 10 · einde {end} / 10 · verschil {end - start}" : session.SudStart is { } only ? $"Begin {only} / 10 · eindscore niet ingevuld" : session.SudEnd is { } score ? $"Beginscore niet ingevuld · einde {score} / 10" : "Niet ingevuld";
        var report = session.Report;
        var structured = Field("Hulpvraag / doel", report.Goal) + Field("Gebruikte technieken", string.Join(", ", report.Techniques ?? [])) +
            Field("Observaties", report.Observations) + Field("Reacties van de cliënt", report.ClientResponses) + Field("Inzichten", report.Insights) +
            Field("Resultaat", report.Result) + Field("Afspraken", report.Agreements) + Field("Volgende focus", report.NextFocus);
        // Steps come from the session snapshot in its order, keeping only selected steps whose
        // name is not blank.
        var selected = string.Join(", ", session.SnapshotSteps.Where(value => session.IsStepSelected(value.Id)).Select(value => value.Name).Where(value => !string.IsNullOrWhiteSpace(value)));
        // Missing timestamps and an empty duration become null and are filtered out, so only the
        // known lifecycle parts are joined with " · ".
        var status = string.Join(" · ", new[] {
            session.StartedAt is { } started ? "Gestart: " + DateTimeText(started) : null,
            session.CompletedAt is { } completed ? "Afgerond: " + DateTimeText(completed) : null,
            session.CancelledAt is { } cancelled ? "Geannuleerd: " + DateTimeText(cancelled) : null,
            Duration(session.DurationSeconds) is { Length: > 0 } duration ? "Uitvoertijd: " + duration : null
        }.Where(value => value != null)!);
        var annotations = new StringBuilder();
        foreach (var annotation in session.OrderedStepAnnotations)
        {
            annotations.Append($"<div class='annotation'><div class='label'>{Escape(session.AnnotationStepName(annotation))}");
            if (annotation.IsMarked) annotations.Append(" <span class='pill'>Gemarkeerd</span>");
            annotations.Append("</div>");
            if (!string.IsNullOrWhiteSpace(annotation.Note)) annotations.Append($"<div>{Lines(annotation.Note)}</div>");
            annotations.Append("</div>");
        }
        var title = string.IsNullOrWhiteSpace(session.Name) ? "Sessie" : session.Name;
        // The annotations heading is added only when at least one annotation was rendered.
        return $"<div class='event'><div class='event-head'><h3>Sessie · {Escape(title)}</h3><div class='meta'>{DateTimeText(session.CreatedAt)} · {session.StatusLabel}</div></div><table>{Row("SUD-scores", scores)}{Row("Levenscyclus", status)}{Row("Sessieonderdelen", selected)}</table><h4>Gestructureerd sessieverslag</h4>{structured}{Optional("Vrije sessienotities", session.Notes)}{Optional("Notities tijdens uitvoering", session.RunNote)}{(annotations.Length == 0 ? "" : $"<h4>Markeringen en stapnotities</h4>{annotations}")}</div>";
    }

    /// <summary>
    /// Row and Field always print their label and show the "Niet ingevuld" placeholder for a blank
    /// value, while Optional leaves the whole block out.
    /// </summary>
    private static string Row(string label, string value) => $"<tr><td>{Escape(label)}</td><td>{(string.IsNullOrWhiteSpace(value) ? Empty : Lines(value))}</td></tr>";
    private static string Field(string label, string value) => $"<div class='field'><div class='label'>{Escape(label)}</div><div>{(string.IsNullOrWhiteSpace(value) ? Empty : Lines(value))}</div></div>";
    private static string Optional(string label, string value) => string.IsNullOrWhiteSpace(value) ? "" : $"<div class='field'><div class='label'>{Escape(label)}</div><div>{Lines(value)}</div></div>";

    /// <summary>
    /// Rounds to whole seconds and drops the leftover seconds. For example, 3725 s gives "1 u 2
    /// min" and 45 s gives "minder dan 1 min". Anything under half a second gives an empty string,
    /// which removes the Uitvoertijd part.
    /// </summary>
    private static string Duration(double seconds)
    {
        var total = Math.Max(0, (int)Math.Round(seconds));
        if (total == 0) return "";
        var hours = total / 3600;
        var minutes = total % 3600 / 60;
        if (hours <= 0) return minutes <= 0 ? "minder dan 1 min" : $"{minutes} min";
        return $"{hours} u {minutes} min";
    }

    /// <summary>
    /// Escaping runs before the replacement so the inserted &lt;br&gt; tags stay markup. Windows
    /// line endings are normalised first, so each line break gives exactly one &lt;br&gt;.
    /// </summary>
    private static string Lines(string value) => Escape(value.Trim()).Replace("\r\n", "\n").Replace("\n", "<br>");
    private static string Escape(string value) => System.Net.WebUtility.HtmlEncode(value);
    /// <summary>
    /// The nl-NL culture gives Dutch month names, and the HH pattern in DateTimeText gives a
    /// 24-hour clock.
    /// </summary>
    private static string DateText(DateTime value) => value.ToString("d MMMM yyyy", Dutch);
    private static string DateTimeText(DateTime value) => value.ToString("d MMMM yyyy HH:mm", Dutch);
}
