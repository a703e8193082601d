/*
 * Builds, entirely in code, an editing surface for the IntakeTemplate held in DataContext, and
 * recreates the whole element tree whenever that DataContext changes. Every field edit writes
 * straight into the model object and then calls Save, which hands the template to
 * Store.UpdateIntakeTemplate; Save does nothing while Rebuild is running. Structural edits
 * (adding, removing, changing a question's type, drag reordering) change the lists, then call Save
 * and then Rebuild. Rebuilding is needed because each section and question closure captures its
 * list index at build time. Drag and drop carries ids as strings under two private data formats,
 * and a drop finds the positions again by id.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using ValvoVio.Models;
using ValvoVio.Services;
using ComboBox = System.Windows.Controls.ComboBox;

namespace ValvoVio.Views;

public sealed class IntakeTemplateEditorView : UserControl
{
    /// <summary>
    /// The two formats keep the payloads apart: a section border reacts only to data in
    /// SectionDragFormat and a question border only to data in QuestionDragFormat.
    /// </summary>
    private const string SectionDragFormat = "MelmeRen.IntakeSection";
    private const string QuestionDragFormat = "MelmeRen.IntakeQuestion";
    private readonly StackPanel _content;
    /// <summary>
    /// Set to true for the whole of Rebuild, so any Save reached during construction is ignored.
    /// </summary>
    private bool _building;

    /// <summary>
    /// When Store is null, edits still change the model, but Save writes nothing and the reset
    /// button does nothing.
    /// </summary>
    public AppStore? Store { get; set; }
    private IntakeTemplate? Current => DataContext as IntakeTemplate;

    public IntakeTemplateEditorView()
    {
        _content = new StackPanel { Margin = new Thickness(24) };
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _content };
        DataContextChanged += (_, _) => Rebuild();
    }

    private static TextBlock Caption(string text) => new()
    {
        Text = text,
        Foreground = Brushes.DimGray,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 4, 0, 4)
    };

    /// <summary>
    /// Wraps a parameterless action in a compact button, so the remove buttons can capture their
    /// index directly.
    /// </summary>
    private Button SmallButton(string text, Action click, bool enabled = true)
    {
        var button = new Button { Content = text, MinWidth = 30, Height = 26, Margin = new Thickness(3, 0, 0, 0), IsEnabled = enabled };
        button.Click += (_, _) => click();
        return button;
    }
    /// <summary>
    /// Records the press point in window coordinates and starts a move drag only after the pointer
    /// has travelled the system drag distance. DoDragDrop then runs until the drop finishes.
    /// </summary>
    private FrameworkElement DragHandle(string help, string format, string payload)
    {
        var handle = new TextBlock { Text = "☰", FontSize = 18, Foreground = Brushes.DimGray, Width = 30, Height = 26, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.SizeAll, ToolTip = help, Margin = new Thickness(3, 0, 0, 0) };
        var start = new Point();
        handle.PreviewMouseLeftButtonDown += (_, e) => start = e.GetPosition(null);
        handle.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            var position = e.GetPosition(null);
            // A drag starts once either axis reaches its threshold. For example, with both
            // thresholds at 4, a move of 2 px across and 3 px down starts nothing, while a move of
            // 5 px across starts a drag.
            if (Math.Abs(position.X - start.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(position.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            var data = new DataObject();
            data.SetData(format, payload);
            DragDrop.DoDragDrop(handle, data, DragDropEffects.Move);
        };
        return handle;
    }

    /// <summary>
    /// Single write path for all edits. It is skipped during a rebuild or when no template or store
    /// is present.
    /// </summary>
    private void Save()
    {
        if (_building || Current == null || Store == null) return;
        Store.UpdateIntakeTemplate(Current);
    }

    /// <summary>
    /// Clears and recreates every control from the current template. The early return for a missing
    /// template must also reset _building, or every later Save would be silently ignored.
    /// </summary>
    private void Rebuild()
    {
        _building = true;
        _content.Children.Clear();
        var template = Current;
        if (template == null) { _building = false; return; }
        // With no Store the view stays editable; otherwise the store's CanEdit decides for the
        // whole control.
        IsEnabled = Store?.CanEdit ?? true;
        var title = new TextBlock { Text = template.DisplayName, FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 18) };
        _content.Children.Add(title);
        _content.Children.Add(Caption("Naam"));
        var name = new TextBox { Text = template.Name, FontSize = 15, Padding = new Thickness(7), Margin = new Thickness(0, 0, 0, 10) };
        // The heading is refreshed from DisplayName after Name is assigned, so it follows the
        // typed name as it changes.
        name.TextChanged += (_, _) => { template.Name = name.Text; title.Text = template.DisplayName; Save(); };
        _content.Children.Add(name);
        var defaultFlag = new CheckBox { Content = "Standaard voor nieuwe intakes", IsChecked = template.IsDefault, Margin = new Thickness(0, 4, 0, 16) };
        defaultFlag.Checked += (_, _) => { template.IsDefault = true; Save(); };
        defaultFlag.Unchecked += (_, _) => { template.IsDefault = false; Save(); };
        _content.Children.Add(defaultFlag);
        var export = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        var emailButton = new Button { Content = "E-mail formulier…", Height = 30, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(0, 0, 6, 0) };
        emailButton.Click += (_, _) => IntakeTemplateFormService.Email(Window.GetWindow(this), template);
        var printButton = new Button { Content = "Druk formulier af…", Height = 30, Padding = new Thickness(10, 0, 10, 0) };
        printButton.Click += (_, _) => IntakeTemplateFormService.Print(Window.GetWindow(this), template);
        export.Children.Add(emailButton);
        export.Children.Add(printButton);
        _content.Children.Add(export);
        var reset = new Button { Content = "Standaardsjabloon herstellen…", Height = 30, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 16), Padding = new Thickness(10, 0, 10, 0) };
        // Asks for confirmation with Cancel as the default answer, so pressing Enter does not
        // replace the template.
        reset.Click += (_, _) =>
        {
            if (Store == null) return;
            var result = System.Windows.MessageBox.Show(
                Window.GetWindow(this),
                "Naam, secties en vragen worden vervangen door de ingebouwde standaard.\n\nBestaande cliëntintakes blijven ongewijzigd.",
                "Standaardsjabloon herstellen?",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning,
                MessageBoxResult.Cancel);
            if (result != MessageBoxResult.OK) return;
            // The store replaces the template's contents in place; Rebuild then redraws from the
            // same object. This handler does not call Save.
            Store.ResetIntakeTemplateToStandard(template);
            Rebuild();
        };
        _content.Children.Add(reset);
        // Sections are built by position, so each BuildSection call sees the index that its remove
        // button will use.
        for (var sectionIndex = 0; sectionIndex < template.Sections.Count; sectionIndex++)
            _content.Children.Add(BuildSection(template, sectionIndex));
        var addSection = new Button { Content = "+ Sectie toevoegen", Height = 32, Padding = new Thickness(12, 0, 12, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 30) };
        // A new section starts with a placeholder title and no questions. The rebuild adds its
        // editor and its own add-question button.
        addSection.Click += (_, _) => { template.Sections.Add(new IntakeSection { Title = "Nieuwe sectie" }); Save(); Rebuild(); };
        _content.Children.Add(addSection);
        _building = false;
    }

    /// <summary>
    /// Builds one section card: a title row with a drag handle and remove button, its questions, an
    /// add-question button, and a border that accepts section drops.
    /// </summary>
    private Border BuildSection(IntakeTemplate template, int sectionIndex)
    {
        var section = template.Sections[sectionIndex];
        var stack = new StackPanel();
        var titleRow = new DockPanel { LastChildFill = true };
        var controls = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        controls.Children.Add(DragHandle("Sleep om de sectie te verplaatsen", SectionDragFormat, section.Id.ToString()));
        // The captured sectionIndex stays valid only because every structural change rebuilds all
        // cards before another click can happen.
        controls.Children.Add(SmallButton("✕", () => { template.Sections.RemoveAt(sectionIndex); Save(); Rebuild(); }));
        DockPanel.SetDock(controls, Dock.Right);
        titleRow.Children.Add(controls);
        var title = new TextBox { Text = section.Title, FontSize = 15, FontWeight = FontWeights.SemiBold, Padding = new Thickness(6) };
        title.TextChanged += (_, _) => { section.Title = title.Text; Save(); };
        titleRow.Children.Add(title);
        stack.Children.Add(titleRow);
        for (var questionIndex = 0; questionIndex < section.Questions.Count; questionIndex++)
            stack.Children.Add(BuildQuestion(template, section, questionIndex));
        var add = new Button { Content = "+ Vraag toevoegen", Height = 28, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        add.Click += (_, _) => { section.Questions.Add(new IntakeQuestion { Prompt = "Nieuwe vraag" }); Save(); Rebuild(); };
        stack.Children.Add(add);
        var border = new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 14), Child = stack };
        border.AllowDrop = true;
        // Shows the move cursor only for section payloads; anything else is refused.
        border.DragOver += (_, e) => e.Effects = e.Data.GetDataPresent(SectionDragFormat) ? DragDropEffects.Move : DragDropEffects.None;
        border.Drop += (_, e) =>
        {
            // The payload is the dragged section's Guid as text. A missing or unparseable payload
            // is ignored.
            if (e.Data.GetData(SectionDragFormat) is not string raw || !Guid.TryParse(raw, out var sourceId)) return;
            var source = template.Sections.FindIndex(s => s.Id == sourceId);
            var target = template.Sections.FindIndex(s => s.Id == section.Id);
            // Dropping a section on itself, or one no longer in the list, changes nothing.
            if (source < 0 || target < 0 || source == target) return;
            var moved = template.Sections[source];
            // Removing before inserting lets a section land on either side of its target. With
            // A,B,C,D, dropping A on C gives B,C,A,D, so it lands after C. Dropping D on B gives
            // A,D,B,C, so it lands before B.
            template.Sections.RemoveAt(source);
            template.Sections.Insert(target, moved);
            Save(); Rebuild(); e.Handled = true;
        };
        return border;
    }

    /// <summary>
    /// Builds one question card with its prompt, help text, answer type, choices (for single-choice
    /// questions only) and the required flag. Its border accepts question drops.
    /// </summary>
    private Border BuildQuestion(IntakeTemplate template, IntakeSection section, int index)
    {
        var question = section.Questions[index];
        var stack = new StackPanel();
        var controls = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // The payload joins the section id and question id with '|', so a drop can check that both
        // belong to the same section.
        controls.Children.Add(DragHandle("Sleep om de vraag binnen deze sectie te verplaatsen", QuestionDragFormat, $"{section.Id}|{question.Id}"));
        // Like the section remove button, the captured index relies on a rebuild after every
        // structural change.
        controls.Children.Add(SmallButton("✕", () => { section.Questions.RemoveAt(index); Save(); Rebuild(); }));
        stack.Children.Add(controls);
        stack.Children.Add(Caption("Vraagtekst"));
        var prompt = new TextBox { Text = question.Prompt, Padding = new Thickness(6) };
        prompt.TextChanged += (_, _) => { question.Prompt = prompt.Text; Save(); };
        stack.Children.Add(prompt);
        stack.Children.Add(Caption("Toelichting (optioneel)"));
        var help = new TextBox { Text = question.HelpText, Padding = new Thickness(6) };
        help.TextChanged += (_, _) => { question.HelpText = help.Text; Save(); };
        stack.Children.Add(help);
        stack.Children.Add(Caption("Antwoordtype"));
        var type = new ComboBox { ItemsSource = Enum.GetValues<IntakeQuestionType>(), SelectedItem = question.Type, Padding = new Thickness(4) };
        // A type change rebuilds the view because the choices box exists only for SingleChoice.
        // Old options stay in the model when another type is chosen.
        type.SelectionChanged += (_, _) => { if (type.SelectedItem is IntakeQuestionType selected) { question.Type = selected; Save(); Rebuild(); } };
        stack.Children.Add(type);
        if (question.Type == IntakeQuestionType.SingleChoice)
        {
            stack.Children.Add(Caption("Keuzes, één per regel"));
            var options = new TextBox { Text = string.Join(Environment.NewLine, question.Options), AcceptsReturn = true, MinHeight = 55, Padding = new Thickness(6) };
            // Choices are split on CRLF or LF, trimmed, and stripped of empty lines. For example,
            // "Ja\r\n  Nee \r\n\r\n  " is stored as ["Ja","Nee"]. The box keeps the raw text until
            // the next rebuild.
            options.TextChanged += (_, _) => { question.Options = options.Text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToList(); Save(); };
            stack.Children.Add(options);
        }
        var required = new CheckBox { Content = "Verplicht", IsChecked = question.Required, Margin = new Thickness(0, 8, 0, 0) };
        required.Checked += (_, _) => { question.Required = true; Save(); };
        required.Unchecked += (_, _) => { question.Required = false; Save(); };
        stack.Children.Add(required);
        var border = new Border { Background = new SolidColorBrush(Color.FromRgb(247, 247, 247)), CornerRadius = new CornerRadius(6), Padding = new Thickness(10), Margin = new Thickness(0, 10, 0, 0), Child = stack };
        border.AllowDrop = true;
        // Shows the move cursor only for question payloads, and then marks the event handled so the
        // section card around it does not refuse the question again.
        border.DragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(QuestionDragFormat) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = e.Effects == DragDropEffects.Move;
        };
        border.Drop += (_, e) =>
        {
            if (e.Data.GetData(QuestionDragFormat) is not string raw) return;
            var parts = raw.Split('|');
            // The payload must have exactly two parts that parse as Guids, and the section id must
            // match this card's section. Questions therefore move only within their own section.
            if (parts.Length != 2 || !Guid.TryParse(parts[0], out var sectionId) || !Guid.TryParse(parts[1], out var sourceQuestionId) || sectionId != section.Id) return;
            var source = section.Questions.FindIndex(q => q.Id == sourceQuestionId);
            var target = section.Questions.FindIndex(q => q.Id == question.Id);
            // As with sections, a drop onto itself or onto an unknown question is ignored.
            if (source < 0 || target < 0 || source == target) return;
            var moved = section.Questions[source];
            section.Questions.RemoveAt(source);
            // The same remove-then-insert order as for sections puts a question moved downward
            // after its target and one moved upward before it.
            section.Questions.Insert(target, moved);
            Save(); Rebuild(); e.Handled = true;
        };
        return border;
    }
}
