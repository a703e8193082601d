/*
 * Shows a modal colour picker whose answer is read from SelectedHex after ShowDialog returns true.
 * The swatch list is loaded from EditorSwatchStore and drawn as buttons by BuildSwatchGrid. Every
 * change to the list, whether a reset or a per-swatch edit through SwatchEditorWindow, is saved to
 * the store and followed by a full grid rebuild. Clicking a swatch or pressing Toepassen sets
 * SelectedHex and closes the dialog, while the sliders build a one-off colour without touching the
 * list.
 */
using System.Windows;
using System.Windows.Controls;
using ValvoVio.Services;
using WpfBrushes = System.Windows.Media.Brushes;

namespace ValvoVio.Controls;

// Swatch-palette colour picker for the editor. Each swatch can be right-clicked to
// open a dedicated colour-editor window; the edited swatch is saved back into the
// palette. An "Aangepast" section applies a one-off colour without touching the
// palette. Entirely in C# to avoid x:Class XAML issues.
public sealed class EditorColorPickerWindow : Window
{
    /// <summary>
    /// Stays null on cancel; otherwise holds a stored swatch string as it is, or a lowercase
    /// #rrggbb from the sliders.
    /// </summary>
    public string? SelectedHex { get; private set; }

    /// <summary>
    /// Loaded once per window, and every change is saved at once, so cancelling the picker
    /// afterwards does not undo a reset or an edit.
    /// </summary>
    private List<string> _swatches = EditorSwatchStore.Load();

    private readonly WrapPanel _grid = new() { ItemWidth = 44, ItemHeight = 44 };
    private readonly Slider _r = NewSlider();
    private readonly Slider _g = NewSlider();
    private readonly Slider _b = NewSlider();
    private readonly Border _preview = new()
    {
        Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
        BorderBrush = WpfBrushes.Gray, BorderThickness = new Thickness(1)
    };

    public EditorColorPickerWindow()
    {
        Title  = "Tekstkleur";
        Width  = 320;
        SizeToContent       = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(16) };

        BuildSwatchGrid();
        panel.Children.Add(_grid);

        // Reset button
        var resetRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        var resetBtn = new Button
        {
            Content = "Herstel kleuren", Padding = new Thickness(10, 2, 10, 2),
            Cursor  = System.Windows.Input.Cursors.Hand
        };
        resetBtn.Click += (_, _) =>
        {
            // Copies the defaults into a fresh list, so later edits write to this copy and not to
            // EditorSwatchStore.Defaults.
            _swatches = new List<string>(EditorSwatchStore.Defaults);
            EditorSwatchStore.Save(_swatches);
            BuildSwatchGrid();
        };
        resetRow.Children.Add(resetBtn);
        panel.Children.Add(resetRow);

        panel.Children.Add(new TextBlock
        {
            Text = "Tip: rechtsklik op een kleur om die aan te passen.",
            FontSize = 11, Foreground = WpfBrushes.Gray,
            Margin = new Thickness(0, 6, 0, 0)
        });

        panel.Children.Add(new Separator { Margin = new Thickness(0, 12, 0, 8) });
        panel.Children.Add(new TextBlock { Text = "Aangepast", FontWeight = FontWeights.SemiBold });

        var previewRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
        previewRow.Children.Add(_preview);
        panel.Children.Add(previewRow);

        // These values are set before the ValueChanged handlers are attached, so they raise no
        // preview update; the explicit UpdatePreview call below paints the starting colour, which
        // CustomHex gives as #1e88e5.
        _r.Value = 30; _g.Value = 136; _b.Value = 229;
        panel.Children.Add(SliderRow("R", _r));
        panel.Children.Add(SliderRow("G", _g));
        panel.Children.Add(SliderRow("B", _b));
        _r.ValueChanged += (_, _) => UpdatePreview();
        _g.ValueChanged += (_, _) => UpdatePreview();
        _b.ValueChanged += (_, _) => UpdatePreview();
        UpdatePreview();

        // Buttons
        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        var cancelBtn = new Button { Content = "Annuleer", IsCancel = true, Width = 90, Margin = new Thickness(0, 0, 8, 0) };
        var applyBtn = new Button { Content = "Toepassen", IsDefault = true, Width = 90 };
        applyBtn.Click += (_, _) =>
        {
            SelectedHex = CustomHex();
            // Setting DialogResult closes the modal window with ShowDialog returning true; the
            // IsCancel button returns false and leaves SelectedHex as it was.
            DialogResult = true;
        };
        buttonRow.Children.Add(cancelBtn);
        buttonRow.Children.Add(applyBtn);
        panel.Children.Add(buttonRow);

        Content = panel;
    }

    private void BuildSwatchGrid()
    {
        _grid.Children.Clear();
        for (int i = 0; i < _swatches.Count; i++)
        {
            // Copies the counter because the lambdas would otherwise all share the loop variable
            // and see its final value, _swatches.Count.
            int index = i;
            string hex = _swatches[i];

            var btn = new Button
            {
                Width = 32, Height = 32,
                Background     = new System.Windows.Media.SolidColorBrush(ParseHex(hex)),
                BorderBrush    = WpfBrushes.Gray, BorderThickness = new Thickness(1),
                Cursor         = System.Windows.Input.Cursors.Hand,
                ToolTip        = i == 0 ? "Standaard" : hex
            };
            btn.Click += (_, _) =>
            {
                SelectedHex = _swatches[index];
                DialogResult = true;
            };

            // The first swatch, labelled Standaard, gets no context menu, so it can be picked but
            // never edited.
            if (index > 0)
            {
                var menu = new ContextMenu();
                var edit = new MenuItem { Header = "Kleur aanpassen…" };
                edit.Click += (_, _) => EditSwatch(index);
                menu.Items.Add(edit);
                btn.ContextMenu = menu;
            }

            _grid.Children.Add(btn);
        }
    }

    private void EditSwatch(int index)
    {
        var editor = new SwatchEditorWindow(_swatches[index]) { Owner = this };
        // Only a confirmed edit with a non-null result changes the list.
        if (editor.ShowDialog() == true && editor.ResultHex is { } hex)
        {
            _swatches[index] = hex;
            EditorSwatchStore.Save(_swatches);
            BuildSwatchGrid();
        }
    }

    /// <summary>
    /// Whole-number steps from 0 to 255 keep the int and byte casts elsewhere exact.
    /// </summary>
    private static Slider NewSlider() => new()
    {
        Minimum = 0, Maximum = 255, Width = 200,
        IsSnapToTickEnabled = true, TickFrequency = 1
    };

    private static UIElement SliderRow(string label, Slider slider)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        row.Children.Add(new TextBlock { Text = label, Width = 16, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(slider);
        return row;
    }

    /// <summary>
    /// Each channel becomes two lowercase hex digits, so 30, 136, 229 gives #1e88e5 and 10 pads to
    /// 0a.
    /// </summary>
    private string CustomHex()
        => $"#{(int)_r.Value:x2}{(int)_g.Value:x2}{(int)_b.Value:x2}";

    private void UpdatePreview()
        => _preview.Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb((byte)_r.Value, (byte)_g.Value, (byte)_b.Value));

    /// <summary>
    /// Accepts #RRGGBB or RRGGBB in either case, and TrimStart drops every leading '#'. Any other
    /// length, such as #FFF, yields black, and six characters that are not all hex digits make
    /// byte.Parse throw. For example, #1E88E5 splits into 1E, 88 and E5, giving 30, 136 and 229.
    /// </summary>
    internal static System.Windows.Media.Color ParseHex(string hex)
    {
        string h = hex.TrimStart('#');
        if (h.Length != 6) return System.Windows.Media.Colors.Black;
        return System.Windows.Media.Color.FromRgb(
            byte.Parse(h[..2], System.Globalization.NumberStyles.HexNumber),
            byte.Parse(h[2..4], System.Globalization.NumberStyles.HexNumber),
            byte.Parse(h[4..6], System.Globalization.NumberStyles.HexNumber));
    }
}
