/*
 * Fills client details into handout HTML. Apply runs a fixed list of ordinal string replacements
 * for lower-case, capitalised and short token forms; free-text values are HTML-escaped first.
 * Legacy X placeholders, raw or already escaped, then receive the escaped first name. MenuTokens
 * only lists the lower-case tokens for the menu; the capitalised and short forms are accepted by
 * Apply without being offered there.
 */
using System.Text.Json.Serialization;

namespace ValvoVio.Models
{
    /// <summary>De velden die bij een cliënt horen, gebruikt bij het personaliseren van handouts.</summary>
    public sealed class Personalization
    {
        [JsonPropertyName("firstName")]
        public string FirstName { get; init; } = "";

        [JsonPropertyName("lastName")]
        public string LastName { get; init; } = "";

        [JsonPropertyName("goal")]
        public string Goal { get; init; } = "";

        /// <summary>true = formele aanspreekvorm (u).</summary>
        [JsonPropertyName("formal")]
        public bool Formal { get; init; }

        /// <summary>Voornaamwoord van de cliënt voor templates ({hij/zij/hen} etc.).</summary>
        [JsonPropertyName("pronoun")]
        public ClientPronoun Pronoun { get; init; } = ClientPronoun.Neutral;

        /// <summary>Tokens voor het "Personaliseren"-menu, in de goede volgorde.</summary>
        public static readonly (string Label, string Token)[] MenuTokens = new (string, string)[]
        {
            ("Voornaam", "{voornaam}"),
            ("Achternaam", "{achternaam}"),
            ("Doel", "{doel}"),
            ("Aanspreekvorm", "{je/u}"),
            ("Aanspreekvorm (nadruk)", "{jij/u}"),
            ("Voornaamwoord (onderwerp)", "{hij/zij/hen}"),
            ("Voornaamwoord (lijdend)", "{hem/haar/hen}"),
            ("Voornaamwoord (bezittelijk)", "{zijn/haar/hun}"),
        };

        /// <summary>Vervangt tokens in ruwe HTML. Waarden komen uit vrije invoer, dus ze worden eerst geëscaped.</summary>
        public string Apply(string html)
        {
            // Formal address uses "u" for both the plain and the emphatic form, while informal
            // address distinguishes "je" from "jij".
            string aanspreek = Formal ? "u" : "je";
            string aanspreekEmph = Formal ? "u" : "jij";
            // Each capitalised token maps to its value passed through Cap. For example, with
            // informal address "{Jij/u}" becomes "Jij" and with formal address it becomes "U".
            // Pronoun values come from the ClientPronoun extension methods and are not escaped.
            var pairs = new (string Token, string Value)[]
            {
                ("{voornaam}", Esc(FirstName)),
                ("{achternaam}", Esc(LastName)),
                ("{doel}", Esc(Goal)),
                ("{je/u}", aanspreek),
                ("{Je/u}", Cap(aanspreek)),
                ("{jij/u}", aanspreekEmph),
                ("{Jij/u}", Cap(aanspreekEmph)),
                ("{hij/zij/hen}", Pronoun.Subject()),
                ("{Hij/zij/hen}", Cap(Pronoun.Subject())),
                ("{hem/haar/hen}", Pronoun.ObjectForm()),
                ("{Hem/haar/hen}", Cap(Pronoun.ObjectForm())),
                ("{zijn/haar/hun}", Pronoun.Possessive()),
                ("{Zijn/haar/hun}", Cap(Pronoun.Possessive())),
                ("{je}", aanspreek),
                ("{Je}", Cap(aanspreek)),
                ("{jij}", aanspreekEmph),
                ("{Jij}", Cap(aanspreekEmph)),
                ("{hij}", Pronoun.Subject()),
                ("{Hij}", Cap(Pronoun.Subject())),
                ("{hem}", Pronoun.ObjectForm()),
                ("{Hem}", Cap(Pronoun.ObjectForm())),
                ("{zijn}", Pronoun.Possessive()),
                ("{Zijn}", Cap(Pronoun.Possessive())),
            };
            // string.Replace is ordinal and case-sensitive, so only the exact spellings listed
            // here are replaced; "{VOORNAAM}" stays as it is.
            foreach (var (token, value) in pairs)
                html = html.Replace(token, value);

            // De oude `<X>`-placeholders blijven werken; daarvoor in de plaats de voornaam.
            string escapedFirstName = Esc(FirstName);
            // When the first name is empty, the legacy placeholders stay visible instead of
            // disappearing from the handout.
            if (escapedFirstName.Length > 0)
            {
                // Both the escaped and the raw spellings are covered, because the placeholder may
                // appear as escaped text or as a literal tag-like string. For example, "Hallo
                // &lt;X&gt;" with the first name "Eva" becomes "Hallo Eva".
                foreach (var literal in new[] { "&lt;X&gt;", "&lt;x&gt;", "<X>", "<x>" })
                    html = html.Replace(literal, escapedFirstName);
            }
            return html;
        }

        /// <summary>
        /// The value is trimmed, then "&amp;" is escaped first so that the entities added
        /// afterwards are not escaped a second time. For example, " Tom &amp; &lt;Jo&gt; " becomes
        /// "Tom &amp;amp; &amp;lt;Jo&amp;gt;".
        /// </summary>
        private static string Esc(string raw) => raw.Trim()
            .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        /// <summary>
        /// Upper-cases only the first character, so "je" becomes "Je". An empty string is returned
        /// unchanged.
        /// </summary>
        private static string Cap(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s.Substring(1);
    }
}
