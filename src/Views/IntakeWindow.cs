/*
 * Shows one client intake as an editable form under a fixed toolbar, and writes every answer,
 * comment and note back to the store as soon as it changes. The constructor builds the toolbar and
 * then the body, and BuildBody creates one control per question through BuildQuestion. The control
 * handlers feed SetAnswer, SetComment and Save, and the _building flag mutes them while the
 * controls are being created. A RecordingService tied to the intake id drives the record, pause,
 * play and delete buttons, and its StateChanged event refreshes them through UpdateToolbar. The
 * static Export and Html methods need no open window and produce an HTML file, with an optional
 * copy of the audio beside it.
 */
using ValvoVio.Models;
using ValvoVio.Services;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace ValvoVio.Views
{
    /// <summary>
    /// Disposable because it owns the RecordingService and its event subscription. Closing the
    /// window runs Dispose through the Closed handler.
    /// </summary>
    public sealed class IntakeWindow : Window, System.IDisposable
    {
        private readonly AppStore _store;
        private readonly ClientIntake _intake;
        /// <summary>
        /// Null when the store has no client for the intake's ClientId, so the title and export
        /// fall back to placeholder names.
        /// </summary>
        private readonly Client? _client;
        private readonly RecordingService _recording;
        private readonly StackPanel _body = new StackPanel { Margin = new Thickness(20) };
        private readonly TextBlock _status = new TextBlock();
        private readonly Button _recordButton = new Button { MinWidth = 90, Height = 30 };
        private readonly Button _playButton = new Button { MinWidth = 90, Height = 30 };
        private readonly Button _pauseButton = new Button { MinWidth = 80, Height = 30 };
        private readonly Button _deleteAudioButton = new Button { Content = "Wis opname", MinWidth = 90, Height = 30 };
        private readonly Button _completeButton = new Button { MinWidth = 90, Height = 30 };
        /// <summary>
        /// True only while BuildBody runs. SetAnswer, SetComment and Save ignore any change event
        /// raised during that time, so building the controls never writes to the store.
        /// </summary>
        private bool _building;

        public IntakeWindow(AppStore store, ClientIntake intake)
        {
            _store = store;
            _intake = intake;
            // The client is looked up once here, so the title keeps the name the client had when
            // the window opened.
            _client = store.ClientById(intake.ClientId);
            _recording = new RecordingService(intake.Id, true);
            _recording.StateChanged += RecordingChanged;
            Title = $"{intake.DisplayName} – {_client?.DisplayName ?? "Cliënt"}";
            Width = 780;
            Height = 760;
            MinWidth = 620;
            MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var root = new DockPanel();
            // The toolbar is added before the ScrollViewer because a DockPanel stretches its last
            // child over the remaining space. Only the body scrolls and the toolbar stays at the
            // top.
            var toolbar = BuildToolbar();
            DockPanel.SetDock(toolbar, Dock.Top);
            root.Children.Add(toolbar);
            root.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = _body
            });
            Content = root;

            // Without edit rights the whole form and the record, pause, delete and complete
            // buttons are disabled. Export and playback stay available.
            _body.IsEnabled = store.CanEdit;
            _recordButton.IsEnabled = store.CanEdit;
            _pauseButton.IsEnabled = store.CanEdit;
            _deleteAudioButton.IsEnabled = store.CanEdit;
            _completeButton.IsEnabled = store.CanEdit;

            // Tying Dispose to Closed stops the recording service and unhooks its event whenever
            // the window closes.
            Closed += (_, _) => Dispose();
            // BuildBody must run before UpdateToolbar so the status and button labels reflect the
            // loaded intake.
            BuildBody();
            UpdateToolbar();
        }

        private UIElement BuildToolbar()
        {
            // LastChildFill is off so the action buttons, docked right and added last, keep their
            // natural width instead of filling the bar.
            var bar = new DockPanel
            {
                Background = new SolidColorBrush(Color.FromRgb(245, 245, 245)),
                Margin = new Thickness(0),
                LastChildFill = false,
            };

            var titles = new StackPanel { Margin = new Thickness(14, 8, 8, 8) };
            titles.Children.Add(new TextBlock { Text = _intake.DisplayName, FontWeight = FontWeights.SemiBold, FontSize = 16 });
            _status.Foreground = Brushes.DimGray;
            _status.FontSize = 11;
            titles.Children.Add(_status);
            DockPanel.SetDock(titles, Dock.Left);
            bar.Children.Add(titles);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right };
            var export = new Button { Content = "Exporteren…", Height = 30, Margin = new Thickness(0, 0, 6, 0) };
            // GetWindow(this) passes this window as owner, so the save dialog and the audio
            // question open over it.
            export.Click += (_, _) => Export(GetWindow(this), _store, _intake);
            _recordButton.Click += (_, _) => ToggleRecording();
            _recordButton.Margin = new Thickness(0, 0, 6, 0);
            _playButton.Click += (_, _) =>
            {
                // A single button toggles playback, and UpdateToolbar switches its caption between
                // Afspelen and Stop afspelen.
                if (_recording.IsPlaying) _recording.StopPlayback(); else _recording.StartPlayback();
            };
            _playButton.Margin = new Thickness(0, 0, 6, 0);
            _pauseButton.Click += (_, _) => _recording.TogglePauseRecording();
            _pauseButton.Margin = new Thickness(0, 0, 6, 0);
            _deleteAudioButton.Click += (_, _) =>
            {
                // Deletion happens only after an explicit Yes, and any other answer leaves the
                // recording untouched.
                if (MessageBox.Show(this, "De intake-opname permanent verwijderen?", "Opname verwijderen", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) _recording.DeleteRecording();
            };
            _deleteAudioButton.Margin = new Thickness(0, 0, 6, 0);
            _completeButton.Click += (_, _) => ToggleCompleted();
            actions.Children.Add(export);
            actions.Children.Add(_recordButton);
            actions.Children.Add(_pauseButton);
            actions.Children.Add(_playButton);
            actions.Children.Add(_deleteAudioButton);
            actions.Children.Add(_completeButton);
            DockPanel.SetDock(actions, Dock.Right);
            bar.Children.Add(actions);

            return bar;
        }

        private void BuildBody()
        {
            // Suppresses persistence while the existing controls are thrown away and recreated
            // from the model.
            _building = true;
            _body.Children.Clear();
            foreach (var section in _intake.Sections)
            {
                var panel = new StackPanel();
                if (!string.IsNullOrWhiteSpace(section.Title))
                    panel.Children.Add(new TextBlock { Text = section.Title, FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
                foreach (var question in section.Questions)
                    panel.Children.Add(BuildQuestion(question));

                _body.Children.Add(new Border
                {
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(14),
                    Margin = new Thickness(0, 0, 0, 14),
                    Child = panel
                });
            }

            _body.Children.Add(new TextBlock { Text = "Notities bij de intake", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 5) });
            var notes = new TextBox { Text = _intake.Notes, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80, Padding = new Thickness(7) };
            // Notes have no per-question wrapper, so the handler updates the model and calls Save
            // directly. Save applies the same _building guard.
            notes.TextChanged += (_, _) => { _intake.Notes = notes.Text; Save(); };
            _body.Children.Add(notes);
            // The answered count is computed once, when the body is built.
            _body.Children.Add(new TextBlock
            {
                Text = $"{_intake.AnsweredCount} van {_intake.QuestionCount} vragen beantwoord",
                Foreground = Brushes.DimGray,
                Margin = new Thickness(0, 10, 0, 30)
            });
            _building = false;
        }

        private UIElement BuildQuestion(IntakeQuestion question)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            // Required questions get a trailing asterisk here only. The HTML export leaves it out.
            stack.Children.Add(new TextBlock { Text = question.Prompt + (question.Required ? " *" : ""), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrWhiteSpace(question.HelpText))
                stack.Children.Add(new TextBlock { Text = question.HelpText, Foreground = Brushes.DimGray, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) });

            var value = _intake.ValueFor(question.Id);
            switch (question.Type)
            {
                case IntakeQuestionType.YesNo:
                    // Yes/no answers are stored as "yes", "no" or an empty string, and shown as
                    // "Ja", "Nee" or a blank entry. For example, a stored "no" preselects "Nee",
                    // and picking the blank entry saves an empty string.
                    var box = new ComboBox { ItemsSource = new[] { "", "Ja", "Nee" }, SelectedItem = value == "yes" ? "Ja" : value == "no" ? "Nee" : "", Margin = new Thickness(0, 5, 0, 0), Padding = new Thickness(5) };
                    box.SelectionChanged += (_, _) => SetAnswer(question, box.SelectedItem?.ToString() == "Ja" ? "yes" : box.SelectedItem?.ToString() == "Nee" ? "no" : "");
                    stack.Children.Add(box);
                    break;
                case IntakeQuestionType.SingleChoice:
                    // The stored answer is used directly as the selected item, so it is matched
                    // against the question's options by value.
                    var choice = new ComboBox { ItemsSource = question.Options, SelectedItem = value, IsEditable = false, Margin = new Thickness(0, 5, 0, 0), Padding = new Thickness(5) };
                    choice.SelectionChanged += (_, _) => SetAnswer(question, choice.SelectedItem?.ToString() ?? "");
                    stack.Children.Add(choice);
                    break;
                case IntakeQuestionType.Scale:
                    // An empty or non-numeric stored value shows as 0. For example, "abc" gives a
                    // slider at 0 and a label "0". That 0 is not saved until the slider is moved.
                    var scaleValue = int.TryParse(value, out var parsed) ? parsed : 0;
                    var scaleRow = new DockPanel { Margin = new Thickness(0, 5, 0, 0) };
                    var label = new TextBlock { Text = scaleValue.ToString(), Width = 30, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
                    DockPanel.SetDock(label, Dock.Right);
                    scaleRow.Children.Add(label);
                    // The slider snaps to whole steps from 0 to 10, and the handler stores the
                    // truncated integer as text. A value of 7.0 is saved as "7".
                    var slider = new Slider { Minimum = 0, Maximum = 10, TickFrequency = 1, IsSnapToTickEnabled = true, Value = scaleValue };
                    slider.ValueChanged += (_, _) => { label.Text = ((int)slider.Value).ToString(); SetAnswer(question, label.Text); };
                    scaleRow.Children.Add(slider);
                    stack.Children.Add(scaleRow);
                    break;
                case IntakeQuestionType.Date:
                    // Dates are stored as invariant yyyy-MM-dd text. If parsing fails, date keeps
                    // its default value and the picker shows no date.
                    System.DateTime.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date);
                    var picker = new DatePicker { SelectedDate = date == default ? null : date, Margin = new Thickness(0, 5, 0, 0) };
                    // Clearing the picker saves an empty string, and any chosen date is written
                    // back in the same yyyy-MM-dd form.
                    picker.SelectedDateChanged += (_, _) => SetAnswer(question, picker.SelectedDate?.ToString("yyyy-MM-dd") ?? "");
                    stack.Children.Add(picker);
                    break;
                default:
                    // All other types get a text box. LongText accepts line breaks and starts
                    // taller, 70 units instead of 30.
                    var text = new TextBox
                    {
                        Text = value,
                        AcceptsReturn = question.Type == IntakeQuestionType.LongText,
                        TextWrapping = TextWrapping.Wrap,
                        MinHeight = question.Type == IntakeQuestionType.LongText ? 70 : 30,
                        Margin = new Thickness(0, 5, 0, 0),
                        Padding = new Thickness(6)
                    };
                    text.TextChanged += (_, _) => SetAnswer(question, text.Text);
                    stack.Children.Add(text);
                    break;
            }
            // An optional comment box appears only for question types that
            // IntakeLabels.AllowsComment accepts. Its text is kept separately from the answer
            // through CommentFor and SetComment.
            if (IntakeLabels.AllowsComment(question.Type))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "Opmerking (optioneel)",
                    Foreground = Brushes.DimGray,
                    FontSize = 11,
                    Margin = new Thickness(0, 7, 0, 2)
                });
                var comment = new TextBox
                {
                    Text = _intake.CommentFor(question.Id),
                    MinHeight = 30,
                    Margin = new Thickness(0),
                    Padding = new Thickness(6),
                    ToolTip = "Opmerking (optioneel)"
                };
                comment.TextChanged += (_, _) => SetComment(question, comment.Text);
                stack.Children.Add(comment);
            }
            return stack;
        }

        /// <summary>
        /// Writes a single answer into the intake and saves the whole intake through the store. It
        /// runs on every change event, so typing saves after each keystroke.
        /// </summary>
        private void SetAnswer(IntakeQuestion question, string value)
        {
            if (_building) return;
            _intake.SetValue(question.Id, value);
            Save();
            UpdateToolbar();
        }

        private void SetComment(IntakeQuestion question, string comment)
        {
            if (_building) return;
            _intake.SetComment(question.Id, comment);
            Save();
        }

        private void Save()
        {
            // The _building check is repeated here because the notes handler calls Save without
            // going through SetAnswer or SetComment.
            if (!_building) _store.UpdateIntake(_intake);
        }

        private void ToggleRecording()
        {
            // While recording, the button only stops, and none of the confirmation prompts appear.
            if (_recording.IsRecording)
            {
                _recording.StopRecording();
                return;
            }

            // When a recording exists, the user first confirms overwriting it and then confirms
            // client consent. The old recording is deleted only after both answers are Yes, so
            // declining either prompt keeps it.
            if (_recording.HasRecording)
            {
                var overwrite = MessageBox.Show(
                    this, "De bestaande opname overschrijven?", "Opname overschrijven", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (overwrite != MessageBoxResult.Yes) return;
            }

            var consent = MessageBox.Show(
                this,
                "Heb je toestemming van de cliënt om deze intake op te nemen?",
                "Toestemming opname",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (consent != MessageBoxResult.Yes) return;

            if (_recording.HasRecording) _recording.DeleteRecording();

            // If StartRecording throws, for example because no microphone can be opened, the
            // exception message is shown and the window stays usable.
            try
            {
                _recording.StartRecording();
            }
            catch (System.Exception e)
            {
                MessageBox.Show(
                    this,
                    "De microfoon kon niet worden gestart.\n\n" + e.Message,
                    "Opnemen mislukt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void ToggleCompleted()
        {
            // Toggles between completing and reopening. complete is true unless the intake is
            // already Completed.
            var complete = _intake.Status != IntakeStatus.Completed;
            // A false result from the store is reported as unanswered required questions. The
            // toolbar is refreshed either way so the status line matches the model.
            if (!_store.SetIntakeCompleted(_intake, complete))
                MessageBox.Show(this, "Beantwoord eerst alle verplichte vragen.", "Nog niet compleet", MessageBoxButton.OK, MessageBoxImage.Information);
            UpdateToolbar();
        }

        private void RecordingChanged()
        {
            // StateChanged can be raised on a thread other than the UI thread. In that case the
            // refresh is queued on the dispatcher, because WPF controls may only be touched from
            // their own thread.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(UpdateToolbar); return; }
            UpdateToolbar();
        }

        /// <summary>
        /// Derives every toolbar caption and visibility from the current intake and recording
        /// state. It is called after each state change, so the buttons never keep their own state.
        /// </summary>
        private void UpdateToolbar()
        {
            _status.Text = $"{_intake.StatusLabel} · {_intake.AnsweredCount}/{_intake.QuestionCount} beantwoord";
            _recordButton.Content = _recording.IsRecording ? "Stop opname" : "Opnemen";
            _pauseButton.Content = _recording.IsPaused ? "Hervat" : "Pauze";
            // Pause is offered only during recording, and play and delete only when a finished
            // recording exists. This keeps playback and deletion away from a recording in
            // progress.
            _pauseButton.Visibility = _recording.IsRecording ? Visibility.Visible : Visibility.Collapsed;
            _playButton.Content = _recording.IsPlaying ? "Stop afspelen" : "Afspelen";
            _playButton.Visibility = _recording.HasRecording && !_recording.IsRecording ? Visibility.Visible : Visibility.Collapsed;
            _deleteAudioButton.Visibility = _recording.HasRecording && !_recording.IsRecording ? Visibility.Visible : Visibility.Collapsed;
            _completeButton.Content = _intake.Status == IntakeStatus.Completed ? "Heropen" : "Afronden";
        }

        public static void Export(Window owner, AppStore store, ClientIntake intake)
        {
            var client = store.ClientById(intake.ClientId);
            // Characters Windows rejects in file names become underscores. For example, "Jan: de
            // Vries" gives the suggested name "Intake - Jan_ de Vries.html".
            var safeName = string.Concat((client?.DisplayName ?? "Client").Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
            var save = new SaveFileDialog { Title = "Intake exporteren", Filter = "HTML-bestand (*.html)|*.html", FileName = $"Intake - {safeName}.html" };
            // ShowDialog returns a nullable bool, so cancelling or closing the dialog returns
            // without writing anything.
            if (save.ShowDialog(owner) != true) return;
            // A write or copy that fails is reported, as in the session export.
            try
            {
                File.WriteAllText(save.FileName, Html(intake, client), Encoding.UTF8);

                var audio = RecordingService.IntakePathFor(intake.Id);
                // The audio question appears only when a recording file exists, and its default answer
                // is No. Pressing Enter therefore leaves the audio out.
                if (File.Exists(audio) && MessageBox.Show(owner, "Wil je de audio-opname als apart bestand naast de export plaatsen?\n\nStandaard wordt audio vanwege privacy niet toegevoegd.", "Audio toevoegen?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    // The audio copy takes the export's base name with a .wav extension. For example,
                    // "Intake - X.html" gets "Intake - X.wav" in the same folder, and an existing file
                    // there is overwritten.
                    var destination = Path.Combine(Path.GetDirectoryName(save.FileName)!, Path.GetFileNameWithoutExtension(save.FileName) + ".wav");
                    File.Copy(audio, destination, overwrite: true);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(owner, ex.Message, "Exporteren mislukt", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a standalone HTML page from the intake: a title and meta line, one heading per
        /// titled section, each question with its answer, and non-empty comments and notes.
        /// </summary>
        private static string Html(ClientIntake intake, Client? client)
        {
            // Every piece of intake or client text goes through E, so markup typed into answers
            // appears as literal text in the page.
            string E(string value) => WebUtility.HtmlEncode(value);
            var sb = new StringBuilder("<!doctype html><html><head><meta charset=\"utf-8\"><style>body{font-family:Segoe UI,Arial;max-width:760px;margin:40px auto;line-height:1.5}h2{margin-top:2em}.a{white-space:pre-wrap;border-bottom:1px solid #ddd;padding:.4em 0 .35em}.comment{color:#555;padding:0 0 1em}.meta{color:#666}</style></head><body>");
            sb.Append($"<h1>{E(intake.DisplayName)}</h1><p class=\"meta\">{E(client?.DisplayName ?? "Onbekende cliënt")} · {E(intake.StatusLabel)}</p>");
            foreach (var section in intake.Sections)
            {
                if (!string.IsNullOrWhiteSpace(section.Title)) sb.Append($"<h2>{E(section.Title)}</h2>");
                foreach (var question in section.Questions)
                {
                    var raw = intake.ValueFor(question.Id);
                    // A blank answer becomes an em dash. A non-blank YesNo answer shows "Ja" only
                    // for "yes", and any other value shows "Nee". Other types print the stored
                    // text unchanged.
                    var answer = string.IsNullOrWhiteSpace(raw) ? "—" : question.Type == IntakeQuestionType.YesNo ? (raw == "yes" ? "Ja" : "Nee") : raw;
                    sb.Append($"<h3>{E(question.Prompt)}</h3><div class=\"a\">{E(answer)}</div>");
                    var comment = intake.CommentFor(question.Id);
                    if (!string.IsNullOrWhiteSpace(comment))
                        sb.Append($"<div class=\"comment\"><strong>Opmerking:</strong> {E(comment)}</div>");
                }
            }
            // The .a class uses pre-wrap, so line breaks typed into the notes and answers stay
            // visible in the export.
            if (!string.IsNullOrWhiteSpace(intake.Notes)) sb.Append($"<h2>Notities</h2><div class=\"a\">{E(intake.Notes)}</div>");
            return sb.Append("</body></html>").ToString();
        }

        public void Dispose()
        {
            // The handler is removed before disposing, so a late StateChanged cannot update a
            // closed window.
            _recording.StateChanged -= RecordingChanged;
            _recording.Dispose();
        }
    }
}
