/*
 * Holds the Dutch explanation of the 0–10 distress score and the states a therapy session can
 * take.
 */
namespace ValvoVio.Models;

/// <summary>
/// Spanningsscore: de mate van spanning, angst of ongemak die de cliënt zélf
/// ervaart, op een schaal van 0 tot 10 (in de vakliteratuur ook wel SUD —
/// Subjective Units of Distress).
/// </summary>
public static class SudInfo
{
    /// <summary>
    /// Blank lines split the text into the definition, the two scale ends and when to record Begin
    /// and End.
    /// </summary>
    public const string Explanation =
        "De spanningsscore (in de vakliteratuur ook wel SUD — Subjective Units of Distress) is de mate van spanning, angst of ongemak die de cliënt zélf ervaart, op een schaal van 0 tot 10.\n\n" +
        "0 = volledig ontspannen, geen spanning\n" +
        "10 = de ergst denkbare spanning\n\n" +
        "Noteer de score aan het begin (Begin) en het einde (Eind) van een sessie. Over meerdere sessies laat de grafiek de voortgang zien.";
}

public enum TherapySessionStatus
{
    Draft,
    Prepared,
    InProgress,
    Completed,
    Cancelled,
}
