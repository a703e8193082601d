/*
 * Edits one swatch in a modal window: the constructor parses the incoming hex with
 * EditorColorPickerWindow.ParseHex to set three 0–255 sliders, and each slider change repaints a
 * round preview. Opslaan writes the slider values into ResultHex as #rrggbb and closes with
 * DialogResult true. The caller should read ResultHex only after ShowDialog returns true, since
 * cancelling leaves it null.
 */
using System.Windows;
using System.Windows.Controls;
using WpfBrushes = System.Windows.Media.Brushes;

namespace ValvoVio.Controls;

// Focused colour editor for a single swatch. Returns the chosen #RRGGBB via ResultHex.
// Entirely in C# to avoid x:Class XAML issues.
internal sealed class SwatchEditorWindow : Window
{
    /// <summary>
    /// The value is always lowercase, so a stored #1E88E5 comes back as #1e88e5 even when no slider
    /// was moved.
    /// </summary>
    public string? ResultHex { get; private set; }

    /// <summary>
    /// Whole-number steps from 0 to 255 keep the int cast in the save handler and the byte casts in
    /// UpdatePreview exact.
    /// </summary>
    private readonly Slider _r = new() { Minimum = 0, Maximum = 255, Width = 200, IsSnapToTickEnabled = true, TickFrequency = 1 };
    private readonly Slider _g = new() { Minimum = 0, Maximum = 255, Width = 200, IsSnapToTickEnabled = true, TickFrequency = 1 };
    private readonly Slider _b = new() { Minimum = 0, Maximum = 255, Width = 200, IsSnapToTickEnabled = true, TickFrequency = 1 };
    private readonly Border _preview = new()
    {
        Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
        BorderBrush = WpfBrushes.Gray, BorderThickness = new Thickness(1)
    };

    public SwatchEditorWindow(string initialHex)
    {
        Title = "Kleur aanpassen";
        Width = 300;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        // Input that is not six characters once the leading '#' is stripped starts all three
        // sliders at black, 0, 0, 0.
        var c = EditorColorPickerWindow.ParseHex(initialHex);
        // The values are set before the ValueChanged handlers exist, so the preview is painted by
        // the explicit UpdatePreview call and not by these assignments.
        _r.Value = c.R; _g.Value = c.G; _b.Value = c.B;

        var panel = new StackPanel { Margin = new Thickness(16) };

        var previewRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        previewRow.Children.Add(_preview);
        panel.Children.Add(previewRow);

        panel.Children.Add(Row("R", _r));
        panel.Children.Add(Row("G", _g));
        panel.Children.Add(Row("B", _b));
        _r.ValueChanged += (_, _) => UpdatePreview();
        _g.ValueChanged += (_, _) => UpdatePreview();
        _b.ValueChanged += (_, _) => UpdatePreview();
        UpdatePreview();

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        var cancelBtn = new Button { Content = "Annuleer", IsCancel = true, Width = 90, Margin = new Thickness(0, 0, 8, 0) };
        var saveBtn = new Button { Content = "Opslaan", IsDefault = true, Width = 90 };
        saveBtn.Click += (_, _) =>
        {
            // For example, sliders at 255, 10 and 0 produce #ff0a00.
            ResultHex = $"#{(int)_r.Value:x2}{(int)_g.Value:x2}{(int)_b.Value:x2}";
            DialogResult = true;
        };
        buttonRow.Children.Add(cancelBtn);
        buttonRow.Children.Add(saveBtn);
        panel.Children.Add(buttonRow);

        Content = panel;
    }

    private static UIElement Row(string label, Slider slider)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        row.Children.Add(new TextBlock { Text = label, Width = 16, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(slider);
        return row;
    }

    private void UpdatePreview()
        => _preview.Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb((byte)_r.Value, (byte)_g.Value, (byte)_b.Value));
}
