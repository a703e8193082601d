/*
 * Holds one client record that binds to the UI and round-trips through JSON. Each stored property
 * writes its backing field through the inherited Set. When Set reports a change, the setter also
 * raises change notifications for the display values that depend on that field. Those derived
 * values (Name, DisplayName, Initials and the labels) are marked JsonIgnore, so they are never
 * saved and are recomputed on each read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ValvoVio.Models
{
    /// <summary>Velden die je samen invult; afgeleide eigenschappen voor de weergave.</summary>
    public sealed class Client : ObservableObject
    {
        /// <summary>
        /// A new Guid is generated whenever a Client is constructed. Deserialization replaces it
        /// with the stored "id", so a record saved without an id gets a different one on every
        /// load.
        /// </summary>
        [JsonPropertyName("id")]
        public System.Guid Id { get; set; } = System.Guid.NewGuid();

        [JsonPropertyName("firstName")]
        public string FirstName
        {
            get => _firstName;
            // Name, DisplayName and Initials all read both name parts, so a change to either part
            // must announce all three.
            set { if (Set(ref _firstName, value)) NameChanged(); }
        }

        [JsonPropertyName("lastName")]
        public string LastName
        {
            get => _lastName;
            set { if (Set(ref _lastName, value)) NameChanged(); }
        }

        /// <summary>
        /// Both name fields start empty rather than null, so Name and Initials work on a freshly
        /// created client.
        /// </summary>
        private string _firstName = "";
        private string _lastName = "";

        private void NameChanged()
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(Initials));
        }

        [JsonPropertyName("goal")]
        public string Goal
        {
            get => _goal;
            set => Set(ref _goal, value);
        }
        private string _goal = "";

        [JsonPropertyName("notes")]
        public string Notes
        {
            get => _notes;
            set => Set(ref _notes, value);
        }
        private string _notes = "";

        /// <summary>E-mailadres voor het versturen van handouts.</summary>
        [JsonPropertyName("email")]
        public string Email
        {
            get => _email;
            set => Set(ref _email, value);
        }
        private string _email = "";

        /// <summary>Telefoonnummer.</summary>
        [JsonPropertyName("phone")]
        public string Phone
        {
            get => _phone;
            set => Set(ref _phone, value);
        }
        private string _phone = "";

        /// <summary>
        /// A plain list with no change notification, so adding or removing tags raises no property
        /// event.
        /// </summary>
        [JsonPropertyName("tags")]
        public List<string> Tags { get; set; } = new();

        /// <summary>Visuele kleur als hex (`#RRGGBB`). `null` = automatisch uit het palet.</summary>
        [JsonPropertyName("colorHex")]
        public string? ColorHex
        {
            get => _colorHex;
            set => Set(ref _colorHex, value);
        }
        /// <summary>
        /// Left null unless a colour is chosen. ClientsJson writes with WhenWritingNull, so a null
        /// colour is omitted from the file.
        /// </summary>
        private string? _colorHex;

        /// <summary>Waar de cliënt in het traject zit — vrij te kiezen en aan te passen.</summary>
        [JsonPropertyName("trajectoryStatus")]
        public ClientTrajectoryStatus TrajectoryStatus
        {
            get => _trajectoryStatus;
            // TrajectoryStatusLabel is computed from this value, so it is announced only when the
            // status actually changes.
            set { if (Set(ref _trajectoryStatus, value)) OnPropertyChanged(nameof(TrajectoryStatusLabel)); }
        }
        private ClientTrajectoryStatus _trajectoryStatus;

        /// <summary>Volgende focus, verwoord als een vraag ("Slaap-intake plannen?").</summary>
        [JsonPropertyName("nextFocus")]
        public string NextFocus
        {
            get => _nextFocus;
            set => Set(ref _nextFocus, value);
        }
        private string _nextFocus = "";

        /// <summary>Aanspreekvorm: false = je/jij (informeel), true = u (formeel).</summary>
        [JsonPropertyName("formalAddress")]
        public bool FormalAddress
        {
            get => _formalAddress;
            // AanspreekvormLabel is recomputed from this flag: true shows "U", false shows "Je /
            // jij".
            set { if (Set(ref _formalAddress, value)) OnPropertyChanged(nameof(AanspreekvormLabel)); }
        }
        private bool _formalAddress;

        /// <summary>Voornaamwoord voor templates ({hij/zij/hen} etc.).</summary>
        [JsonPropertyName("pronoun")]
        public ClientPronoun Pronoun
        {
            get => _pronoun;
            set { if (Set(ref _pronoun, value)) OnPropertyChanged(nameof(PronounLabel)); }
        }
        /// <summary>
        /// Defaults to Neutral, which stays in place when the JSON has no "pronoun" property.
        /// </summary>
        private ClientPronoun _pronoun = ClientPronoun.Neutral;

        /// <summary>Voor- en achternaam, voor zover ze niet leeg zijn.</summary>
        [JsonIgnore]
        public string Name => string.Join(" ", new[] { FirstName, LastName }.Where(s => !string.IsNullOrEmpty(s)));

        /// <summary>Naam als die er is, anders een neutrale placeholder.</summary>
        [JsonIgnore]
        public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "Naamloze cliënt" : Name;

        [JsonIgnore]
        public string AanspreekvormLabel => FormalAddress ? "U" : "Je / jij";

        [JsonIgnore]
        public string PronounLabel => ClientPronounExtensions.PickerLabel(Pronoun);

        [JsonIgnore]
        public string TrajectoryStatusLabel => TrajectoryStatus.Label();

        /// <summary>
        /// Takes the first character of each name part, not of each word. For example "anna" and
        /// "de vries" give "AD", a last name "Bakker" alone gives "B", and two empty parts give
        /// "?".
        /// </summary>
        [JsonIgnore]
        public string Initials
        {
            get
            {
                string firstLetter = FirstName.Length > 0 ? FirstName[0].ToString() : "";
                string lastLetter = LastName.Length > 0 ? LastName[0].ToString() : "";
                string initials = firstLetter + lastLetter;
                return string.IsNullOrEmpty(initials) ? "?" : initials.ToUpperInvariant();
            }
        }

        /// <summary>
        /// Set to local time at construction. A stored record keeps its saved value, but one
        /// without "createdAt" gets the time it was loaded.
        /// </summary>
        [JsonPropertyName("createdAt")]
        public System.DateTime CreatedAt { get; set; } = System.DateTime.Now;
    }
}
