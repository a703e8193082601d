/*
 * Produces one self-contained HTML page for a WebView2 control: a contenteditable div styled with
 * the two colours, plus script that sends the div's innerHTML to the host through
 * chrome.webview.postMessage whenever it differs from lastContent. Reports come from typing, from
 * losing focus, and from every window-level function the host calls by script. setContent is the
 * exception: it updates lastContent without posting, so loaded content is not echoed back. Pasting
 * inserts plain text only, escaping &, < and > and turning each line break into <br>, so a\r\nb<c
 * becomes a<br>b&lt;c.
 */
namespace ValvoVio.Controls;

// Builds the embedded WebView2 rich-text editor page, with the given text and
// background colours baked in. Using contenteditable instead of a RichTextBox
// gives real formatting (colours included).
internal static class EditorHtml
{
    /// <summary>
    /// In the $$ raw string, single braces stay literal CSS and script, and only the double-braced
    /// colours are interpolated, inserted verbatim into the style rules. Clicks on host toolbar
    /// buttons take focus away, so blur stores the selection range and any enclosing link; each
    /// host command restores that range first and then clears it. getLinkHref refreshes the stored
    /// link from the live selection when it lies in the editor. insertLink rewrites that link's
    /// href if the link is still attached. Otherwise it wraps non-blank selected text in a new link
    /// and places the caret after it, or inserts fallbackHtml as link text followed by a space.
    /// </summary>
    public static string Page(string textColor, string backgroundColor) => $$"""
<!DOCTYPE html>
<html>
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <style>
    * { box-sizing: border-box; }
    html, body { margin: 0; padding: 0; height: 100%; background: {{backgroundColor}}; }
    #editor {
      font-family: 'Segoe UI', sans-serif;
      font-size: 16px;
      line-height: 1.6;
      color: {{textColor}};
      min-height: 100vh;
      padding: 10px 12px;
      outline: none;
      word-break: break-word;
      cursor: text;
    }
    b, strong { font-weight: 600; }
    i, em { font-style: italic; }
    u { text-decoration: underline; }
    ul, ol { padding-left: 1.5em; margin: 0.5em 0; }
    ol { padding-left: 2.4em; }
    li { margin-bottom: 4px; }
    p { margin: 0 0 0.5em 0; }
    p:empty { min-height: 1em; }
    img { max-width: 100%; height: auto; border-radius: 4px; }
    a { color: #2563EB; }
    h2 { font-size: 18px; font-weight: 600; margin: 0.8em 0 0.3em; }
    h3 { font-size: 16px; font-weight: 600; margin: 0.6em 0 0.2em; }
  </style>
</head>
<body>
  <div id="editor" contenteditable="true"></div>
  <script>
    var editor = document.getElementById('editor');
    var lastContent = '';
    var savedSelection = null;
    var savedAnchor = null;

    function postContent(html) {
      if (window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessage(html);
      }
    }

    // Paste as plain text (formatting stripped) but keep line breaks.
    editor.addEventListener('paste', function (e) {
      e.preventDefault();
      var text = (e.clipboardData || window.clipboardData).getData('text/plain');
      var html = text
        .replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;')
        .replace(/\r\n|\r|\n/g, '<br>');
      document.execCommand('insertHTML', false, html);
    });

    editor.addEventListener('input', function () {
      var html = editor.innerHTML;
      if (html !== lastContent) { lastContent = html; postContent(html); }
    });

    editor.addEventListener('blur', function () {
      var sel = window.getSelection();
      if (sel && sel.rangeCount > 0) {
        savedSelection = sel.getRangeAt(0).cloneRange();
        savedAnchor = anchorAt(savedSelection);
      }
      var html = editor.innerHTML;
      if (html !== lastContent) { lastContent = html; postContent(html); }
    });

    function restoreSelection() {
      editor.focus();
      if (savedSelection) {
        var sel = window.getSelection();
        sel.removeAllRanges();
        sel.addRange(savedSelection);
      }
    }

    // ── Functions invoked from C# via ExecuteScriptAsync ──────────────────────
    window.setContent = function (html) {
      editor.innerHTML = html;
      lastContent = html;
    };

    window.focusEditor = function () { restoreSelection(); };

    window.setEditable = function (on) {
      editor.contentEditable = on ? 'true' : 'false';
    };

    window.execFormatCommand = function (command) {
      restoreSelection();
      savedSelection = null;
      document.execCommand(command, false, null);
      var html = editor.innerHTML;
      lastContent = html;
      postContent(html);
    };

    window.setTextColor = function (color) {
      restoreSelection();
      savedSelection = null;
      // Emit <span style="color:…"> instead of <font> so the sanitizer keeps it.
      document.execCommand('styleWithCSS', false, true);
      document.execCommand('foreColor', false, color);
      var html = editor.innerHTML;
      lastContent = html;
      postContent(html);
    };

    window.insertHtml = function (html) {
      restoreSelection();
      savedSelection = null;
      document.execCommand('insertHTML', false, html);
      var h = editor.innerHTML;
      lastContent = h;
      postContent(h);
    };

    function anchorAt(range) {
      if (!range) return null;
      var node = range.commonAncestorContainer;
      while (node && node !== editor) {
        if (node.nodeType === 1 && node.tagName === 'A') return node;
        node = node.parentNode;
      }
      return null;
    }

    window.getLinkHref = function () {
      var sel = window.getSelection();
      if (sel && sel.rangeCount > 0) {
        var rng = sel.getRangeAt(0);
        var node = rng.commonAncestorContainer;
        if (editor === node || editor.contains(node)) {
          savedAnchor = anchorAt(rng);
        }
      }
      return (savedAnchor && savedAnchor.isConnected) ? (savedAnchor.getAttribute('href') || '') : '';
    };

    window.removeLink = function () {
      var a = savedAnchor;
      if (!a || !a.parentNode) return;
      var parent = a.parentNode;
      while (a.firstChild) parent.insertBefore(a.firstChild, a);
      parent.removeChild(a);
      parent.normalize();
      savedSelection = null; savedAnchor = null;
      var h = editor.innerHTML; lastContent = h; postContent(h);
    };

    // Wraps the current selection in a link, or inserts fallbackHtml as the link
    // text when there is no selection. More reliable than execCommand('createLink')
    // for non-standard URL schemes (hypno://…). When the selection is already inside
    // a link, edits that link's href in place.
    window.insertLink = function (href, fallbackHtml) {
      if (savedAnchor && savedAnchor.isConnected) {
        savedAnchor.setAttribute('href', href);
        savedSelection = null; savedAnchor = null;
        var he = editor.innerHTML; lastContent = he; postContent(he);
        return;
      }
      editor.focus();
      var sel = window.getSelection();
      var range = (savedSelection && !savedSelection.collapsed) ? savedSelection : null;
      if (savedSelection) { sel.removeAllRanges(); sel.addRange(savedSelection); }
      savedSelection = null;
      var wrapped = false;
      if (range && range.toString().trim().length > 0) {
        try {
          var a = document.createElement('a');
          a.setAttribute('href', href);
          a.appendChild(range.extractContents());
          range.insertNode(a);
          var after = document.createRange();
          after.setStartAfter(a);
          after.collapse(true);
          sel.removeAllRanges();
          sel.addRange(after);
          wrapped = true;
        } catch (e) { wrapped = false; }
      }
      if (!wrapped) {
        document.execCommand('insertHTML', false, '<a href="' + href + '">' + fallbackHtml + '</a> ');
      }
      var h = editor.innerHTML;
      lastContent = h;
      postContent(h);
    };
  </script>
</body>
</html>
""";
}
