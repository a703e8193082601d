using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace ValvoVio.Controls;

public sealed class SearchableHtmlView : UserControl
{
    /// <summary>
    /// Stays as Content for the control's whole life; only its child is swapped as browsers come
    /// and go.
    /// </summary>
    private readonly Border _host = new();
    private Microsoft.Web.WebView2.Wpf.WebView2? _web;
    /// <summary>
    /// True only between a completed navigation and the next Render or Teardown; Search, Next and
    /// Previous check it.
    /// </summary>
    private bool _ready;
    private string? _pendingTerm;
    private string? _lastTerm;

    public static readonly DependencyProperty HtmlProperty =
        DependencyProperty.Register(
            nameof(Html),
            typeof(string),
            typeof(SearchableHtmlView),
            new PropertyMetadata("", OnHtmlChanged));

    /// <summary>
    /// Reports true when the term is empty or has at least one match.
    /// </summary>
    public event Action<bool>? MatchResult;

    public SearchableHtmlView()
    {
        Content = _host;
        Loaded += async (_, _) => await CreateAsync();
        Unloaded += (_, _) => Teardown();
    }

    /// <summary>Raakt het WebView2 los van de boom en geeft het vrij.</summary>
    private void Teardown()
    {
        var web = _web;
        if (web is null)
        {
            return;
        }

        // Clearing _web first makes later Html changes skip rendering and later searches only
        // queue, and lets the next Loaded build a fresh browser.
        _web = null;
        _ready = false;

        // Eerst de event-handlers los.
        web.NavigationCompleted -= OnNavigationCompleted;
        // CoreWebView2 is null when initialisation never finished, so this handler was never
        // attached.
        if (web.CoreWebView2 is not null)
        {
            web.CoreWebView2.NavigationStarting -= OnNavigationStarting;
        }

        _host.Child = null;
        web.Dispose();
    }

    public string Html
    {
        get => (string)GetValue(HtmlProperty);
        set => SetValue(HtmlProperty, value);
    }

    public event Action<string>? TopicLinkClicked;

    private static void OnHtmlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (SearchableHtmlView)d;
        // Before initialisation the new value is only stored; CreateAsync renders the current
        // value once ready.
        if (view._web?.CoreWebView2 is not null)
        {
            view.Render();
        }
    }

    private async Task CreateAsync()
    {
        if (_web is not null)
        {
            return;
        }

        var web = new Microsoft.Web.WebView2.Wpf.WebView2();
        _web = web;
        _host.Child = web;

        try
        {
            await web.EnsureCoreWebView2Async();
        }
        catch
        {
            // Teardown may have cleared or replaced _web during the await, so the host is only
            // reset if this attempt is still current.
            if (_web == web)
            {
                _web = null;
                _host.Child = null;
            }

            web.Dispose();
            return;
        }

        // Is inmiddels een nieuwe webview onderweg, dan is deze voorbij.
        if (_web != web)
        {
            // Reached when Teardown already dropped this instance, with or without a newer one in
            // its place.
            web.Dispose();
            return;
        }

        web.DefaultBackgroundColor = System.Drawing.Color.White;
        web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        web.CoreWebView2.Settings.AreDevToolsEnabled = false;
        web.NavigationCompleted += OnNavigationCompleted;
        web.CoreWebView2.NavigationStarting += OnNavigationStarting;

        Render();
    }

    private void OnNavigationStarting(
        object? sender,
        CoreWebView2NavigationStartingEventArgs e)
    {
        // Een hypno:// link wordt niet als navigatie uitgevoerd, maar in de
        // app afgehandeld als sprong naar het onderwerp.
        string? topicId = TopicIdFromUrl(e.Uri);
        if (topicId is not null)
        {
            e.Cancel = true;
            TopicLinkClicked?.Invoke(topicId);
            return;
        }

        // Uitgaande links openen in de standaardbrowser, niet in het paneel.
        string uri = e.Uri ?? "";
        // Any other scheme is left to navigate normally.
        if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri)
                {
                    UseShellExecute = true,
                });
            }
            catch
            {
                // Geen handler voor dit schema; negeren.
            }
        }
    }

    private const string TopicUrlPrefix = "hypno://topic/";

    internal static string? TopicIdFromUrl(string? url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return null;
        }

        if (!url.StartsWith(TopicUrlPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string id = url[TopicUrlPrefix.Length..].Trim('/').Trim();
        return id.Length > 0 ? id : null;
    }

    private void Render()
    {
        _ready = false;
        // Geladen HTML wist de zoekmarkeringen in de pagina; een lopende zoekopdracht
        // wordt daarom opnieuw uitgevoerd zodra de pagina klaar is.
        _pendingTerm = string.IsNullOrWhiteSpace(_lastTerm) ? null : _lastTerm;
        _web?.CoreWebView2?.NavigateToString(NaslagPage.Build(Html ?? ""));
    }

    private void OnNavigationCompleted(
        object? sender,
        CoreWebView2NavigationCompletedEventArgs e)
    {
        _ready = true;
        if (_pendingTerm is { } pending)
        {
            _pendingTerm = null;
            Search(pending);
        }
    }

    public async void Search(string term)
    {
        // Stored before the ready check so a later Render can replay it.
        _lastTerm = term;

        if (_web?.CoreWebView2 is null || !_ready)
        {
            // Only the newest queued term survives.
            _pendingTerm = term;
            return;
        }

        string trimmed = (term ?? "").Trim();
        // JSON encoding yields a quoted, escaped string literal, so quotes or newlines in the term
        // cannot end the literal early.
        string js =
            "window.__hkFind ? window.__hkFind.search(" +
            JsString(trimmed) +
            ") : -1";

        string result =
            await _web.CoreWebView2.ExecuteScriptAsync(js);

        // The result arrives as JSON text; stripping quotes handles a quoted number, and a failed
        // parse leaves n at 0. A missing finder gives -1, so both count as no match.
        int.TryParse(result?.Trim('"'), out int n);

        MatchResult?.Invoke(
            trimmed.Length == 0 || n > 0);
    }

    public void Next()
    {
        // Before the page is ready these calls are dropped, not queued, and their result is not
        // awaited.
        if (_ready)
        {
            _web?.CoreWebView2?.ExecuteScriptAsync(
                "window.__hkFind && window.__hkFind.go(1)");
        }
    }

    public void Previous()
    {
        if (_ready)
        {
            _web?.CoreWebView2?.ExecuteScriptAsync(
                "window.__hkFind && window.__hkFind.go(-1)");
        }
    }

    private static string JsString(string value) => JsonSerializer.Serialize(value);
}
