/*
 * One row of a client's timeline in ClientDetailView: either a session or an intake, never both,
 * with the title and meta line the row shows.
 */
using ValvoVio.Models;

namespace ValvoVio.Views;

public sealed class ClientTimelineRow
{
    /// <summary>"session-…" or "intake-…", the tie-break when two rows share a date.</summary>
    public string Id { get; init; } = "";
    public DateTime Date { get; init; }
    public TherapySession? Session { get; init; }
    public ClientIntake? Intake { get; init; }
    public string Title { get; init; } = "";
    public string Meta { get; init; } = "";
}
