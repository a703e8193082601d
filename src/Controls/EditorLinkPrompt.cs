/*
 * Shows a modal URL dialog for a RichHtmlEditor and applies the user's choice to that editor.
 * Request first asks the editor for the href at the caret. That href decides whether the dialog
 * opens in edit mode, with a remove button, and what text it starts with. ShowDialog builds the
 * window in code and reports which button closed it, along with the typed text. Request then
 * inserts a normalised link or removes the existing one.
 */
using ValvoVio.Models;
using System.Windows;
using System.Windows.Controls;

namespace ValvoVio.Controls;

/// <summary>Dialoog om een externe URL in een editor of paragraaf te koppelen (WPF
/// heeft geen ingebouwde invoer-dialoog).</summary>
public static class EditorLinkPrompt
{
    private enum Action { Cancel, Insert, Remove }

    public static async void Request(RichHtmlEditor editor, Window? owner)
    {
        string existing = await editor.GetLinkHrefAsync();
        bool editing = !string.IsNullOrEmpty(existing);
        // A non-empty href that does not start with "http", such as "mailto:x", still puts the
        // dialog in edit mode, but the text box starts empty.
        string initial = existing.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? existing : "";

        var (action, text) = ShowDialog(owner, initial, editing);
        switch (action)
        {
            case Action.Insert:
                // If NormalizeURL returns null, nothing is inserted and the dialog is not shown
                // again. The escaped URL is passed as fallbackHtml.
                string? normalized = NaslagLink.NormalizeURL(text);
                if (normalized != null)
                    editor.InsertLink(normalized, HtmlEscape(normalized));
                break;
            case Action.Remove:
                editor.RemoveLink();
                break;
        }
    }

    private static (Action action, string text) ShowDialog(Window? owner, string initial, bool editing)
    {
        var box = new TextBox
        {
            Text = initial,
            Margin = new Thickness(12),
            MinWidth = 340,
            Height = 28,
            VerticalContentAlignment = VerticalAlignment.Center,
        };

        // Only the button handlers change this. Closing with Annuleer, Escape or the title-bar
        // close button leaves it as Cancel.
        Action result = Action.Cancel;

        var okButton = new Button { Content = "Koppel", IsDefault = true, Width = 80, Margin = new Thickness(0, 0, 8, 0) };
        var cancelButton = new Button { Content = "Annuleer", IsCancel = true, Width = 80 };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 0, 12, 12),
        };
        buttons.Children.Add(okButton);
        buttons.Children.Add(cancelButton);

        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = "Externe URL", Margin = new Thickness(12, 12, 12, 4) });
        content.Children.Add(box);

        if (editing)
        {
            var remove = new Button
            {
                Content = "Koppeling verwijderen",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(12, 0, 12, 8),
                Padding = new Thickness(8, 2, 8, 2),
            };
            // Setting DialogResult on the host window ends ShowDialog, so Remove is returned with
            // whatever text the box holds.
            remove.Click += (_, _) => { result = Action.Remove; CloseHost(remove); };
            content.Children.Add(remove);
        }
        content.Children.Add(buttons);

        var dialog = new Window
        {
            Title = editing ? "Koppeling bewerken" : "Koppeling toevoegen",
            Content = content,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
        };
        if (owner != null)
            dialog.Owner = owner;

        okButton.Click += (_, _) => { result = Action.Insert; dialog.DialogResult = true; };
        box.Loaded += (_, _) => box.Focus();

        dialog.ShowDialog();
        // The text is returned for Cancel and Remove too; Request reads it only for Insert.
        return (result, box.Text);
    }

    private static void CloseHost(FrameworkElement child)
    {
        var host = Window.GetWindow(child);
        if (host != null)
            host.DialogResult = true;
    }

    /// <summary>
    /// &amp; is replaced first so the ampersands in the later &amp;lt; and &amp;gt; are not escaped
    /// again: "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c".
    /// </summary>
    private static string HtmlEscape(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
