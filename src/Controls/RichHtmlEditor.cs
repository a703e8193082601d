/*
 * Hosts an editable page in WebView2 and keeps the Html dependency property and that page in step
 * in both directions. Until the page's navigation completes, _ready is false and script calls are
 * skipped. The exception is content, which is parked in _pendingHtml and applied on completion
 * together with the read-only state. Host changes reach the page through setContent. Page edits
 * come back as web messages that set Html while _suppressPush is raised, so they are not sent
 * back. All string arguments go through JsString.
 */
using ValvoVio.Models;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Wpf;

namespace ValvoVio.Controls;

/// <summary>Embedded editable HTML editor with a simple word-processor toolbar:
/// formatting (Bold/Italic/Underline/text color), bulleted/numbered lists,
/// indentation and link/image/token insertion. Backed by Microsoft WebView2
/// (an editing page driven through script calls); the <see cref="Html"/>
/// property is kept in sync with the page's content.</summary>
public partial class RichHtmlEditor : UserControl
{
    /// <summary>
    /// Binds two-way by default, so page edits written to Html reach a bound source without the
    /// binding asking for it.
    /// </summary>
    public static readonly DependencyProperty HtmlProperty = DependencyProperty.Register(
        nameof(Html), typeof(string), typeof(RichHtmlEditor),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnHtmlChanged));

    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
        nameof(IsReadOnly), typeof(bool), typeof(RichHtmlEditor),
        new PropertyMetadata(false, (d, _) => ((RichHtmlEditor)d).ApplyEditable()));

    public static readonly DependencyProperty ShowImageButtonProperty = DependencyProperty.Register(
        nameof(ShowImageButton), typeof(bool), typeof(RichHtmlEditor), new PropertyMetadata(false));

    public static readonly DependencyProperty ShowLinkButtonProperty = DependencyProperty.Register(
        nameof(ShowLinkButton), typeof(bool), typeof(RichHtmlEditor), new PropertyMetadata(false));

    public static readonly DependencyProperty ShowTokenButtonProperty = DependencyProperty.Register(
        nameof(ShowTokenButton), typeof(bool), typeof(RichHtmlEditor), new PropertyMetadata(false));

    public string Html
    {
        get => (string)GetValue(HtmlProperty);
        set => SetValue(HtmlProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    public bool ShowImageButton
    {
        get => (bool)GetValue(ShowImageButtonProperty);
        set => SetValue(ShowImageButtonProperty, value);
    }

    public bool ShowLinkButton
    {
        get => (bool)GetValue(ShowLinkButtonProperty);
        set => SetValue(ShowLinkButtonProperty, value);
    }

    public bool ShowTokenButton
    {
        get => (bool)GetValue(ShowTokenButtonProperty);
        set => SetValue(ShowTokenButtonProperty, value);
    }

    /// <summary>Raised when the Link toolbar button is pressed. The host handles it
    /// (e.g. prompt for a URL to link via <see cref="GetLinkHrefAsync"/>) and calls
    /// <see cref="InsertLink"/> or <see cref="RemoveLink"/> itself — this control
    /// stays out of the dialog/URL-validation business.</summary>
    public event EventHandler? LinkRequested;

    bool _ready;            // WebView2 initialized + initial page loaded
    string? _pendingHtml;   // value to apply once the editor page is ready
    bool _suppressPush;     // true while we're propagating the page's own edit back out

    public RichHtmlEditor()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    #region Toolbar actions

    // Opens the token menu below the button.
    void Token_Click(object sender, RoutedEventArgs e)
    {
        // Each item shows label and token, but a click inserts only the token as HTML through
        // InsertHtml, which does nothing before the page is ready.
        var menu = new ContextMenu { PlacementTarget = TokenButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach ((string label, string token) in Personalization.MenuTokens)
        {
            var item = new MenuItem { Header = $"{label}  {token}" };
            item.Click += (_, _) => InsertHtml(token);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    void ApplyEditable()
    {
        // Skipped before _ready; OnNavigationCompleted calls this again, so a value set earlier
        // still takes effect.
        if (_ready)
            Web.CoreWebView2.ExecuteScriptAsync("setEditable(" + (IsReadOnly ? "false" : "true") + ")");
    }
    #endregion

    #region Public API

    static void OnHtmlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (RichHtmlEditor)d;
        // The callback runs synchronously inside the Html setter, so the flag raised in
        // OnWebMessageReceived covers it and the page's own content is not sent straight back.
        if (self._suppressPush) return;
        self.PushToEditor((string?)e.NewValue ?? "");
    }

    void PushToEditor(string html)
    {
        // Before the page is ready, only the latest value is kept; earlier ones are overwritten.
        if (_ready)
            Web.CoreWebView2.ExecuteScriptAsync("setContent(" + JsString(html) + ")");
        else
            _pendingHtml = html;
    }

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, each time the control joins a visual tree; once ready,
        // the page is not loaded again.
        if (_ready) return;
        try
        {
            await Web.EnsureCoreWebView2Async(null);
        }
        catch
        {
            return; // WebView2 runtime missing — control shows blank area
        }
        Web.CoreWebView2.Settings.AreDevToolsEnabled = true;
        Web.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
        Web.NavigationCompleted += OnNavigationCompleted;
        Web.CoreWebView2.NavigateToString(EditorHtml.Page("#1C1C1E", "#FFFFFF"));
    }

    void OnNavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
    {
        _ready = true;
        // If the host set Html before the page was ready, _pendingHtml holds that value; otherwise
        // the current Html is sent.
        string initial = _pendingHtml ?? Html;
        _pendingHtml = null;
        Web.CoreWebView2.ExecuteScriptAsync("setContent(" + JsString(initial) + ")");
        ApplyEditable();
    }

    void OnWebMessageReceived(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        string html = e.TryGetWebMessageAsString();
        _suppressPush = true;
        // Html becomes exactly the posted string, which also updates a two-way binding source.
        Html = html;
        _suppressPush = false;
    }
    #endregion

    #region Toolbar actions

    void Exec(string command)
    {
        // The command goes into single quotes without escaping; every caller here passes a fixed
        // command name.
        if (_ready)
            Web.CoreWebView2.ExecuteScriptAsync("execFormatCommand('" + command + "')");
    }

    void Bold_Click(object sender, RoutedEventArgs e) => Exec("bold");
    void Italic_Click(object sender, RoutedEventArgs e) => Exec("italic");
    void Underline_Click(object sender, RoutedEventArgs e) => Exec("underline");

    void Color_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new EditorColorPickerWindow { Owner = Window.GetWindow(this) };
        // Nothing happens if the dialog is cancelled, yields no colour, or the page is not ready.
        if (dialog.ShowDialog() == true && dialog.SelectedHex is { } hex && _ready)
            Web.CoreWebView2.ExecuteScriptAsync("setTextColor(" + JsString(hex) + ")");
    }

    void BulletList_Click(object sender, RoutedEventArgs e) => Exec("insertUnorderedList");
    void NumberedList_Click(object sender, RoutedEventArgs e) => Exec("insertOrderedList");
    void Indent_Click(object sender, RoutedEventArgs e) => Exec("indent");
    void Outdent_Click(object sender, RoutedEventArgs e) => Exec("outdent");

    /// <summary>
    /// Loads the file fully during EndInit, because OnLoad caching reads the whole image then. It
    /// shrinks the image so its longer side is at most maxDimension and re-encodes it as JPEG at
    /// the given quality. Example: 4000×3000 gives scale 0.25 and 1000×750, while 800×600 is kept
    /// as is. Any failure, such as an unreadable or non-image file, returns null.
    /// </summary>
    static string? ImageToDataUri(string path, int maxDimension = 1000, int quality = 70)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();

            BitmapSource source = bitmap;
            int longSide = Math.Max(bitmap.PixelWidth, bitmap.PixelHeight);
            if (longSide > maxDimension)
            {
                // Scales by the longer side so both portrait and landscape images fit.
                double scale = (double)maxDimension / longSide;
                source = new TransformedBitmap(bitmap, new ScaleTransform(scale, scale));
            }
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
        }
        catch
        {
            return null;
        }
    }

    void Image_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Afbeelding kiezen",
            Filter = "Afbeeldingen|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp|Alle bestanden|*.*",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        string? src = ImageToDataUri(dialog.FileName);
        if (src == null)
        {
            MessageBox.Show(Window.GetWindow(this), "De afbeelding kon niet worden ingevoegd.", "Afbeelding",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The data URI holds only base64 characters and no quotes, so it can sit in the attribute
        // without escaping.
        InsertHtml("<img src=\"" + src + "\">");
    }

    /// <summary>Inserts HTML at the editor's cursor.</summary>
    public void InsertHtml(string html)
    {
        if (_ready)
            Web.CoreWebView2.ExecuteScriptAsync("insertHtml(" + JsString(html) + ")");
    }

    void Link_Click(object sender, RoutedEventArgs e) =>
        LinkRequested?.Invoke(this, EventArgs.Empty);

    public void InsertLink(string href, string fallbackHtml)
    {
        // Both values are JSON-encoded, so quotes or line breaks in the URL or HTML cannot end the
        // script string.
        if (_ready)
            Web.CoreWebView2.ExecuteScriptAsync($"insertLink({JsString(href)}, {JsString(fallbackHtml)})");
    }

    public void RemoveLink()
    {
        if (_ready)
            Web.CoreWebView2.ExecuteScriptAsync("removeLink()");
    }

    /// <summary>Async because WebView2's JavaScript bridge is always async
    /// (cross-process); the host awaits this before deciding its link dialog's mode.</summary>
    public async Task<string> GetLinkHrefAsync()
    {
        if (!_ready)
            return "";
        string result = await Web.CoreWebView2.ExecuteScriptAsync("getLinkHref()");
        // ExecuteScriptAsync returns JSON. "\"abc\"" yields abc, "null" yields null and so "", and
        // a non-string result makes Deserialize throw, which also yields "".
        try { return JsonSerializer.Deserialize<string>(result) ?? ""; }
        catch { return ""; }
    }
    #endregion

    /// <summary>
    /// Quotes, backslashes and line breaks are escaped, and the result is a JSON string literal,
    /// which is also one valid JavaScript string expression.
    /// </summary>
    static string JsString(string value) => JsonSerializer.Serialize(value);
}
