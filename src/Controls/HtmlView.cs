/*
 * Shows read-only HTML in a WebView2 that exists only while the control is visible. Becoming
 * visible creates it, applies settings and renders; becoming hidden disposes it and resets the
 * remembered width and the height. Html changes re-render only while a live core exists. The _web
 * field is the one shared handle. Every async step checks that it still holds the same instance
 * before touching the control, because the view can be torn down or replaced while a call is in
 * flight.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace ValvoVio.Controls;

/// <summary>Read-only HTML display: a WebView2 that sizes its own height to its content.
/// WebView2 reads page internals via cross-process, asynchronous calls, so we measure the
/// content with a single <c>ExecuteScriptAsync("document.body.scrollHeight")</c> after each
/// navigation and on width changes.</summary>
public partial class HtmlView : UserControl
{
    public static readonly DependencyProperty HtmlProperty = DependencyProperty.Register(
        nameof(Html), typeof(string), typeof(HtmlView),
        new PropertyMetadata("", (d, _) => ((HtmlView)d).OnHtmlChanged()));

    public string Html
    {
        get => (string)GetValue(HtmlProperty);
        set => SetValue(HtmlProperty, value);
    }

    WebView2? _web;
    bool _navigating;

    public HtmlView()
    {
        InitializeComponent();
        IsVisibleChanged += OnIsVisibleChanged;
        SizeChanged += OnSizeChanged;
    }

    void OnHtmlChanged()
    {
        // Before the core is ready nothing is rendered here; CreateAsync renders the current Html
        // once initialization finishes.
        if (IsVisible && _web?.CoreWebView2 != null)
            Render();
    }

    async void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
            await CreateAsync();
        else
            Teardown();
    }

    void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only width changes of more than 1 px trigger a measure. Setting Height in MeasureHeight
        // raises SizeChanged again, and with the width unchanged this check stops a measuring
        // loop.
        if (_web?.CoreWebView2 != null && IsVisible && Math.Abs(ActualWidth - _lastWidth) > 1)
        {
            _lastWidth = ActualWidth;
            MeasureHeight();
        }
    }

    double _lastWidth = -1;

    async Task CreateAsync()
    {
        if (_web != null) return;
        var web = new WebView2();
        // _web is set before the await so that a Teardown during initialization clears it, which
        // the identity checks below detect.
        _web = web;
        Host.Child = web;

        try { await web.EnsureCoreWebView2Async(null); }
        catch
        {
            // The field and host are cleared only if no Teardown or newer CreateAsync has replaced
            // this instance in the meantime.
            if (_web == web)
            {
                _web = null;
                Host.Child = null;
            }
            web.Dispose();
            return;
        }
        if (_web != web)
        {
            // Display was torn down while WebView2 initialized.
            web.Dispose();
            return;
        }
        web.CoreWebView2!.Settings.AreDefaultContextMenusEnabled = false;
        web.CoreWebView2.Settings.AreDevToolsEnabled = false;
        web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(0xF7, 0xF7, 0xF7);

        web.NavigationCompleted += OnNavigationCompleted;
        Render();
    }

    void Teardown()
    {
        var web = _web;
        if (web == null) return;
        _web = null;
        web.NavigationCompleted -= OnNavigationCompleted;
        Host.Child = null;
        web.Dispose();
        _lastWidth = -1;
        // NaN returns Height to automatic sizing until the next measurement.
        Height = double.NaN;
    }

    void Render()
    {
        if (_web?.CoreWebView2 == null) return;
        // Only navigations started here lead to a measurement; OnNavigationCompleted clears the
        // flag.
        _navigating = true;
        _web.CoreWebView2.NavigateToString(BuildPage(Html ?? ""));
    }

    void OnNavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
    {
        // A navigation cancelled by a newer one is skipped, so the newer page's completion measures.
        if (!_navigating || !e.IsSuccess) return;
        _navigating = false;
        MeasureHeight();
    }

    async void MeasureHeight()
    {
        var web = _web;
        if (web?.CoreWebView2 == null) return;
        // The script result is JSON text. For example, "312" gives Height 316; a result that does
        // not parse, or is 0, leaves Height unchanged.
        string result = await web.CoreWebView2.ExecuteScriptAsync("document.body.scrollHeight");
        if (web != _web) return; // torn down / replaced while awaiting
        if (double.TryParse(result, NumberStyles.Any, CultureInfo.InvariantCulture, out double h) && h > 0)
            Height = h + 4;
    }

    /// <summary>
    /// The fragment is inserted into the body unescaped. Overflow is hidden because the control's
    /// own height is meant to show all the content.
    /// </summary>
    static string BuildPage(string html) => """
<!DOCTYPE html>
<html>
<head>
<meta charset="utf-8">
<style>
  html, body { margin: 0; padding: 0; background: #F7F7F7; overflow: hidden; }
  body {
    font-family: 'Segoe UI', sans-serif;
    font-size: 14px;
    line-height: 1.55;
    color: #333;
    padding: 2px 0;
    word-break: break-word;
  }
  b, strong { font-weight: 600; }
  i, em { font-style: italic; }
  u { text-decoration: underline; }
  ul, ol { padding-left: 1.4em; margin: 0.3em 0; }
  li { margin-bottom: 3px; }
  p { margin: 0 0 0.4em 0; }
  p:empty { min-height: 1em; }
  img { max-width: 100%; height: auto; border-radius: 4px; }
  a { color: #2563EB; }
</style>
</head>
<body>
""" + html + """
</body>
</html>
""";
}
