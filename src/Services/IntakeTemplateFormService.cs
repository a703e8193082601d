using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ValvoVio.Models;

namespace ValvoVio.Services;

public static class IntakeTemplateFormService
{
    public static void Email(Window owner, IntakeTemplate template)
    {
        string subject = Uri.EscapeDataString(template.DisplayName);
        string body = Uri.EscapeDataString(PlainText(template));
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                $"mailto:?subject={subject}&body={body}") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "Het standaard e-mailprogramma kon niet worden geopend.\n\n" + ex.Message,
                "E-mailen mislukt", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public static void Print(Window owner, IntakeTemplate template)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;
        var doc = BuildDocument(template);
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, template.DisplayName);
    }

    private static FlowDocument BuildDocument(IntakeTemplate template)
    {
        var doc = new FlowDocument
        {
            PagePadding = new Thickness(52),
            ColumnGap = 0,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
            PageWidth = 793.7,
            PageHeight = 1122.5
        };
        doc.Blocks.Add(new Paragraph(new Run(template.DisplayName))
        {
            FontSize = 25,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 22)
        });
        doc.Blocks.Add(new Paragraph(new Run(
            "Naam cliënt: ____________________________________     Datum: __________________\n" +
            "E-mail: _________________________________________     Telefoon: ________________"))
        {
            LineHeight = 25,
            Margin = new Thickness(0, 0, 0, 20)
        });
        foreach (var section in template.Sections)
        {
            if (!string.IsNullOrWhiteSpace(section.Title))
            {
                doc.Blocks.Add(new Paragraph(new Run(section.Title))
                {
                    FontSize = 17,
                    FontWeight = FontWeights.SemiBold,
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(0, 0, 0, 4),
                    Margin = new Thickness(0, 18, 0, 10),
                    KeepWithNext = true
                });
            }
            foreach (var question in section.Questions)
            {
                var paragraph = new Paragraph { LineHeight = 24, Margin = new Thickness(0, 5, 0, 10), KeepTogether = true };
                paragraph.Inlines.Add(new Run(question.Prompt + (question.Required ? " *" : ""))
                {
                    FontWeight = FontWeights.SemiBold
                });
                paragraph.Inlines.Add(new LineBreak());
                if (!string.IsNullOrWhiteSpace(question.HelpText))
                {
                    paragraph.Inlines.Add(new Run(question.HelpText)
                    {
                        Foreground = Brushes.DimGray,
                        FontSize = 10
                    });
                    paragraph.Inlines.Add(new LineBreak());
                }
                paragraph.Inlines.Add(new Run(AnswerText(question)));
                doc.Blocks.Add(paragraph);
            }
        }
        return doc;
    }

    private static string PlainText(IntakeTemplate template)
    {
        var sb = new StringBuilder();
        sb.AppendLine(template.DisplayName).AppendLine()
          .AppendLine("Naam cliënt: ____________________________________")
          .AppendLine("Datum: __________________________________________")
          .AppendLine("E-mail: _________________________________________")
          .AppendLine("Telefoon: _______________________________________");
        foreach (var section in template.Sections)
        {
            sb.AppendLine().AppendLine(section.Title.ToUpperInvariant());
            foreach (var question in section.Questions)
                sb.AppendLine().AppendLine(question.Prompt + (question.Required ? " *" : "")).AppendLine(AnswerText(question));
        }
        return sb.ToString();
    }

    private static string AnswerText(IntakeQuestion question) => question.Type switch
    {
        IntakeQuestionType.LongText => "________________________________________________________________\n" +
                                       "________________________________________________________________\n" +
                                       "________________________________________________________________",
        IntakeQuestionType.YesNo => "☐ Ja     ☐ Nee",
        IntakeQuestionType.SingleChoice when question.Options.Count > 0 =>
            string.Join("     ", question.Options.Select(o => "☐ " + o)),
        IntakeQuestionType.Scale => string.Join("   ", Enumerable.Range(0, 11).Select(i => $"○ {i}")),
        _ => "________________________________________________________________"
    };
}
