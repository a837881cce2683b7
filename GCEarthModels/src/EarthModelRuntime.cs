using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using GC.ModelSdk;

namespace GC.EarthModels;

/// <summary>
/// Runtime of the Earth models: RotationModelFactory and RevolutionModelFactory both create it, and
/// it shows the one model of the Earth's two motions.
/// </summary>
public sealed class EarthModelRuntime : IModelRuntime, IDisposable
{
    private EarthView? _view;

    public void Prepare(IModelContext context)
    {
        context.ReportProgress(0.5, "准备地球运动模型");
        context.Log($"[earth-models] 黄赤交角 {EarthView.AxialTilt}°，公转周期 {EarthView.DaysPerYear} 天，自转周期 1 天");
    }

    public Control CreateView(IModelContext context) => _view = new EarthView();

    public void Dispose()
    {
        _view?.DisposeView();
        _view = null;
    }
}

/// <summary>
/// The Sun, the orbit and the Earth, seen obliquely from above the north side of the orbit plane.
/// A simulated clock (days since 1 January, 00:00) moves on by one hour each tick: the Earth goes
/// round the orbit once per 365 days, counter-clockwise seen from above the north pole, and turns
/// once a day, west to east. Its axis keeps one direction all year, tilted 23.5° so that its
/// northern end leans toward the Sun at 夏至.
/// </summary>
public sealed class EarthView : Control
{
    public const double AxialTilt = 23.5;
    public const int DaysPerYear = 365;
    private const double DaysPerTick = 1.0 / 24;
    private const int SummerSolstice = 171;
    private static readonly (string Name, int Day)[] SolarTerms =
        { ("春分", 79), ("夏至", SummerSolstice), ("秋分", 265), ("冬至", 355) };
    // The eye looks down on the orbit plane at this elevation.
    private static readonly double SinView = Math.Sin(25 * Math.PI / 180), CosView = Math.Cos(25 * Math.PI / 180);
    private static readonly Typeface Font = new("Noto Sans CJK SC, Microsoft YaHei, Arial");

    private double _days = 79;
    private DispatcherTimer? _timer;

    public EarthView()
    {
        ClipToBounds = true;
        // This constructor starts the timer.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(25), DispatcherPriority.Render, OnTick);
    }

    public void DisposeView()
    {
        if (_timer == null) return;
        _timer.Stop();
        _timer.Tick -= OnTick;
        _timer = null;
    }

    private void OnTick(object? sender, EventArgs e)
    {
        _days = (_days + DaysPerTick) % DaysPerYear;
        InvalidateVisual();
    }

    /// <summary>Heliocentric angle of the Earth: 春分 in front of the Sun, 夏至 to its right.</summary>
    private static double OrbitAngle(double day) => -Math.PI / 2 + 2 * Math.PI * (day - 79) / DaysPerYear;

    /// <summary>Orbit-plane X (right), Y (away from the eye), Z (north) to a screen offset.</summary>
    private static Vector Screen(double x, double y, double z) => new(x, -(y * SinView + z * CosView));

    /// <summary>How far a direction points toward the eye.</summary>
    private static double TowardEye(double y, double z) => -y * CosView + z * SinView;

    public override void Render(DrawingContext dc)
    {
        var size = Bounds.Size;
        if (size.Width < 80 || size.Height < 80) return;
        dc.FillRectangle(new SolidColorBrush(Color.Parse("#07101F")), new Rect(size));

        var centre = new Point(size.Width / 2, size.Height / 2 + 10);
        double orbit = Math.Min(size.Width * 0.38, size.Height * 0.34 / SinView);
        double earthR = Math.Max(14, orbit * 0.09);
        var orbitPen = new Pen(new SolidColorBrush(Color.Parse("#5C7394")), 1.2);
        dc.DrawEllipse(null, orbitPen, centre, orbit, orbit * SinView);

        foreach (var (name, day) in SolarTerms)
        {
            double a = OrbitAngle(day);
            var p = centre + Screen(Math.Cos(a), Math.Sin(a), 0) * orbit;
            dc.DrawEllipse(new SolidColorBrush(Color.Parse("#9FB4D4")), null, p, 3.5, 3.5);
            Text(dc, name, p.X, p.Y + (Math.Sin(a) > 0 ? -26 : 8), 14, Color.Parse("#CFE0FA"));
        }

        double angle = OrbitAngle(_days);
        double ex = Math.Cos(angle), ey = Math.Sin(angle);
        var earth = centre + Screen(ex, ey, 0) * orbit;
        // The Earth behind the Sun is drawn first, so the Sun covers it.
        bool behind = TowardEye(ey, 0) < 0;
        if (behind) DrawEarth(dc, earth, earthR, ex, ey);
        dc.DrawEllipse(new SolidColorBrush(Color.Parse("#FFB52E")), new Pen(new SolidColorBrush(Color.Parse("#FFE08A")), 3),
            centre, orbit * 0.11, orbit * 0.11);
        Text(dc, "太阳", centre.X, centre.Y - 9, 14, Color.Parse("#4A2A00"));
        if (!behind) DrawEarth(dc, earth, earthR, ex, ey);

        var date = new DateTime(2025, 1, 1).AddDays(_days);
        Text(dc, "地球的自转与公转", 24, 18, 20, Colors.White, TextAlignment.Left);
        Text(dc, $"第 {(int)_days + 1} 天 · {date:M月d日 H时}", 24, 50, 16, Color.Parse("#FFD36B"), TextAlignment.Left);
        Text(dc, "自转：自西向东，一天一周    公转：自北极上空看逆时针，一年一周", 24, size.Height - 34, 13,
            Color.Parse("#9FB4D4"), TextAlignment.Left);
    }

    /// <summary>
    /// The Earth at orbit position (ex, ey): its day half faces the Sun, the night half away from
    /// it; the axis, the equator and a marker on the equator that turns with the day.
    /// </summary>
    private void DrawEarth(DrawingContext dc, Point c, double r, double ex, double ey)
    {
        dc.DrawEllipse(new SolidColorBrush(Color.Parse("#1A2740")), null, c, r, r);

        // Sun direction (-ex, -ey, 0). The terminator is the great circle across it; seen from the
        // eye it is a half-ellipse whose width is how far the Sun direction points toward the eye.
        var toSun = Screen(-ex, -ey, 0);
        var along = toSun / toSun.Length;
        var across = new Vector(-along.Y, along.X);
        double k = TowardEye(-ey, 0);
        var lit = new StreamGeometry();
        using (var ctx = lit.Open())
        {
            for (int i = 0; i <= 32; i++)
            {
                double t = -Math.PI / 2 + Math.PI * i / 32;
                var p = c + (along * Math.Cos(t) + across * Math.Sin(t)) * r;
                if (i == 0) ctx.BeginFigure(p, true); else ctx.LineTo(p);
            }
            for (int i = 32; i >= 0; i--)
            {
                double t = -Math.PI / 2 + Math.PI * i / 32;
                ctx.LineTo(c + (along * (-k * Math.Cos(t)) + across * Math.Sin(t)) * r);
            }
            ctx.EndFigure(true);
        }
        dc.DrawGeometry(new SolidColorBrush(Color.Parse("#3C8DDE")), null, lit);
        dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.Parse("#8EC5FF")), 1), c, r, r);

        // The north pole leans toward where the Sun stands at 夏至, the same way all year.
        double s = OrbitAngle(SummerSolstice), tilt = AxialTilt * Math.PI / 180;
        double nx = -Math.Cos(s) * Math.Sin(tilt), ny = -Math.Sin(s) * Math.Sin(tilt), nz = Math.Cos(tilt);
        var axis = Screen(nx, ny, nz) * r * 1.5;
        dc.DrawLine(new Pen(new SolidColorBrush(Colors.White), 1.6), c - axis, c + axis);
        Text(dc, "N", (c + axis).X, (c + axis).Y - 18, 12, Colors.White);

        // Equator basis e1, e2 ⟂ n, with e1 × e2 = n: the angle grows west to east.
        double l = Math.Sqrt(nx * nx + ny * ny);
        double e1x = -ny / l, e1y = nx / l;
        double e2x = -nz * e1y, e2y = nz * e1x, e2z = nx * e1y - ny * e1x;
        var equator = new StreamGeometry();
        using (var ctx = equator.Open())
        {
            for (int i = 0; i <= 48; i++)
            {
                double a = 2 * Math.PI * i / 48;
                var p = c + Screen(Math.Cos(a) * e1x + Math.Sin(a) * e2x, Math.Cos(a) * e1y + Math.Sin(a) * e2y,
                    Math.Sin(a) * e2z) * r;
                if (i == 0) ctx.BeginFigure(p, false); else ctx.LineTo(p);
            }
            ctx.EndFigure(false);
        }
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(150, 255, 230, 160)), 1), equator);

        double spin = 2 * Math.PI * (_days % 1);
        double mx = Math.Cos(spin) * e1x + Math.Sin(spin) * e2x;
        double my = Math.Cos(spin) * e1y + Math.Sin(spin) * e2y;
        double mz = Math.Sin(spin) * e2z;
        var marker = c + Screen(mx, my, mz) * r;
        bool seen = TowardEye(my, mz) > 0;
        dc.DrawEllipse(seen ? new SolidColorBrush(Color.Parse("#FF4D4D")) : null,
            new Pen(new SolidColorBrush(Color.Parse("#FF4D4D")), 1.5), marker, 4, 4);
    }

    private static void Text(DrawingContext dc, string text, double x, double y, double size, Color color,
        TextAlignment align = TextAlignment.Center)
    {
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Font, size,
            new SolidColorBrush(color));
        dc.DrawText(ft, new Point(align == TextAlignment.Center ? x - ft.Width / 2 : x, y));
    }
}
