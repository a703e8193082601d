/*
 * Wraps an HTML fragment in a complete read-only page with fixed styling and adds a script object,
 * window.__hkFind, for in-page search. The fragment is concatenated into the body unescaped. All
 * search state lives in that object: matches holds the mark elements of the last search and index
 * the current one. So clear, highlight, go and search must run on the same loaded page, and a new
 * navigation starts with empty state.
 */
namespace ValvoVio.Controls;

/// <summary>Naslag content viewer: read-only HTML page with an in-page find helper
/// (<c>window.__hkFind</c>). The page renders whatever HTML it is given.</summary>
internal static class NaslagPage
{
    /// <summary>
    /// search(term) calls highlight, which first unwraps old marks; normalize merges the split text
    /// back. It then finds case-insensitive matches per text node outside script, style and mark
    /// elements. Nodes are collected before any are replaced so the walker is not disturbed. search
    /// returns the count and selects the first match; an empty term only clears and returns 0.
    /// Example: in "xAbyab", the term "ab" gives two marks, keeping their original case. go(1)
    /// returns 1, and go(-1) from there wraps to 2. A match split across elements, like
    /// "a&lt;b&gt;b&lt;/b&gt;", is not found.
    /// </summary>
    public static string Build(string html) => """
<!DOCTYPE html>
<html>
<head>
<meta charset="utf-8">
<style>
  html, body { margin: 0; padding: 0; background: #FFFFFF; }
  body {
    font-family: 'Segoe UI', sans-serif;
    font-size: 16px;
    line-height: 1.6;
    color: #1C1C1E;
    padding: 8px 12px 16px 12px;
    word-break: break-word;
  }
  b, strong { font-weight: 600; }
  i, em { font-style: italic; }
  u { text-decoration: underline; }
  a { color: #0a84ff; text-decoration: none; }
  ul, ol { padding-left: 1.5em; margin: 0.5em 0; }
  ol { padding-left: 2.4em; }
  li { margin-bottom: 6px; }
  li br { display: none; }
  p, div { margin: 0.5em 0 0 0; }
  p:empty { min-height: 1em; }
  img { max-width: 100%; height: auto; display: block; margin: 0.5em auto; border-radius: 4px; }
  br { content: ""; display: block; margin-top: 0.5em; }
  body > :first-child { margin-top: 0; }
  mark.hk-find { background: #ffe27a; color: inherit; border-radius: 2px; padding: 0 1px; }
  mark.hk-current { background: #ff9f0a; color: #1c1c1e; }
</style>
</head>
<body>
""" + html + """
</body>
<script>
window.__hkFind = {
  matches: [], index: -1,
  clear: function () {
    var marks = document.querySelectorAll('mark.hk-find');
    for (var i = 0; i < marks.length; i++) {
      var m = marks[i], p = m.parentNode;
      if (!p) continue;
      p.replaceChild(document.createTextNode(m.textContent), m);
      p.normalize();
    }
    this.matches = []; this.index = -1;
  },
  highlight: function (term) {
    this.clear();
    if (!term) return 0;
    var lc = term.toLowerCase(), len = term.length;
    var walker = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT, {
      acceptNode: function (node) {
        if (!node.nodeValue || node.nodeValue.toLowerCase().indexOf(lc) === -1) return NodeFilter.FILTER_REJECT;
        var pn = node.parentNode ? node.parentNode.nodeName : '';
        if (pn === 'SCRIPT' || pn === 'STYLE' || pn === 'MARK') return NodeFilter.FILTER_REJECT;
        return NodeFilter.FILTER_ACCEPT;
      }
    });
    var nodes = [];
    while (walker.nextNode()) nodes.push(walker.currentNode);
    for (var i = 0; i < nodes.length; i++) {
      var node = nodes[i], text = node.nodeValue, lower = text.toLowerCase();
      var frag = document.createDocumentFragment(), last = 0, idx = lower.indexOf(lc);
      while (idx !== -1) {
        if (idx > last) frag.appendChild(document.createTextNode(text.substring(last, idx)));
        var mark = document.createElement('mark');
        mark.className = 'hk-find';
        mark.textContent = text.substr(idx, len);
        frag.appendChild(mark);
        this.matches.push(mark);
        last = idx + len;
        idx = lower.indexOf(lc, last);
      }
      if (last < text.length) frag.appendChild(document.createTextNode(text.substring(last)));
      if (node.parentNode) node.parentNode.replaceChild(frag, node);
    }
    return this.matches.length;
  },
  go: function (dir) {
    if (this.matches.length === 0) return 0;
    if (this.index >= 0 && this.index < this.matches.length) this.matches[this.index].classList.remove('hk-current');
    this.index += dir;
    if (this.index < 0) this.index = this.matches.length - 1;
    if (this.index >= this.matches.length) this.index = 0;
    var cur = this.matches[this.index];
    cur.classList.add('hk-current');
    cur.scrollIntoView({ block: 'center', inline: 'nearest' });
    return this.index + 1;
  },
  search: function (term) {
    var count = this.highlight(term);
    this.index = -1;
    if (count > 0) this.go(1);
    return count;
  }
};
</script>
</html>
""";
}
