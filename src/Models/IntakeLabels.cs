/*
 * Extension methods give Dutch display labels for the intake enums and decide whether a question
 * type gets a separate comment field. Text question types get none, because their answer is
 * already free text. An unlisted question type falls back to its enum name, and every status other
 * than Draft shows as completed.
 */
namespace ValvoVio.Models
{
    /// <summary>Nederlandse labels voor de intake-enums.</summary>
    public static class IntakeLabels
    {
        public static string Label(this IntakeQuestionType type) => type switch
        {
            IntakeQuestionType.ShortText => "Korte tekst",
            IntakeQuestionType.LongText => "Lange tekst",
            IntakeQuestionType.YesNo => "Ja / nee",
            IntakeQuestionType.SingleChoice => "Enkele keuze",
            IntakeQuestionType.Number => "Getal",
            IntakeQuestionType.Scale => "Schaal 0–10",
            IntakeQuestionType.Date => "Datum",
            _ => type.ToString(),
        };

        public static string Label(this IntakeStatus status) => status switch
        {
            IntakeStatus.Draft => "Concept",
            _ => "Afgerond",
        };

        /// <summary>Open opmerking bij de vraag, los van het antwoord (niet bij tekstvelden: dat IS het antwoord).</summary>
        public static bool AllowsComment(this IntakeQuestionType type) =>
            type != IntakeQuestionType.ShortText && type != IntakeQuestionType.LongText;
    }
}
