/*
 * Draws a line chart of session distress scores. Sessions are ordered by CreatedAt and spaced
 * evenly across the width, and start and end scores form two series on a 0–10 vertical scale.
 * Setting Sessions replaces the list and requests a redraw. Nothing is drawn for an empty list or
 * a control too small to hold the plot. Gridlines, ticks and date labels come first, so the series
 * lie on top.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValvoVio.Models;

namespace ValvoVio.Controls;

public sealed class SudTrendChart : FrameworkElement
{
    private static readonly Brush BeginBrush = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xeb));
    private static readonly Brush EndBrush = new SolidColorBrush(Color.FromRgb(0x0f, 0x9d, 0x58));
    private static readonly Brush GridBrush = new SolidColorBrush(Color.FromRgb(0xe0, 0xe0, 0xe0));
    private static readonly Brush LabelBrush = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
    private static readonly Typeface LabelFace = new Typeface("Segoe UI");
    private static readonly CultureInfo Nl = new CultureInfo("nl-NL");

    private IReadOnlyList<TherapySession> _sessions = [];

    public IReadOnlyList<TherapySession> Sessions
    {
        get => _sessions;
        set
        {
            // A null assignment becomes an empty list, so OnRender never sees null.
            _sessions = value ?? [];
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Spacing follows index, not elapsed time: sessions a day or a month apart sit equally far
        // apart.
        var ordered = _sessions.OrderBy(s => s.CreatedAt).ToList();
        int n = ordered.Count;
        if (n == 0)
        {
            return;
        }

        double w = ActualWidth, h = ActualHeight;
        // lpad leaves room for the level labels, bpad for ticks and dates below, tpad so a point
        // at 10 is not cut off.
        const double lpad = 26, bpad = 20, tpad = 6;
        double plotW = w - lpad;
        double plotH = h - bpad - tpad;
        if (plotW <= 0 || plotH <= 0)
        {
            return;
        }

        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // With plotW 300 and n 4, sessions land at x 26, 126, 226 and 326; a single session is
        // centred at 176.
        double XForIndex(int t) => lpad + (n <= 1 ? plotW / 2 : plotW * t / (n - 1));
        // With plotH 100, score 10 maps to y 6 and score 0 to y 106.
        double YForScore(int v) => tpad + plotH - (v / 10.0) * plotH;

        FormattedText Text(string s) =>
            new(s, Nl, FlowDirection.LeftToRight, LabelFace, 10, LabelBrush, pixelsPerDip);

        // alignEnd puts the label's right edge on the tick, and the clamp keeps the text inside
        // the control's width.
        void DateLabel(int index, bool alignEnd)
        {
            var ft = Text(ordered[index].CreatedAt.ToString("d MMM", Nl));
            double fx = XForIndex(index) - (alignEnd ? ft.Width : 0);
            fx = Math.Max(0, Math.Min(w - ft.Width, fx));
            dc.DrawText(ft, new Point(fx, tpad + plotH + 5));
        }

        void Series(Func<TherapySession, int?> pick, Brush brush)
        {
            var pen = new Pen(brush, 2);
            Point? prev = null;
            for (int t = 0; t < n; t++)
            {
                int? pv = pick(ordered[t]);
                // A missing score is skipped, and the line joins the previous present point: start
                // scores 7, none, 4 draw one segment from the first to the third session.
                if (pv is not int v)
                {
                    continue;
                }
                var p = new Point(XForIndex(t), YForScore(v));
                if (prev is Point q)
                {
                    dc.DrawLine(pen, q, p);
                }
                dc.DrawEllipse(brush, null, p, 3, 3);
                prev = p;
            }
        }

        var grid = new Pen(GridBrush, 1);
        var tick = new Pen(LabelBrush, 1);
        foreach (int lvl in new[] { 0, 5, 10 })
        {
            double py = YForScore(lvl);
            dc.DrawLine(grid, new Point(lpad, py), new Point(w, py));
            var ft = Text(lvl.ToString());
            dc.DrawText(ft, new Point(lpad - ft.Width - 4, py - ft.Height / 2));
        }

        for (int t = 0; t < n; t++)
        {
            double px = XForIndex(t);
            dc.DrawLine(tick, new Point(px, tpad + plotH), new Point(px, tpad + plotH + 4));
        }
        if (n == 1)
        {
            DateLabel(0, false);
        }
        else
        {
            DateLabel(0, false);
            DateLabel(n - 1, true);
        }

        // End scores are drawn last, so they cover start scores where the two coincide.
        Series(s => s.SudStart, BeginBrush);
        Series(s => s.SudEnd, EndBrush);
    }
}
