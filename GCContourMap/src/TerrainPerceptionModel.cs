/*
 * Builds a square height grid from analytic formulas for a terrain kind or a landform, then
 * derives peaks, steep spots, a descent path and contour lines from it. Each constructor runs one
 * builder, which fills Heights and sets MinHeight and MaxHeight, and then runs BuildFeatures,
 * which reads those values. The landform builders replace Tags with their own. Callers address the
 * grid by normalized (u, v) in [0, 1], where u picks the column x and v the row y. ContourLevels
 * supplies levels, and ExtractContour turns each level into polylines by marching squares, then
 * joins the segments through rounded endpoint keys.
 */
using System;
using System.Collections.Generic;

namespace GC.ContourMap;

/// <summary>
/// Heights is indexed [y, x], and grid point x maps to u = x / (Size - 1), so u = 0 and u = 1 are
/// the first and last columns.
/// </summary>
public sealed class TerrainField
{
    /// <summary>
    /// Size must be at least 2, because every builder divides by Size - 1. BuildFeatures only
    /// samples interior cells, so with Size 8 or less no peaks, cliffs or river are found.
    /// </summary>
    public TerrainField(TerrainKind kind = TerrainKind.Mountain, int size = 192)
    {
        Size = size; Kind = kind; Heights = new float[size, size]; Build(kind);
    }

    /// <summary>
    /// Kind is fixed to Mountain here, so EffectiveInterval gives 100 m contours for every
    /// landform.
    /// </summary>
    public TerrainField(LandformKind landform, int size = 192)
    {
        Size = size; Kind = TerrainKind.Mountain; Landform = landform; Heights = new float[size, size]; BuildLandform(landform);
    }

    public int Size { get; }
    public float[,] Heights { get; }
    public float MinHeight { get; private set; }
    public float MaxHeight { get; private set; }
    public TerrainKind Kind { get; }
    public LandformKind? Landform { get; }
    public float Interval { get; init; } = 100f; // meters between contour levels (built)

    // Effective contour interval per terrain type: hill 10 m, plain 5 m,
    // every other type 100 m.
    public float EffectiveInterval => Kind switch
    {
        TerrainKind.Hill => 10f,
        TerrainKind.Plain => 5f,
        _ => 100f,
    };

    // Geomorphologic points of interest: (u, v, radius, feature).
    public List<(double U, double V, double R, TerrainFeature F)> Tags { get; } = new()
    {
        (0.34, 0.34, 0.045, TerrainFeature.Peak),
        (0.66, 0.52, 0.042, TerrainFeature.Peak),
        (0.50, 0.44, 0.055, TerrainFeature.Saddle),
        (0.90, 0.45, 0.035, TerrainFeature.Cliff),
        (0.22, 0.70, 0.045, TerrainFeature.Ridge),
        (0.50, 0.22, 0.040, TerrainFeature.Valley),
    };

    // Derived features: river path, peaks and cliffs.
    public List<(double u, double v)> River { get; } = new();
    /// <summary>
    /// BuildFeatures sorts this list highest first, and the river starts at Peaks[0].
    /// </summary>
    public List<(double U, double V, float H)> Peaks { get; } = new();
    public List<(double U, double V)> Cliffs { get; } = new();

    /// <summary>
    /// Nearest-neighbour lookup: u and v are scaled to grid indices, rounded and clamped, so points
    /// outside [0, 1] read the border cells. With Size 192, u = 0.5 gives 95.5, which rounds to
    /// column 96.
    /// </summary>
    public float HeightAt(double u, double v)
    {
        int x = (int)Math.Round(u * (Size - 1));
        int y = (int)Math.Round(v * (Size - 1));
        x = Math.Clamp(x, 0, Size - 1);
        y = Math.Clamp(y, 0, Size - 1);
        return Heights[y, x];
    }

    /// <summary>
    /// Bilinear interpolation between the four surrounding cells. Clamping u and v first keeps x0
    /// and y0 inside the grid, and at u = 1 both x0 and x1 are Size - 1 with tx = 0. Example: fu =
    /// 10.25 gives x0 = 10, x1 = 11, tx = 0.25, so top = 0.75 a + 0.25 b.
    /// </summary>
    public float SampleSmooth(double u, double v)
    {
        double fu = Math.Clamp(u, 0, 1) * (Size - 1);
        double fv = Math.Clamp(v, 0, 1) * (Size - 1);
        int x0 = (int)Math.Floor(fu);
        int y0 = (int)Math.Floor(fv);
        int x1 = Math.Min(x0 + 1, Size - 1);
        int y1 = Math.Min(y0 + 1, Size - 1);
        double tx = fu - x0;
        double ty = fv - y0;
        float a = Heights[y0, x0], b = Heights[y0, x1], c = Heights[y1, x0], d = Heights[y1, x1];
        double top = a * (1 - tx) + b * tx;
        double bottom = c * (1 - tx) + d * tx;
        return (float)(top * (1 - ty) + bottom * ty);
    }

    private void Build(TerrainKind kind)
    {
        switch (kind)
        {
            case TerrainKind.Mountain: BuildMountain(); break;
            case TerrainKind.Basin: BuildBasin(); break;
            case TerrainKind.Hill: BuildHill(); break;
            case TerrainKind.Plateau: BuildPlateau(); break;
            case TerrainKind.Plain: BuildPlain(); break;
        }
        // The default tags mark the mountain layout; the other kinds have no preset tags.
        if (kind != TerrainKind.Mountain) Tags.Clear();
        // This must follow the builder, because the peak threshold and the river stop both use the
        // MaxHeight and MinHeight the builder just set.
        BuildFeatures();
    }

    private void BuildMountain()
    {
        // Four elliptical Gaussian bumps on a 120 m base. The first two sit at the centres of the
        // default Peak tags.
        var peaks = new[]
        {
            (U: 0.34, V: 0.34, H: 1180.0, WX: 0.26, WY: 0.24),
            (U: 0.66, V: 0.52, H: 860.0, WX: 0.20, WY: 0.20),
            (U: 0.22, V: 0.70, H: 520.0, WX: 0.18, WY: 0.16),
            (U: 0.78, V: 0.22, H: 430.0, WX: 0.16, WY: 0.15),
        };
        float min = float.MaxValue, max = float.MinValue;
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
        {
            double u = x / (double)(Size - 1);
            double v = y / (double)(Size - 1);
            double h = 120;
            foreach (var p in peaks)
            {
                double dx = (u - p.U) / p.WX;
                double dy = (v - p.V) / p.WY;
                double d = dx * dx + dy * dy;
                // At one width from a centre (d = 1), a bump adds exp(-1.15) ≈ 0.317 of its
                // height, so the 1180 m peak still adds about 374 m there.
                h += p.H * Math.Exp(-d * 1.15);
            }
            // Since 0.8² + 0.6² = 1, diag is the exact distance from the line through (0.5, 0.44)
            // with normal (0.8, 0.6). That line passes under the default Saddle tag.
            double diag = Math.Abs((u - 0.5) * 0.8 + (v - 0.44) * 0.6);
            // The trough is 210 m deep on the line and falls off as a Gaussian. At diag = 0.04 it
            // removes 210 · e⁻¹ ≈ 77 m.
            h -= 210 * Math.Exp(-(diag * diag) / 0.0016);
            // Raises the east strip by 260 m across only 0.035 of the width, about 7 cells at Size
            // 192. This steep step is where the default Cliff tag at (0.90, 0.45) sits.
            if (u > 0.86 && v > 0.18 && v < 0.72) h += 260 * SmoothStep(0.86, 0.895, u);
            // A ramp that adds up to 90 m at the corner u = 0, v = 1 and fades to zero at u = 0.3
            // and at v = 0.6.
            if (u < 0.3 && v > 0.6) h += 90 * (1 - u / 0.3) * ((v - 0.6) / 0.4);
            h += 18 * Math.Sin(u * 9.1) * Math.Cos(v * 7.7);
            // Heights are floored at zero here, as in every builder.
            float hf = (float)Math.Max(0, h);
            Heights[y, x] = hf;
            min = Math.Min(min, hf);
            max = Math.Max(max, hf);
        }
        MinHeight = min;
        MaxHeight = max;
    }

    private void BuildBasin()
    {
        float min = float.MaxValue, max = float.MinValue;
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
        {
            double u = x / (double)(Size - 1);
            double v = y / (double)(Size - 1);
            double cx = u - 0.5, cy = v - 0.5;
            // r is 1 at the edge midpoints and about 1.414 at the corners.
            double r = Math.Sqrt(cx * cx + cy * cy) * 2;
            // Clamping r at 1.15 flattens the corners at 160 + 900 · 1.15^2.2 ≈ 1384 m. The bowl
            // floor at the centre is 160 m.
            double h = 160 + 900 * Math.Pow(Math.Clamp(r, 0, 1.15), 2.2);
            // Atan2 gives the direction in radians, so notch measures the angular distance from
            // the 0.5 rad direction. Within 0.35 rad of it, up to 320 m is cut, and the cut fades
            // to zero at r = 1. At r = 0.5 on that direction, 160 m is removed.
            double notch = Math.Abs(Math.Atan2(cy, cx) - 0.5);
            if (notch < 0.35) h -= 320 * (1 - notch / 0.35) * (1 - Math.Clamp(r, 0, 1));
            h += 14 * Math.Sin(u * 7.3) * Math.Cos(v * 6.1);
            float hf = (float)Math.Max(0, h);
            Heights[y, x] = hf;
            min = Math.Min(min, hf);
            max = Math.Max(max, hf);
        }
        MinHeight = min;
        MaxHeight = max;
    }

    private void BuildHill()
    {
        // Five round bumps, 88 to 140 m high, on a 60 m base. The 10 m EffectiveInterval for hills
        // draws many contours over this low relief.
        var bumps = new[]
        {
            (U: 0.30, V: 0.32, H: 120.0, W: 0.20),
            (U: 0.66, V: 0.28, H: 95.0, W: 0.17),
            (U: 0.52, V: 0.62, H: 140.0, W: 0.22),
            (U: 0.22, V: 0.72, H: 88.0, W: 0.16),
            (U: 0.78, V: 0.70, H: 110.0, W: 0.18),
        };
        float min = float.MaxValue, max = float.MinValue;
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
        {
            double u = x / (double)(Size - 1);
            double v = y / (double)(Size - 1);
            double h = 60;
            foreach (var b in bumps)
            {
                double dx = (u - b.U) / b.W;
                double dy = (v - b.V) / b.W;
                h += b.H * Math.Exp(-(dx * dx + dy * dy) * 1.3);
            }
            h += 10 * Math.Sin(u * 11) * Math.Cos(v * 9);
            float hf = (float)Math.Max(0, h);
            Heights[y, x] = hf;
            min = Math.Min(min, hf);
            max = Math.Max(max, hf);
        }
        MinHeight = min;
        MaxHeight = max;
    }

    private void BuildPlateau()
    {
        float min = float.MaxValue, max = float.MinValue;
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
        {
            double u = x / (double)(Size - 1);
            double v = y / (double)(Size - 1);
            double cx = u - 0.5, cy = v - 0.5;
            double r = Math.Sqrt(cx * cx + cy * cy) * 2;
            // A flat top at 1250 m inside r < 0.55, dropping 1000 m through a smoothstep to 250 m
            // at r = 0.78.
            double plateau = r < 0.55 ? 1250 : 1250 - 1000 * SmoothStep(0.55, 0.78, r);
            if (r < 0.55) plateau += 25 * Math.Sin(u * 6) * Math.Cos(v * 5);
            // Adds a slight rise toward the centre: about 6.6 m at r = 0.78 and nothing at r ≥ 1.
            plateau += 30 * (1 - Math.Clamp(r, 0, 1));
            float hf = (float)Math.Max(0, plateau);
            Heights[y, x] = hf;
            min = Math.Min(min, hf);
            max = Math.Max(max, hf);
        }
        MinHeight = min;
        MaxHeight = max;
    }

    private void BuildPlain()
    {
        float min = float.MaxValue, max = float.MinValue;
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
        {
            double u = x / (double)(Size - 1);
            double v = y / (double)(Size - 1);
            // Rises gently eastward from 40 to 62 m, with an 8 m ripple on top. The 5 m plain
            // interval still gives several contours.
            double h = 40 + 22 * u + 8 * Math.Sin(u * 4.2) * Math.Cos(v * 3.6);
            float hf = (float)Math.Max(0, h);
            Heights[y, x] = hf;
            min = Math.Min(min, hf);
            max = Math.Max(max, hf);
        }
        MinHeight = min;
        MaxHeight = max;
    }

    private void BuildLandform(LandformKind landform)
    {
        switch (landform)
        {
            case LandformKind.Peak: BuildPeak(); break;
            case LandformKind.Ridge: BuildRidge(); break;
            case LandformKind.Valley: BuildValley(); break;
            case LandformKind.Saddle: BuildSaddle(); break;
            case LandformKind.Cliff: BuildCliff(); break;
        }
        BuildFeatures();
    }

    private void BuildPeak()
    {
        double min = double.MaxValue, max = double.MinValue;
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
        {
            double u = x / (double)(Size - 1);
            double v = y / (double)(Size - 1);
            double cx = u - 0.5;
            // Dividing by 0.94 stretches the cone slightly along v.
            double cy = (v - 0.5) / 0.94;
            double r = Math.Sqrt(cx * cx + cy * cy);
            double core = Math.Exp(-Math.Pow(r / 0.36, 1.85));
            // basinMask fades all relief to zero between r = 0.36 and 0.50. Beyond that ring the
            // height is exactly 65 m, which makes MinHeight 65.
            double basinMask = 1 - SmoothStep(0.36, 0.50, r);
            // The summit at the centre is about 65 + 1230 = 1295 m, before the ripple.
            double h = 65 + 1230 * core * basinMask;
            // A 120 m knoll at (0.72, 0.66). Its r ≈ 0.28 lies inside the mask, so it is kept at
            // full height.
            h += 120 * Math.Exp(-(Math.Pow(u - 0.72, 2) + Math.Pow(v - 0.66, 2)) / 0.016) * basinMask;
            h += 22 * Math.Sin(u * 7.3 + 0.6) * Math.Cos(v * 6.1) * basinMask;
            h = Math.Max(0, h);
            Heights[y, x] = (float)h;
            if (h < min) min = h;
            if (h > max) max = h;
        }
        MinHeight = (float)min;
        MaxHeight = (float)max;
        // Explicit peak tag at the summit.
        Tags.Clear();
        Tags.Add((0.5, 0.5, 0.090, TerrainFeature.Peak));
    }

    private void BuildRidge()
    {
        double min = double.MaxValue, max = double.MinValue;
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
        {
            double u = x / (double)(Size - 1);
            double v = y / (double)(Size - 1);
            // The crest meanders in v around 0.5. d is the signed offset from it.
            double ridgeLine = 0.5 + 0.10 * Math.Sin(u * 3.1);
            var d = v - ridgeLine;
            // Crest height falls linearly from 1150 m at u = 0 to 770 m at u = 1. The envelope
            // keeps e⁻¹ of the relief at |d| = 0.27.
            double northArm = 1150 - 380 * u;
            double envelope = Math.Exp(-Math.Pow(Math.Abs(d) / 0.27, 1.55));
            double h = 85 + (northArm - 85) * envelope;
            // Shoulders 60 m high at about 0.30 on both sides of the crest. They are full strength
            // at u = 0 and 0.4 of that at u = 1.
            h += 60 * Math.Exp(-Math.Pow(Math.Abs(d) - 0.30, 2) / 0.010) * (0.4 + 0.6 * (1 - u));
            h += 24 * Math.Sin(u * 8) * Math.Cos(v * 5.6);
            h = Math.Max(0, h);
            Heights[y, x] = (float)h;
            if (h < min) min = h;
            if (h > max) max = h;
        }
        MinHeight = (float)min;
        MaxHeight = (float)max;
        // Explicit ridge tags: high line on both ends of the crest.
        Tags.Clear();
        Tags.Add((0.30, 0.5, 0.090, TerrainFeature.Ridge));
        Tags.Add((0.70, 0.5, 0.090, TerrainFeature.Ridge));
    }

    private void BuildValley()
    {
        double min = double.MaxValue, max = double.MinValue;
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
        {
            double u = x / (double)(Size - 1);
            double v = y / (double)(Size - 1);
            double offset = Math.Abs(u - 0.5) / 0.5;
            double gradient = Math.Pow(offset, 1.5);
            double slope = 1 - v;
            // Ground falls from north (v = 0) to south, and the walls rise with |u − 0.5|^1.5.
            // Before the ripple: u = 0, v = 0 gives 1435 m; u = 0.5, v = 0 gives about 780 m after
            // the incision; u = 0.5, v = 1 gives about 20 m.
            double h = 90 + 760 * slope + 585 * gradient * (0.30 + 0.70 * slope);
            // A narrow 70 m incision along u = 0.5, with width sqrt(0.0022) ≈ 0.047.
            h -= 70 * Math.Exp(-Math.Pow(u - 0.5, 2) / 0.0022);
            h += 18 * Math.Sin(u * 6.5) * Math.Cos(v * 7.2);
            h = Math.Max(0, h);
            Heights[y, x] = (float)h;
            if (h < min) min = h;
            if (h > max) max = h;
        }
        MinHeight = (float)min;
        MaxHeight = (float)max;
        // Explicit valley tags: two low sections along the incision.
        Tags.Clear();
        Tags.Add((0.50, 0.4, 0.075, TerrainFeature.Valley));
        Tags.Add((0.50, 0.68, 0.075, TerrainFeature.Valley));
    }

    private void BuildSaddle()
    {
        double min = double.MaxValue, max = double.MinValue;
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
        {
            double u = x / (double)(Size - 1);
            double v = y / (double)(Size - 1);
            double westPeak = Math.Sqrt(Math.Pow((u - 0.27) / 0.30, 2) + Math.Pow((v - 0.52) / 0.28, 2));
            double eastPeak = Math.Sqrt(Math.Pow((u - 0.73) / 0.30, 2) + Math.Pow((v - 0.48) / 0.28, 2));
            double west = 1140 * Math.Exp(-Math.Pow(westPeak, 2.2));
            double east = 1060 * Math.Exp(-Math.Pow(eastPeak, 2.2));
            double waist = 330 * Math.Exp(-Math.Pow((v - 0.5) / 0.34, 2));
            // Taking the larger of the two peaks, rather than their sum, keeps a dip between them.
            // The waist band lifts the whole line v = 0.5. At the pass (0.5, 0.5) this gives about
            // 65 + 330 + 650 ≈ 1045 m, against about 1535 m on the west summit.
            double h = 65 + waist + Math.Max(west, east);
            h += 20 * Math.Sin(u * 8) * Math.Cos(v * 7);
            h = Math.Max(0, h);
            Heights[y, x] = (float)h;
            if (h < min) min = h;
            if (h > max) max = h;
        }
        MinHeight = (float)min;
        MaxHeight = (float)max;
        // Explicit saddle tags: one per peak plus the central pass.
        Tags.Clear();
        Tags.Add((0.28, 0.5, 0.050, TerrainFeature.Peak));
        Tags.Add((0.72, 0.5, 0.050, TerrainFeature.Peak));
        Tags.Add((0.50, 0.5, 0.045, TerrainFeature.Saddle));
    }

    private void BuildCliff()
    {
        double min = double.MaxValue, max = double.MinValue;
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
        {
            double u = x / (double)(Size - 1);
            double v = y / (double)(Size - 1);
            // A smoothstep across u from 0.50 to 0.62, with the edge position wiggled by two sines
            // of v, so the wall winds instead of running straight.
            double barrier = SmoothStep(0.50, 0.62, u + 0.045 * Math.Sin(v * 5.2) + 0.020 * Math.Sin(v * 11));
            // The low side is 210 m. The high side reaches 210 + 940 + 170 = 1320 m at v = 0,
            // through the next line's north tilt.
            double h = 210 + 940 * barrier;
            h += 170 * (1 - v) * barrier;
            h += 55 * Math.Sin(v * 5.4) * Math.Cos(u * 4.2) * (0.4 + 0.6 * barrier);
            h += 26 * Math.Sin(u * 9);
            h = Math.Max(0, h);
            Heights[y, x] = (float)h;
            if (h < min) min = h;
            if (h > max) max = h;
        }
        MinHeight = (float)min;
        MaxHeight = (float)max;
        Tags.Clear();
        Tags.Add((0.5, 0.5, 0.035, TerrainFeature.Cliff));
    }

    /// <summary>
    /// Cubic Hermite 3t² − 2t³ on t clamped to [0, 1], which assumes a &lt; b. Example: t = 0.25
    /// gives 0.156, and t = 0.5 gives 0.5.
    /// </summary>
    private static double SmoothStep(double a, double b, double x)
    {
        double t = Math.Clamp((x - a) / (b - a), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Returns the feature of the first tag, in list order, whose circle contains the point,
    /// boundary included. Overlapping circles resolve to the earlier tag.
    /// </summary>
    public TerrainFeature TagAt(double u, double v)
    {
        foreach ((double tu, double tv, double r, TerrainFeature f) in Tags)
        {
            double dx = u - tu, dy = v - tv;
            if (dx * dx + dy * dy <= r * r) return f;
        }
        return TerrainFeature.None;
    }

    private void BuildFeatures()
    {
        // Peaks: local maxima above 55% of the maximum height, on a 4-cell grid.
        for (int y = 4; y < Size - 4; y += 4)
        for (int x = 4; x < Size - 4; x += 4)
        {
            double u = x / (double)(Size - 1);
            double v = y / (double)(Size - 1);
            float h = Heights[y, x];
            // Cells below 55% of MaxHeight are skipped, so low knolls never count as peaks.
            if (h < MaxHeight * 0.55) continue;
            bool isMax = true;
            // Compares the cell with its 8 neighbours 4 cells away. Only a strictly higher
            // neighbour disqualifies it, so on a flat top every sampled cell can become a peak.
            for (int dy = -4; dy <= 4 && isMax; dy += 4)
            for (int dx = -4; dx <= 4; dx += 4)
            {
                if (dx == 0 && dy == 0) continue;
                // The break ends only the inner loop. The outer loop stops through its isMax
                // condition.
                if (Heights[y + dy, x + dx] > h) { isMax = false; break; }
            }
            if (isMax) Peaks.Add((u, v, h));
        }
        Peaks.Sort((a, b) => b.H.CompareTo(a.H));

        // Cliffs: high local vertical relief.
        for (int y = 3; y < Size - 3; y += 3)
        for (int x = 3; x < Size - 3; x += 3)
        {
            double u = x / (double)(Size - 1);
            double v = y / (double)(Size - 1);
            double step = 0.004;
            // A central difference across 4 cells. With Size 192 the divisor is 2 · 0.004 · 191 ≈
            // 1.528 and then 1000. A single-axis g above 0.11 means a change of more than about
            // 168 m across those 4 cells. The loops start at 3, so x − 2 and x + 2 stay inside the
            // grid.
            double gx = (Heights[y, x + 2] - Heights[y, x - 2]) / (2 * step * (Size - 1)) / 1000.0;
            double gy = (Heights[y + 2, x] - Heights[y - 2, x]) / (2 * step * (Size - 1)) / 1000.0;
            double g = Math.Sqrt(gx * gx + gy * gy);
            if (g > 0.11) Cliffs.Add((u, v));
        }

        // River: descent from the summit along steepest neighbors.
        if (Peaks.Count > 0)
        {
            var (topU, topV, _) = Peaks[0];
            double curU = topU, curV = topV;
            River.Add((curU, curV));
            // Greedy descent for at most 400 steps. Each step probes 16 directions at radius 0.012
            // in (u, v), about 2.3 cells at Size 192, and moves to the lowest probe below the
            // current height.
            for (int iter = 0; iter < 400; iter++)
            {
                float hc = SampleSmooth(curU, curV);
                double bestU = 0, bestV = 0;
                float bestH = hc;
                bool moved = false;
                for (int a = 0; a < 16; a++)
                {
                    double ang = a * Math.PI * 2 / 16;
                    double nu = curU + Math.Cos(ang) * 0.012, nv = curV + Math.Sin(ang) * 0.012;
                    // Probes outside [0, 1] are skipped, not clamped.
                    if (nu < 0 || nu > 1 || nv < 0 || nv > 1) continue;
                    float hn = SampleSmooth(nu, nv);
                    if (hn < bestH) { bestH = hn; bestU = nu; bestV = nv; moved = true; }
                }
                // Stops in a pit where no probe is lower. It also stops at the border, or within
                // 20 m of MinHeight.
                if (!moved) break;
                curU = bestU; curV = bestV;
                River.Add((curU, curV));
                if (curU <= 0.001 || curU >= 0.999 || curV <= 0.001 || curV >= 0.999) break;
                if (bestH < MinHeight + 20) break;
            }
        }

    }

    // Contour levels spaced EffectiveInterval, clipped to [Min, Max].
    public List<float> ContourLevels()
    {
        var levels = new List<float>();
        float step = EffectiveInterval;
        // Levels are the multiples of step from ceil(Min/step) to floor(Max/step). With a hill of
        // 52.3 to 201.7 m and step 10, this gives 60, 70, …, 200, which is 15 levels. A range
        // between two adjacent multiples, such as 41 to 44 m with step 5, gives none.
        float maxL = (float)(Math.Floor(MaxHeight / step) * step);
        float minL = (float)(Math.Ceiling(MinHeight / step) * step);
        // The 0.01 tolerance keeps the top level despite float rounding accumulated by repeated
        // addition.
        for (float l = minL; l <= maxL + 0.01f; l += step) levels.Add(l);
        levels.Sort();
        return levels;
    }

    // Marching squares -> chains of (u, v) vertices per isoline.
    public List<List<(double u, double v)>> ExtractContour(float level)
    {
        var segments = new List<(double U0, double V0, double U1, double V1)>();
        int n = Size;

        void Seg((double U, double V) a, (double U, double V) b) => segments.Add((a.U, a.V, b.U, b.V));

        for (int y = 0; y < n - 1; y++)
        for (int x = 0; x < n - 1; x++)
        {
            float h00 = Heights[y, x], h10 = Heights[y, x + 1], h11 = Heights[y + 1, x + 1], h01 = Heights[y + 1, x];
            // Bit 1 is the top-left corner (y, x), 2 top-right, 4 bottom-right and 8 bottom-left.
            // A corner at or above the level counts as set. Codes 0 and 15 have no crossing.
            int code = 0;
            if (h00 >= level) code |= 1;
            if (h10 >= level) code |= 2;
            if (h11 >= level) code |= 4;
            if (h01 >= level) code |= 8;
            if (code == 0 || code == 15) continue;

            double u0 = x / (double)(n - 1), u1 = (x + 1) / (double)(n - 1);
            double v0 = y / (double)(n - 1), v1 = (y + 1) / (double)(n - 1);

            (double, double) Top() => (Lerp(u0, u1, (level - h00) / (h10 - h00)), v0);
            (double, double) Bottom() => (Lerp(u0, u1, (level - h01) / (h11 - h01)), v1);
            (double, double) Left() => (u0, Lerp(v0, v1, (level - h00) / (h01 - h00)));
            (double, double) Right() => (u1, Lerp(v0, v1, (level - h10) / (h11 - h10)));

            // Complementary codes draw the same segment. The ambiguous codes 5 and 10 are always
            // split the same fixed way, without sampling the cell centre.
            switch (code)
            {
                case 1: case 14: Seg(Left(), Top()); break;
                case 2: case 13: Seg(Top(), Right()); break;
                case 3: case 12: Seg(Left(), Right()); break;
                case 4: case 11: Seg(Right(), Bottom()); break;
                case 6: case 9: Seg(Top(), Bottom()); break;
                case 7: case 8: Seg(Left(), Bottom()); break;
                case 5: Seg(Left(), Top()); Seg(Right(), Bottom()); break;
                case 10: Seg(Top(), Right()); Seg(Left(), Bottom()); break;
            }
        }

        // Each crossing point is computed from the two corners of its edge, so neighbouring cells
        // produce the same coordinates for a shared edge. Chain relies on this to match endpoints.
        return Chain(segments);

        static double Lerp(double a, double b, double t)
        {
            // If the two corners are equal, t is 0/0 and becomes the midpoint. The clamp keeps the
            // point on its edge. Example: corners 90 and 110 at level 100 give t = 0.5.
            t = Math.Clamp(double.IsNaN(t) ? 0.5 : t, 0, 1);
            return a + (b - a) * t;
        }

        static List<List<(double U, double V)>> Chain(List<(double, double, double, double)> segments)
        {
            // Bucket segments by integer endpoint keys to chain isolines into polylines.
            var index = new Dictionary<(long, long), List<int>>();
            // Both endpoints of each segment are registered, so a key usually lists the two
            // segments that meet there.
            for (int i = 0; i < segments.Count; i++)
            {
                Register(segments[i].Item1, segments[i].Item2, i);
                Register(segments[i].Item3, segments[i].Item4, i);
            }
            var used = new bool[segments.Count];
            var chains = new List<List<(double U, double V)>>();
            void Register(double u, double v, int seg)
            {
                var k = Key(u, v);
                if (!index.TryGetValue(k, out var list)) index[k] = list = new List<int>();
                list.Add(seg);
            }
            int NextAt(double u, double v)
            {
                if (!index.TryGetValue(Key(u, v), out var list)) return -1;
                foreach (var s in list) if (!used[s]) return s;
                return -1;
            }

            // Each unused segment starts a chain, grown from its tail and then its head until no
            // unused segment shares the end key. A closed loop stops when it meets its own
            // starting segment, so its last point repeats its first.
            for (int i = 0; i < segments.Count; i++)
            {
                if (used[i]) continue;
                used[i] = true;
                var chain = new List<(double U, double V)>
                {
                    (segments[i].Item1, segments[i].Item2),
                    (segments[i].Item3, segments[i].Item4),
                };
                // Extend tail, then head.
                while (true)
                {
                    var (u, v) = chain[^1];
                    int s = NextAt(u, v);
                    if (s < 0) break;
                    used[s] = true;
                    var seg = segments[s];
                    // The segment's endpoint that matches is the joint, and the other endpoint is
                    // appended. This keeps segments in path order whatever their stored direction.
                    if (Key(seg.Item1, seg.Item2) == Key(u, v)) chain.Add((seg.Item3, seg.Item4));
                    else chain.Add((seg.Item1, seg.Item2));
                }
                while (true)
                {
                    var (u, v) = chain[0];
                    int s = NextAt(u, v);
                    if (s < 0) break;
                    used[s] = true;
                    var seg = segments[s];
                    if (Key(seg.Item1, seg.Item2) == Key(u, v)) chain.Insert(0, (seg.Item3, seg.Item4));
                    else chain.Insert(0, (seg.Item1, seg.Item2));
                }
                // Single segments (2 points) are dropped, so very small features produce no
                // polyline.
                if (chain.Count >= 3) chains.Add(chain);
            }
            return chains;
        }
    }

    /// <summary>
    /// Rounds to a 1e-4 grid in (u, v). That is much finer than a cell (about 0.0052 at Size 192),
    /// yet it absorbs tiny floating differences between equal endpoints.
    /// </summary>
    internal static (long, long) Key(double u, double v) =>
        ((long)Math.Round(u * 10000), (long)Math.Round(v * 10000));
}

public enum ExperimentStep
{
    Cutting,
    Lines,
    Projection,
    Density,
}

public enum TerrainKind
{
    Mountain,
    Basin,
    Hill,
    Plateau,
    Plain,
}

/// <summary>
/// Selects the builder in the second constructor. Every landform field reports Kind Mountain.
/// </summary>
public enum LandformKind
{
    Peak,
    Ridge,
    Valley,
    Saddle,
    Cliff,
}

public enum TerrainFeature
{
    /// <summary>
    /// TagAt returns None when no tag circle contains the point.
    /// </summary>
    None,
    Peak,
    Ridge,
    Valley,
    Saddle,
    Cliff,
    Slope,
}

public enum ViewMode
{
    Perspective,
    Top,
}
