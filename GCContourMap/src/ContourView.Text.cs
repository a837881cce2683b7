using System;
using System.Globalization;
using Avalonia;
using Avalonia.Media;

namespace GC.ContourMap;

public sealed partial class ContourView
{
    /// <summary>
    /// Draws one line with Font, its top at y and its left end, middle or right end at x as align
    /// says.
    /// </summary>
    private static void Text(DrawingContext dc, string text, double x, double y, double size, Color color,
        bool bold = false, TextAlignment align = TextAlignment.Left)
    {
        var typeface = new Typeface(Font.FontFamily, FontStyle.Normal, bold ? FontWeight.Bold : FontWeight.Normal);
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, size,
            new SolidColorBrush(color));
        double left = align switch
        {
            TextAlignment.Center => x - ft.Width / 2,
            TextAlignment.Right => x - ft.Width,
            _ => x,
        };
        dc.DrawText(ft, new Point(left, y));
    }

    /// <summary>
    /// The current step's name and its progress at the top left, ending above the projection
    /// caption at y = 44.
    /// </summary>
    private void DrawStepBadge(DrawingContext dc, Size size)
    {
        var box = new Rect(12, 6, Math.Min(200, size.Width - 24), 32);
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(225, CInk.R, CInk.G, CInk.B)),
            new Pen(new SolidColorBrush(CAccent), 1), box, 6, 6);
        Text(dc, $"{(int)_step + 1}. {T($"flow.step.{(int)_step}")}", box.X + 10, box.Y + 4, 12, Colors.White, bold: true);
        Text(dc, $"{Math.Clamp(_anim, 0, 1):P0}", box.Right - 10, box.Y + 5, 11, CLine, align: TextAlignment.Right);
        var track = new Rect(box.X + 10, box.Bottom - 8, box.Width - 20, 3);
        dc.FillRectangle(new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)), track);
        dc.FillRectangle(new SolidColorBrush(CCutting), track.WithWidth(track.Width * Math.Clamp(_anim, 0, 1)));
    }
}
