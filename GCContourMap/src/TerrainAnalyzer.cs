/*
 * Sorts a point of a TerrainField into a TerrainFeature and supplies the height colours, band
 * labels and slope values used alongside it. Classify returns a preset tag if there is one, then
 * runs its tests in a fixed order where the first match wins: cliff, peak, saddle, then ridge or
 * valley from cross-section curvature, else slope. Every derived test samples SampleSmooth at
 * small offsets in the unit map square, and most tests give up near its edges.
 */
using System;

namespace GC.ContourMap;

/// <summary>
/// 典型地貌识别：五大等高线地形部位 ⇄ 计算机地形场。
/// 按高度/梯度/曲率从地形场派生出地貌特征。
/// </summary>
public static class TerrainAnalyzer
{
    /// <summary>根据地图坐标的局部方向导数与曲率，把一个点归到五大地貌之一。（用于悬停反馈与待标注位置）</summary>
    public static TerrainFeature Classify(TerrainField field, double u, double v)
    {
        // 已有预设标记时直接返回
        var tag = field.TagAt(u, v);
        // A preset tag overrides every derived test below; TagAt gives None where no tag matches.
        if (tag != TerrainFeature.None) return tag;

        // The gradient is checked before the neighbour tests, so a steep point is reported as
        // Cliff even if it is also a local maximum.
        var grad = Gradient(field, u, v);
        double gradMag = Math.Sqrt(grad.gu * grad.gu + grad.gv * grad.gv);

        // 陡崖：梯度绝对值极大
        if (gradMag > 8.5) return TerrainFeature.Cliff;

        // 山顶：向四个方向走都明显更低
        if (IsLocalMax(field, u, v)) return TerrainFeature.Peak;

        // 鞍部：两峰之间相对低洼的平缓区
        if (IsSaddle(field, u, v)) return TerrainFeature.Saddle;

        // 垂直于梯度方向求截面曲率：负=中间凸起=山脊；正=中间凹下=山谷
        double crossCurv = CrossCurvature(field, u, v, grad);
        // The curvature value is symmetric around 0, and anything within ±0.55 counts as plain
        // Slope. For example, hP + hN − 2hA = 100 gives 100 / 1000 × 6 = 0.6, which is a Valley.
        if (crossCurv < -0.55) return TerrainFeature.Ridge;
        if (crossCurv > 0.55) return TerrainFeature.Valley;
        return TerrainFeature.Slope;
    }

    // ---- 派生量 ----
    private static (double gu, double gv) Gradient(TerrainField f, double u, double v)
    {
        // Central differences with a step of 0.004 map units give height change per unit of u or
        // v. That value is then divided by 1000.
        double h = 0.004;
        double du = (f.SampleSmooth(u + h, v) - f.SampleSmooth(u - h, v)) / (2 * h);
        double dv = (f.SampleSmooth(u, v + h) - f.SampleSmooth(u, v - h)) / (2 * h);
        // 高程 m → 地图系数：将梯度换算为每单位水平距离的米数（用 1/1000 直接作缩放）
        return (du / 1000.0, dv / 1000.0);
    }

    private static bool IsLocalMax(TerrainField f, double u, double v)
    {
        float h = f.SampleSmooth(u, v);
        // Probes 0.035 along each axis. Any probe outside [0,1] disqualifies the point, so nothing
        // within 0.035 of the map edge is ever a peak.
        foreach (var dd in new[] { (0.035, 0.0), (-0.035, 0.0), (0.0, 0.035), (0.0, -0.035) })
        {
            double uu = u + dd.Item1, vv = v + dd.Item2;
            if (uu < 0 || uu > 1 || vv < 0 || vv > 1) return false;
            if (f.SampleSmooth(uu, vv) >= h - 4f) return false;  // 至少低 4m 避免噪声误判
        }
        return true;
    }

    private static bool IsSaddle(TerrainField f, double u, double v)
    {
        // 鞍部：一个方向两侧更高，另一个方向两侧更低
        double step = 0.05;
        // Points within 0.05 of any edge are never saddles.
        if (u - step < 0 || u + step > 1 || v - step < 0 || v + step > 1) return false;
        float hc = f.SampleSmooth(u, v);
        float hl = f.SampleSmooth(u - step, v), hr = f.SampleSmooth(u + step, v);
        float hu = f.SampleSmooth(u, v - step), hd = f.SampleSmooth(u, v + step);
        bool higherLR = hl > hc + 8f && hr > hc + 8f;   // 左右两侧更高
        bool lowerUD = hu < hc - 8f && hd < hc - 8f;    // 上下两侧更低
        bool higherUD = hu > hc + 8f && hd > hc + 8f;   // 再换一对
        bool lowerLR = hl < hc - 8f && hr < hc - 8f;
        // && binds tighter than ||. The point is a saddle if either axis pairing holds, each side
        // differing by more than 8 m.
        return higherLR && lowerUD || higherUD && lowerLR;
    }

    private static double CrossCurvature(TerrainField f, double u, double v, (double gu, double gv) grad)
    {
        double len = Math.Sqrt(grad.gu * grad.gu + grad.gv * grad.gv);
        if (len < 1e-6) return 0;
        // 截面方向：单位法向量
        double ru = -grad.gv / len, rv = grad.gu / len;
        float hA = f.SampleSmooth(u, v);
        // If either probe leaves the unit square, the curvature is 0 and the point falls through
        // to Slope.
        if (u + ru * 0.045 < 0 || u + ru * 0.045 > 1 || v + rv * 0.045 < 0 || v + rv * 0.045 > 1) return 0;
        if (u - ru * 0.045 < 0 || u - ru * 0.045 > 1 || v - rv * 0.045 < 0 || v - rv * 0.045 > 1) return 0;
        float hP = f.SampleSmooth(u + ru * 0.045, v + rv * 0.045);
        float hN = f.SampleSmooth(u - ru * 0.045, v - rv * 0.045);
        // 差商近似二阶导再换算为无量纲曲率
        return (hP + hN - 2f * hA) / 1000.0 * 6.0;
    }

    /// <summary>分层设色（地理教材式分档）：低地 → 平原 → 低山 → 中山 → 高山冰雪。</summary>
    public static (byte R, byte G, byte B) ColorForHeight(float h, float min, float max)
    {
        // Upper bounds are exclusive, so h = 200 already takes the second colour. The min and max
        // arguments do not enter the result.
        if (h < 200) return (30, 107, 58);     // 沿岸绿
        if (h < 400) return (78, 158, 78);
        if (h < 600) return (168, 198, 102);
        if (h < 800) return (232, 226, 154);   // 浅黄
        if (h < 1000) return (224, 192, 90);
        if (h < 1200) return (200, 154, 99);   // 赭黄
        if (h < 1400) return (168, 116, 76);   // 棕
        if (h < 1600) return (200, 168, 140);  // 棕灰
        return (245, 245, 240);                // 雪白
    }

    public static (byte R, byte G, byte B) ColorForHeightSmooth(float h)
    {
        var colors = new (byte R, byte G, byte B)[]
        {
            (30, 107, 58), (78, 158, 78), (168, 198, 102),
            (232, 226, 154), (224, 192, 90), (200, 154, 99),
            (168, 116, 76), (200, 168, 140), (245, 245, 240)
        };
        // 200 米一档，平滑插值
        float t = Math.Clamp(h / 200f - 0.5f, 0, colors.Length - 1);
        int i = (int)Math.Floor(t);
        // At the top clamp, t = 8, so i = j = 8 and the result stays snow white.
        int j = Math.Min(i + 1, colors.Length - 1);
        float k = t - i;
        // Smoothstep keeps k in [0,1] but flattens it near band centres.
        k = k * k * (3 - 2 * k); // smoothstep
        return (
            Lerp(colors[i].R, colors[j].R, k),
            Lerp(colors[i].G, colors[j].G, k),
            Lerp(colors[i].B, colors[j].B, k));
    }

    /// <summary>
    /// The boundaries match ColorForHeight, so each label names the band of the stepped colour.
    /// </summary>
    public static string BandName(float h) => h switch
    {
        < 200 => "200 米以下",
        < 400 => "200–400 米",
        < 600 => "400–600 米",
        < 800 => "600–800 米",
        < 1000 => "800–1000 米",
        < 1200 => "1000–1200 米",
        < 1400 => "1200–1400 米",
        < 1600 => "1400–1600 米",
        _ => "1600 米以上",
    };

    /// <summary>
    /// k lies in [0,1], so the result stays between a and b. The clamp only guards the byte cast.
    /// </summary>
    private static byte Lerp(byte a, byte b, double k) => (byte)Math.Clamp(a + (b - a) * k, 0, 255);

    /// <summary>求地图点处的局部坡度（无量纲相对值，0~1）。</summary>
    public static double SlopeAt(TerrainField f, double u, double v)
    {
        double h = 0.006;
        double du = (f.SampleSmooth(u + h, v) - f.SampleSmooth(u - h, v)) / (2 * h);
        double dv = (f.SampleSmooth(u, v + h) - f.SampleSmooth(u, v - h)) / (2 * h);
        double mag = Math.Sqrt(du * du + dv * dv);
        // The 60 m floor keeps nearly flat fields from inflating small differences to a full slope
        // of 1.
        float range = Math.Max(60f, f.MaxHeight - f.MinHeight);
        return Math.Clamp(mag / (range * 2.6), 0, 1);
    }
}
