/*
 * Draws an interactive terrain model in two modes. One is a flat top map with colored cells,
 * contours, labels, symbols and a profile strip; the other is a rotatable orthographic 3D view
 * built from depth-sorted quads. A four-step animation (cutting, stacked lines, projection,
 * density) runs on a dispatcher timer that advances a 0..1 progress value and walks the
 * ExperimentStep values in enum order, raising StepChanged, ProgressChanged and PlaybackFinished.
 * Contour polylines for the field's levels are cached when a field is set and reused by the top
 * map and the density overlay, while the cutting, stacked-line and projection overlays extract
 * contours afresh each frame. In the 3D view, UpdateCamera must run before any projection in a
 * frame, and the quads it paints are kept for hover hit-testing on later pointer moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace GC.ContourMap;

/// <summary>
/// Interactive terrain view: contour lines + color shading + overlays,
/// plus a parameterized "stacked pattern" animation.
///
/// 3D navigation:
///   - Drag to rotate (yaw) and tilt (pitch)
///   - Wheel to zoom
/// </summary>
public sealed partial class ContourView : Control
{
    /// <summary>
    /// Text lookup used for the profile title, legend title and slope legend labels; the default
    /// returns the key itself, so untranslated keys show up as their raw names.
    /// </summary>
    public Func<string, string> T { get; set; } = k => k;
    /// <summary>
    /// Assigned by the constructor and by SetField, which also rebuild the contour cache; every
    /// render and hover path reads heights and extents from it.
    /// </summary>
    public TerrainField Field { get; private set; } = null!;

    // ── Perspective camera ──
    private double _yawDeg = 34;
    /// <summary>
    /// Camera angles in degrees; dragging changes yaw freely and keeps pitch within 12..88, so the
    /// view never goes edge-on or past straight down.
    /// </summary>
    private double _pitchDeg = 36;
    private double _zoom = 1.0;
    /// <summary>
    /// Screen centre and scale written by UpdateCamera at the start of each perspective render and
    /// read by Project; values left over from an earlier frame or viewport size give wrong
    /// positions.
    /// </summary>
    private double _camCx, _camCy, _camS = 1.0;
    /// <summary>
    /// True between a left press in perspective mode and the release; while set, pointer moves
    /// rotate the camera instead of updating hover.
    /// </summary>
    private bool _dragging;
    private Point _lastPointer;

    // ── Hover ──
    private bool _hasHover;
    /// <summary>
    /// Last hovered terrain coordinates in 0..1, only meaningful while _hasHover is true; both
    /// render paths read them to draw the marker.
    /// </summary>
    private double _hoverU = 0.5, _hoverV = 0.5;
    /// <summary>
    /// Stored on each successful hover update.
    /// </summary>
    private Point _pointerPosition;

    // ── Display flags ──
    private bool _showContours = true;
    private bool _showLabels = true;
    private bool _colored = true;

    /// <summary>
    /// Each setter goes through SetFlag, so assigning the current value does not trigger a redraw.
    /// </summary>
    public bool ShowContours { get => _showContours; set => SetFlag(ref _showContours, value); }
    public bool ShowLabels { get => _showLabels; set => SetFlag(ref _showLabels, value); }
    public bool Colored { get => _colored; set => SetFlag(ref _colored, value); }

    /// <summary>
    /// Changed only through SetMode/ToggleMode; decides between RenderTop and RenderPerspective and
    /// whether dragging rotates the camera.
    /// </summary>
    public ViewMode Mode { get; private set; } = ViewMode.Perspective;

    // ── Animation (cutting, lines, projection, density) ──
    private ExperimentStep _step = ExperimentStep.Cutting;
    /// <summary>
    /// Progress within the current step. OnTick wraps it to 0 at each step change, and it is left
    /// at exactly 1.0 when playback ends on the last step or when ShowContourPattern is used.
    /// </summary>
    private double _anim;      // 0..1 within step
    private bool _playing;
    /// <summary>
    /// Nulled by DisposeView, so every later use goes through ?. and becomes a no-op.
    /// </summary>
    private DispatcherTimer? _timer;
    private bool _disposed;

    // Cache contours
    private readonly List<(float level, List<List<(double u, double v)>> contours)> _contours = new();
    /// <summary>
    /// Levels from the field paired with their extracted polylines (u, v in 0..1). Filled only by
    /// RebuildContours, so a field change that skips SetField leaves this cache pointing at old
    /// lines.
    /// </summary>
    private List<float> _levels = new();

    /// <summary>
    /// Raised only when the pointer lands on the terrain, with u, v, the smoothed height and the
    /// classified feature; leaving the terrain clears the hover without raising it.
    /// </summary>
    public event Action<double, double, float, TerrainFeature>? HoverChanged;
    public event Action<ExperimentStep>? StepChanged;
    public event Action<ExperimentStep, double>? ProgressChanged;
    public event Action? PlaybackFinished;
    public ExperimentStep Step => _step;
    public bool IsPlaying => _playing;
    public double AnimationProgress => _anim;

    // Hit-tested perspective quads: (p0..p3, u,v)
    private readonly List<(Point p0, Point p1, Point p2, Point p3, double u, double v)> _hitQuads = new();
    /// <summary>
    /// Brush cache keyed by packed 24-bit RGB. Colors are quantized before lookup, so the map holds
    /// at most 64×64×64 entries and lives as long as the control.
    /// </summary>
    private readonly Dictionary<int, SolidColorBrush> _brushCache = new();

    /// <summary>
    /// Returns a shared brush for a shade, so the thousands of surface quads per frame reuse
    /// brushes instead of allocating one each.
    /// </summary>
    private SolidColorBrush ShadeBrush(int r, int g, int b)
    {
        // Rounds each channel down to a multiple of 4 and caps it at 252. For example, (255, 130,
        // 7) becomes (252, 128, 4), so nearby shades share one cache entry.
        r = Math.Clamp((r / 4) * 4, 0, 252);
        g = Math.Clamp((g / 4) * 4, 0, 252);
        b = Math.Clamp((b / 4) * 4, 0, 252);
        // Red in bits 16–23, green in 8–15, blue in 0–7; channels are already within 0..252, so
        // the fields cannot overlap.
        int key = (r << 16) | (g << 8) | b;
        if (_brushCache.TryGetValue(key, out var cached)) return cached;
        var brush = new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b));
        _brushCache[key] = brush;
        return brush;
    }

    /// <summary>
    /// Shared setter for the display flags: it writes through the ref and requests a redraw only
    /// when the value actually changes.
    /// </summary>
    private void SetFlag(ref bool slot, bool value)
    {
        if (slot == value) return;
        slot = value;
        InvalidateVisual();
    }

    /// <summary>
    /// The field must be usable here, because the contour cache is built immediately from its
    /// levels.
    /// </summary>
    public ContourView(TerrainField field, Func<string, string> text)
    {
        Field = field;
        T = text;
        // Keeps the shaded quads and overlays, which can project outside the control when zoomed
        // in, from painting over neighbouring controls.
        ClipToBounds = true;
        // Must run before the first render, since the top map and the density overlay draw from
        // the cache.
        RebuildContours();
        // Each tick is about 28 ms and adds 0.0105 to the progress. A step therefore lasts about
        // 96 ticks, roughly 2.7 s. This constructor starts the timer; OnTick does nothing while
        // not playing.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(28), DispatcherPriority.Render, OnTick);
    }

    /// <summary>
    /// Safe to call more than once: the _disposed flag makes later calls return at once, and OnTick
    /// also checks it in case a tick is already queued.
    /// </summary>
    public void DisposeView()
    {
        if (_disposed) return;
        _disposed = true;
        // Stopping the timer and detaching OnTick cuts the link from the dispatcher timer back to
        // this control.
        if (_timer != null)
        {
            _timer.Stop();
            // Removing the handler as well as stopping means a later Start on this timer instance
            // would not reach this view.
            _timer.Tick -= OnTick;
            _timer = null;
        }
    }

    /// <summary>
    /// Recomputes the cached levels and, for each, the polylines from ExtractContour, in the order
    /// the field returns the levels.
    /// </summary>
    private void RebuildContours()
    {
        // The list is replaced rather than edited, while _contours is cleared in place and
        // refilled.
        _levels = Field.ContourLevels();
        _contours.Clear();
        foreach (var l in _levels)
            _contours.Add((l, Field.ExtractContour(l)));
    }

    /// <summary>
    /// Swapping the field rebuilds the contour cache before redrawing, so cached lines always match
    /// the field shown; camera angles, zoom and animation state are kept.
    /// </summary>
    public void SetField(TerrainField field)
    {
        Field = field;
        // UpdateCamera refits to the new height range at the next perspective render, so nothing
        // camera-related needs resetting here.
        RebuildContours();
        InvalidateVisual();
    }

    /// <summary>
    /// Redraws only on a real change. Hover state is not cleared, so the previous marker may show
    /// in the new mode until the pointer moves.
    /// </summary>
    public void SetMode(ViewMode mode)
    {
        if (Mode == mode) return;
        Mode = mode;
        InvalidateVisual();
    }

    /// <summary>
    /// Flips between the only two modes this control branches on: Top and everything else, which
    /// renders as perspective.
    /// </summary>
    public void ToggleMode() => SetMode(Mode == ViewMode.Top ? ViewMode.Perspective : ViewMode.Top);

    /// <summary>
    /// Jumps to a step at zero progress and announces it even if it is the current step. Playing
    /// state is untouched, so playback continues from the new step.
    /// </summary>
    public void SetStep(ExperimentStep step)
    {
        _step = step;
        // StepChanged is raised before ProgressChanged, so listeners see the new step before its
        // progress.
        _anim = 0;
        StepChanged?.Invoke(_step);
        ProgressChanged?.Invoke(_step, _anim);
        InvalidateVisual();
    }

    /// <summary>
    /// Single entry for a play/pause button; the two calls it picks between each guard against
    /// redundant state changes.
    /// </summary>
    public void TogglePlay()
    {
        if (_playing) Pause(); else Play();
    }

    /// <summary>
    /// Returns early if already playing, so it never restarts a running animation.
    /// </summary>
    public void Play()
    {
        if (_playing) return;
        // After playback has finished (last step, progress 1.0), Play rewinds to the first step
        // rather than starting a timer that would end again on its first tick.
        if (_step == ExperimentStep.Density && _anim >= 1.0)
        {
            _step = ExperimentStep.Cutting;
            _anim = 0;
            StepChanged?.Invoke(_step);
        }
        // The flag is set before the timer starts because OnTick ignores ticks while _playing is
        // false.
        _playing = true;
        _timer?.Start();
        InvalidateVisual();
    }

    /// <summary>
    /// Stops ticking but keeps step and progress, so a later Play resumes where it stopped.
    /// </summary>
    public void Pause()
    {
        if (!_playing) return;
        _playing = false;
        _timer?.Stop();
        InvalidateVisual();
    }

    /// <summary>Restart the experiment from the cutting step and play.</summary>
    public void PlayFromStart()
    {
        // Step and progress are reset before Play. If playback is already running, Play returns
        // early but the rewind still takes effect on the next tick.
        _step = ExperimentStep.Cutting;
        _anim = 0;
        StepChanged?.Invoke(_step);
        Play();
    }

    /// <summary>
    /// Shows the finished stacked-lines step as a still image: progress 1.0 makes DrawStackedLines
    /// show every line.
    /// </summary>
    public void ShowContourPattern()
    {
        // Stops directly instead of calling Pause, so the step change and redraw below happen
        // whether or not playback was running.
        _playing = false;
        _timer?.Stop();
        _step = ExperimentStep.Lines;
        _anim = 1.0;
        StepChanged?.Invoke(_step);
        ProgressChanged?.Invoke(_step, _anim);
        InvalidateVisual();
    }

    /// <summary>
    /// Pause runs first so no tick can advance the animation between the reset and the redraw.
    /// </summary>
    public void Reset()
    {
        // Pause returns early when nothing is playing; the reset below still runs in that case.
        Pause();
        _step = ExperimentStep.Cutting;
        _anim = 0;
        StepChanged?.Invoke(_step);
        ProgressChanged?.Invoke(_step, _anim);
        InvalidateVisual();
    }

    /// <summary>
    /// Advances progress by 0.0105 per tick and moves on to the next step once it reaches 1.0.
    /// </summary>
    private void OnTick(object? sender, EventArgs e)
    {
        // Guards against ticks delivered after Pause or DisposeView.
        if (!_playing || _disposed) return;
        _anim += 0.0105;
        if (_anim >= 1.0)
        {
            // Any overshoot past 1.0 is discarded; the next step starts at exactly 0.
            _anim = 0;
            // Steps advance by enum value, so this relies on ExperimentStep values being
            // consecutive, with Density as the highest.
            int next = (int)_step + 1;
            if (next > (int)ExperimentStep.Density)
            {
                // Stop after density so students can read the final result.
                _playing = false;
                _timer?.Stop();
                // Progress is pinned at 1.0 so the density step stays fully drawn, and Play can
                // detect the finished state and rewind.
                _anim = 1.0;
                ProgressChanged?.Invoke(_step, _anim);
                PlaybackFinished?.Invoke();
                InvalidateVisual();
                return;
            }
            // The new step starts at progress 0; ProgressChanged below then reports (newStep, 0).
            _step = (ExperimentStep)next;
            StepChanged?.Invoke(_step);
        }
        ProgressChanged?.Invoke(_step, _anim);
        InvalidateVisual();
    }

    // ───────────────────────── Input ─────────────────────────

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // Only a left press in perspective mode starts a rotate drag; the top map has no camera to
        // rotate.
        base.OnPointerPressed(e);
        if (Mode != ViewMode.Perspective) return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _lastPointer = e.GetPosition(this);
        _dragging = true;
        // Capturing the pointer keeps move and release events coming while the drag leaves the
        // control's bounds.
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        Point p = e.GetPosition(this);
        // While dragging, hover is not updated, so the hover marker stays where it was until the
        // drag ends.
        if (_dragging && Mode == ViewMode.Perspective)
        {
            double dx = p.X - _lastPointer.X;
            double dy = p.Y - _lastPointer.Y;
            _lastPointer = p;
            // 0.45 degrees of yaw per pixel dragged horizontally. Dragging 100 px to the right
            // spins the model by 45°, with no wraparound on the stored angle.
            _yawDeg += dx * 0.45;
            // 0.35 degrees of pitch per pixel vertically, clamped to 12..88. From 36°, dragging
            // 200 px down would give 106°, which clamps to 88°.
            _pitchDeg = Math.Clamp(_pitchDeg + dy * 0.35, 12, 88);
            InvalidateVisual();
        }
        else
        {
            // Hover also updates in perspective mode when no drag is active, using the hit quads
            // from the last render.
            UpdateHover(p);
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A release with no active drag, such as one from a press in top mode, is ignored.
        if (!_dragging) return;
        _dragging = false;
        // Releases the capture taken in OnPointerPressed.
        e.Pointer.Capture(null);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Zoom is multiplicative: one notch with Delta.Y = 1 scales by 1.12, and -1 by 0.88. The
        // clamp to 0.55..2.4 holds even for large deltas whose factor would go negative. The event
        // is marked handled so an enclosing scroll viewer does not also scroll.
        _zoom = Math.Clamp(_zoom * (1 + e.Delta.Y * 0.12), 0.55, 2.4);
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // Redraws only when a hover marker was actually showing.
        if (!_hasHover) return;
        _hasHover = false;
        InvalidateVisual();
    }

    /// <summary>
    /// Turns a screen point into terrain (u, v). In top mode this is a linear mapping from the map
    /// rectangle; in perspective it is a search of the painted quads. The hover state and event are
    /// updated only when the result lies inside 0..1.
    /// </summary>
    private void UpdateHover(Point p)
    {
        Size size = Bounds.Size;
        // Uses a 40 px threshold, while Render skips drawing below 80 px, so hover can be computed
        // on a control too small to show it.
        if (size.Width < 40 || size.Height < 40) return;
        double u = -1, v = -1;
        if (Mode == ViewMode.Top)
        {
            var rect = TopMapRect(size);
            if (rect.Contains(p))
            {
                u = (p.X - rect.X) / rect.Width;
                v = (p.Y - rect.Y) / rect.Height;
            }
        }
        else
        {
            // Quads were stored in back-to-front paint order, so scanning from the end finds the
            // frontmost visible quad under the pointer first. Before any perspective render the
            // list is empty and nothing is hit.
            for (int i = _hitQuads.Count - 1; i >= 0; i--)
            {
                var q = _hitQuads[i];
                if (InQuad(p, q.p0, q.p1, q.p2, q.p3)) { u = q.u; v = q.v; break; }
            }
        }
        // Covers both a miss (u and v left at -1) and any out-of-range result.
        if (u < 0 || u > 1 || v < 0 || v > 1)
        {
            if (_hasHover) { _hasHover = false; InvalidateVisual(); }
            return;
        }
        _hoverU = u; _hoverV = v; _hasHover = true;
        _pointerPosition = p;
        // The height is sampled fresh rather than taken from the quad, so the event reports the
        // unclamped terrain height even during cutting.
        float h = Field.SampleSmooth(u, v);
        var feature = TerrainAnalyzer.Classify(Field, u, v);
        HoverChanged?.Invoke(u, v, h, feature);
        InvalidateVisual();
    }

    /// <summary>
    /// Splits the quad along diagonal a–c into triangles abc and acd. This is exact for convex
    /// quads and for any quad whose a–c diagonal lies inside it.
    /// </summary>
    private static bool InQuad(Point p, Point a, Point b, Point c, Point d) =>
        InTri(p, a, b, c) || InTri(p, a, c, d);

    /// <summary>
    /// Same-side test: the point is inside or on an edge when the three signed areas do not include
    /// both a negative and a positive value, which works for either winding order.
    /// </summary>
    private static bool InTri(Point p, Point a, Point b, Point c)
    {
        double Sign(Point p1, Point p2, Point p3) =>
            (p1.X - p3.X) * (p2.Y - p3.Y) - (p2.X - p3.X) * (p1.Y - p3.Y);
        // Each Sign value is a cross product whose sign shows which side of the directed edge the
        // point lies on; zero means it lies on the edge line.
        double d1 = Sign(p, a, b), d2 = Sign(p, b, c), d3 = Sign(p, c, a);
        bool neg = d1 < 0 || d2 < 0 || d3 < 0;
        bool pos = d1 > 0 || d2 > 0 || d3 > 0;
        // A point exactly on an edge counts as inside, so a point on a shared quad edge matches
        // whichever quad is checked first.
        return !(neg && pos);
    }

    // ───────────────────────── Render ─────────────────────────

    public override void Render(DrawingContext dc)
    {
        Size size = Bounds.Size;
        // Below 80 px in either dimension nothing is drawn, not even the background.
        if (size.Width < 80 || size.Height < 80) return;

        // The background fill covers the whole control every frame before either mode draws over
        // it.
        dc.FillRectangle(new SolidColorBrush(Color.Parse("#0B1524")), new Rect(size));

        if (Mode == ViewMode.Top)
            RenderTop(dc, size);
        else
            RenderPerspective(dc, size);
    }

    // 3D camera: RotateZ (longitude/yaw) then RotateX (latitude/height via pitch).
    private (Point screen, double depth) Project(double u, double v, double h, Size size)
    {
        // Maps a terrain point to screen space with the current camera. The returned depth is the
        // rotated z, where larger values are nearer the viewer and are painted later.
        var (x, y, z) = RotateProject(u, v, h);
        return (new Point(_camCx + x * _camS, _camCy + y * _camS), z);
    }

    private (double x, double y, double z) RotateProject(double u, double v, double h)
    {
        // Center & exaggerate. u maps to X (west→east), v maps to depth in terrain space,
        // z (height) = up.
        double X3 = (u - 0.5) * 2.0;   // east
        double D3 = (v - 0.5) * 2.0;   // north (depth)
        // Heights are normalized against the field's span, floored at 1 so a flat field does not
        // divide by zero. The top of the terrain sits 1.15 units up, slightly taller than the
        // half-width of the ±1 footprint.
        double range = Math.Max(1, Field.MaxHeight - Field.MinHeight);
        // For example, with MinHeight 0 and MaxHeight 2000, h = 1000 gives Z3 = 0.575.
        double Z3 = ((h - Field.MinHeight) / range) * 1.15;

        // u and v have already been centred: u = 0.75 gives X3 = 0.5, and v = 0 gives D3 = -1.
        double yaw = _yawDeg * Math.PI / 180.0;
        double pitch = _pitchDeg * Math.PI / 180.0;

        // Yaw: spin the north/east plane around the vertical axis.
        double east = X3 * Math.Cos(yaw) - D3 * Math.Sin(yaw);
        // Standard 2D rotation of (X3, D3) by yaw; at yaw 0, east = X3 and north = D3.
        double north = X3 * Math.Sin(yaw) + D3 * Math.Cos(yaw);

        // Pitch: tilt around the east axis (orthographic, no perspective divide).
        double y = north * Math.Sin(pitch) - Z3 * Math.Cos(pitch);
        // Depth mixes ground position and height. Near top-down (pitch close to 90°) it is
        // dominated by height, so higher cells paint last; at lower pitch, cells with larger north
        // paint last.
        double z = north * Math.Cos(pitch) + Z3 * Math.Sin(pitch);

        // Rotated east becomes screen x and the tilted y becomes screen y (downward), so higher
        // terrain moves up the screen by cos(pitch).
        return (east, y, z);
    }

    /// <summary>
    /// Fits the rotated bounding box of the terrain into the viewport. It projects the eight
    /// corners (four footprint corners at minimum and maximum height), takes their x/y extent, and
    /// scales to 90% of the smaller fitting dimension times the zoom.
    /// </summary>
    private void UpdateCamera(Size size)
    {
        double minX = double.MaxValue, maxX = double.MinValue;
        double minY = double.MaxValue, maxY = double.MinValue;
        // The corners bound every surface point, since the rotation is linear and the terrain lies
        // inside this box. Skirt and base plate points at MinHeight - 1 can fall very slightly
        // outside it.
        foreach (double h in new[] { Field.MinHeight, Field.MaxHeight })
            foreach (double u0 in new[] { 0.0, 1.0 })
                foreach (double v0 in new[] { 0.0, 1.0 })
                {
                    var (x, y, _) = RotateProject(u0, v0, h);
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
        // The tiny floor keeps the scale finite if the projected extent collapses in one
        // direction.
        double projW = Math.Max(1e-6, maxX - minX);
        double projH = Math.Max(1e-6, maxY - minY);
        // For example, an 800×600 control with a projected box of 2.8×2.0 at zoom 1 gives
        // min(720/2.8, 540/2.0) ≈ 257 pixels per unit.
        double fit = Math.Min(size.Width * 0.90 / projW, size.Height * 0.90 / projH) * _zoom;
        _camS = fit;
        // Offsets the camera so the centre of the projected box lands in the middle of the
        // control.
        _camCx = size.Width / 2 - ((minX + maxX) / 2) * fit;
        _camCy = size.Height / 2 - ((minY + maxY) / 2) * fit;
    }

    private void RenderPerspective(DrawingContext dc, Size size)
    {
        // Cleared before repainting so hover only hits quads from the newest frame.
        _hitQuads.Clear();
        // Must come before every Project call below, because projection reads the camera fields
        // set here.
        UpdateCamera(size);

        float cutLevel = CurrentCutLevel;
        bool hugCut = _step == ExperimentStep.Cutting;
        // Only the cutting step clamps geometry; in other steps the ceiling is float.MaxValue,
        // which leaves heights unchanged.
        float cut = hugCut ? cutLevel : float.MaxValue;

        // 1) base plate + skirt, so the edge reads as 3D and side profiles are visible.
        DrawBasePlate(dc, size);
        // Plate and skirt are painted first so the surface quads, painted later, cover whatever
        // parts of them they overlap.
        DrawSkirt(dc, size, cut);

        // 2) Build filled quads and sort back→front for painter's algorithm.
        const int grid = 62;
        var quads = new List<(Point p0, Point p1, Point p2, Point p3, double depth, double z, double u, double v, double nx, double ny)>();
        // 62×62 = 3844 cells, each sampling four corner heights, so a frame takes 15 376
        // SampleSmooth calls for the surface alone.
        for (int j = 0; j < grid; j++)
            for (int i = 0; i < grid; i++)
            {
                // Cell corners lie exactly on the grid lines, so neighbouring cells share edge
                // vertices and meet without gaps.
                double u0 = (double)i / grid, u1 = (double)(i + 1) / grid;
                double v0 = (double)j / grid, v1 = (double)(j + 1) / grid;
                float z00 = Field.SampleSmooth(u0, v0);
                float z10 = Field.SampleSmooth(u1, v0);
                float z11 = Field.SampleSmooth(u1, v1);
                float z01 = Field.SampleSmooth(u0, v1);

                // Cutting: heights above the plane are clamped to it.
                if (hugCut)
                {
                    z00 = Math.Min(z00, cutLevel);
                    z10 = Math.Min(z10, cutLevel);
                    z11 = Math.Min(z11, cutLevel);
                    z01 = Math.Min(z01, cutLevel);
                }

                var (pA, dA) = Project(u0, v0, z00, size);
                var (pB, dB) = Project(u1, v0, z10, size);
                var (pC, dC) = Project(u1, v1, z11, size);
                var (pD, dD) = Project(u0, v1, z01, size);
                double depth = (dA + dB + dC + dD) / 4.0;

                // The average height chooses the colour; the slopes are the mean height
                // differences across the cell in u and in v.
                float avgZ = (z00 + z10 + z11 + z01) / 4f;
                // For example, corner heights 100, 120, 130, 110 (z00, z10, z11, z01) give slopeX
                // = (120 + 130 - 100 - 110) / 2 = 20 and slopeY = (110 + 130 - 100 - 120) / 2 =
                // 10.
                double slopeX = (z10 + z11 - (z00 + z01)) * 0.5;
                double slopeY = (z01 + z11 - (z00 + z10)) * 0.5;
                quads.Add((pA, pB, pC, pD, depth, avgZ, (u0 + u1) / 2, (v0 + v1) / 2, slopeX, slopeY));
            }
        // Sorting by ascending mean depth paints far quads first (painter's algorithm). Per-quad
        // averages can misorder quads that overlap in depth, but for a height field seen from
        // above this mostly holds.
        quads.Sort((a, b) => a.depth.CompareTo(b.depth));

        // The same span floor as in RotateProject, so shading stays finite on flat fields.
        float range = Math.Max(1f, Field.MaxHeight - Field.MinHeight);
        foreach (var q in quads)
        {
            int baseR, baseG, baseB;
            // The monochrome mode uses a fixed off-white so the shading alone shows the relief.
            if (!Colored) (baseR, baseG, baseB) = (243, 240, 230);
            else (baseR, baseG, baseB) = TerrainAnalyzer.ColorForHeightSmooth((float)q.z);

            // Slope-shade: dot(surface normal, sun direction) with unit Z exaggeration.
            double dzdx = -q.nx / range * 2.2;
            // Slopes are normalized by the height span and exaggerated by 2.2, then negated to
            // form the x and y parts of a surface normal whose z part is 1.
            double dzdy = -q.ny / range * 2.2;
            // Length of the unnormalized normal; dividing by it below makes the dot product a
            // proper cosine.
            double len = Math.Sqrt(dzdx * dzdx + dzdy * dzdy + 1);
            const double sunX = -0.55, sunY = -0.42, sunZ = 0.72;
            // Lambert term: dot of the unit normal with a fixed light direction. A flat cell gives
            // 0.72 / 1 = 0.72.
            double lambert = (dzdx * sunX + dzdy * sunY + sunZ) / len;
            // A base of 0.8, plus up to 0.26 from the light, plus ±0.04 that brightens high
            // ground. A flat cell at mid height gives 0.8 + 0.187 + 0 ≈ 0.99.
            double intensity = 0.80 + 0.26 * Math.Clamp(lambert, 0, 1) + 0.08 * ((q.z - Field.MinHeight) / range - 0.5);
            // The clamp keeps every quad between 60% and 110% of its base colour; the 255 clamps
            // below catch channels brightened past full.
            intensity = Math.Clamp(intensity, 0.6, 1.1);

            // Goes through the quantizing cache, so quads whose shades round to the same colour
            // share one brush.
            var brush = ShadeBrush(
                (int)Math.Clamp(baseR * intensity, 0, 255),
                (int)Math.Clamp(baseG * intensity, 0, 255),
                (int)Math.Clamp(baseB * intensity, 0, 255));
            // Filled with the same brush as the outline; see FillQuad.
            FillQuad(dc, brush, q.p0, q.p1, q.p2, q.p3);
            // Recorded in paint order, which UpdateHover relies on to pick the frontmost quad.
            _hitQuads.Add((q.p0, q.p1, q.p2, q.p3, q.u, q.v));
        }

        // 3) Step-specific overlays.
        switch (_step)
        {
            // Each step draws its own overlay above the shaded surface; any other step value draws
            // none.
            case ExperimentStep.Cutting: DrawCutting(dc, size); break;
            case ExperimentStep.Lines: DrawStackedLines(dc, size); break;
            case ExperimentStep.Projection: DrawProjection(dc, size); break;
            case ExperimentStep.Density: DrawDensity3D(dc, size); break;
        }

        // 4) Peaks and river.
        DrawSymbols3D(dc, size);

        // 5) Hovered point crosshair.
        if (_hasHover)
        {
            // The hover marker is placed on the unclamped surface, so during cutting it can float
            // above the clamped terrain.
            float h = Field.SampleSmooth(_hoverU, _hoverV);
            var (hp, _) = Project(_hoverU, _hoverV, h, size);
            dc.DrawEllipse(new SolidColorBrush(Colors.White), new Pen(new SolidColorBrush(CAccent), 2), hp, 5, 5);
            var leaderEnd = new Point(hp.X, hp.Y + 26);
            dc.DrawLine(new Pen(new SolidColorBrush(CAccent), 1.5), hp, leaderEnd);
            Text(dc, $"{(int)h} m", leaderEnd.X, leaderEnd.Y + 2, 11.5, Colors.White, bold: true, align: TextAlignment.Center);
        }

        // Drawn last in both modes so the badge sits on top of everything.
        DrawStepBadge(dc, size);
    }

    /// <summary>
    /// Fills and also strokes the outline with the same brush at 1 px, so anti-aliased edges of
    /// neighbouring quads overlap and the background does not show through the seams.
    /// </summary>
    private static void FillQuad(DrawingContext dc, IBrush brush, Point a, Point b, Point c, Point d)
    {
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(a, true);
            ctx.LineTo(b);
            ctx.LineTo(c);
            ctx.LineTo(d);
            ctx.EndFigure(true);
        }
        // A new geometry and pen are allocated per call, which covers every surface, density and
        // skirt quad.
        dc.DrawGeometry(brush, new Pen(brush, 1.0), geo);
    }

    // ── Dark exposed vertical wall so the volume reads as 3D ──
    private void DrawSkirt(DrawingContext dc, Size size, float ceiling)
    {
        // Skirt tops follow the surface but never rise above the ceiling, so during cutting the
        // walls stop at the cut plane like the clamped surface.
        float Top(double u, double v) => Math.Min(Field.SampleSmooth(u, v), ceiling);
        // 24 segments per edge, so each side wall is 24 quads reaching from the surface edge down
        // to just below the lowest height.
        const int seg = 24;
        var front = new SolidColorBrush(Color.Parse("#5A6B4A"));
        var side = new SolidColorBrush(Color.Parse("#3C4A34"));
        for (int i = 0; i < seg; i++)
        {
            double u0 = (double)i / seg, u1 = (double)(i + 1) / seg;
            foreach (double v0 in new[] { 1.0, 0.0 }) // south(1) and north(0)
            {
                // a–b is the top edge along the segment and c–d the bottom edge; passing a, b, d,
                // c traces the outline in order so the quad does not cross itself.
                var a = Project(u0, v0, Top(u0, v0), size).screen;
                var b = Project(u1, v0, Top(u1, v0), size).screen;
                // One unit below MinHeight, the same level as the base plate, so walls and plate
                // meet.
                var c = Project(u0, v0, Field.MinHeight - 1, size).screen;
                var d = Project(u1, v0, Field.MinHeight - 1, size).screen;
                // The v = 1 wall takes the lighter brush and the v = 0 wall the darker one.
                FillQuad(dc, v0 > 0.5 ? front : side, a, b, d, c);
            }
            foreach (double uEdge in new[] { 0.0, 1.0 }) // west and east
            {
                double v0 = (double)i / seg, v1 = (double)(i + 1) / seg;
                var a = Project(uEdge, v0, Top(uEdge, v0), size).screen;
                var b = Project(uEdge, v1, Top(uEdge, v1), size).screen;
                var c = Project(uEdge, v0, Field.MinHeight - 1, size).screen;
                var d = Project(uEdge, v1, Field.MinHeight - 1, size).screen;
                // The u = 0 wall takes the lighter brush and u = 1 the darker one.
                FillQuad(dc, uEdge < 0.5 ? front : side, a, b, d, c);
            }
        }
    }

    // ── Subtle underside plate as the volume base ──
    private void DrawBasePlate(DrawingContext dc, Size size)
    {
        // The four footprint corners one unit below the lowest height, so the plate sits just
        // under any surface at MinHeight.
        var plate = new[] { (0.0, 0.0), (1.0, 0.0), (1.0, 1.0), (0.0, 1.0) }
            .Select(c => Project(c.Item1, c.Item2, Field.MinHeight - 1, size).screen).ToArray();
        FillQuad(dc, new SolidColorBrush(Color.Parse("#132238")), plate[0], plate[1], plate[2], plate[3]);
        var edgePen = new Pen(new SolidColorBrush(Color.Parse("#2C4C73")), 1.2);
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(plate[0], true); ctx.LineTo(plate[1]); ctx.LineTo(plate[2]); ctx.LineTo(plate[3]); ctx.EndFigure(true);
        }
        dc.DrawGeometry(null, edgePen, geo);
    }

    // ── Cutting: horizontal plane sweeping down through the terrain ──
    private float CurrentCutLevel
    {
        // Sweeps from 6% below the top at progress 0 down to MinHeight at progress 1. With heights
        // 0..2000, progress 0 gives 1880 m and 0.5 gives 2000 - 2000 × 0.53 = 940 m.
        get => (float)(Field.MaxHeight - (Field.MaxHeight - Field.MinHeight) * (0.06 + 0.94 * _anim));
    }

    private void DrawCutting(DrawingContext dc, Size size)
    {
        // The clamp keeps the drawn plane and its label within the terrain's height range.
        float lv = Math.Clamp(CurrentCutLevel, Field.MinHeight, Field.MaxHeight);

        // Full horizontal plane at cut level.
        var outer = new[] { (0.0, 0.0), (1.0, 0.0), (1.0, 1.0), (0.0, 1.0) }
            .Select(c => Project(c.Item1, c.Item2, lv, size).screen).ToArray();
        // A low-alpha fill so the clamped surface stays visible through the plane.
        FillQuad(dc, new SolidColorBrush(Color.FromArgb(38, 31, 209, 232)), outer[0], outer[1], outer[2], outer[3]);
        var planePen = new Pen(new SolidColorBrush(Color.FromArgb(150, 31, 209, 232)), 1.2);
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(outer[0], true); ctx.LineTo(outer[1]); ctx.LineTo(outer[2]); ctx.LineTo(outer[3]); ctx.EndFigure(true);
        }
        dc.DrawGeometry(null, planePen, geo);

        // Exact contour at the cut level.
        DrawExactContour3D(dc, size, lv, new Pen(new SolidColorBrush(CCutting), 2.6));

        // The label is anchored at the projected (0, 0) corner of the plane, a little right and
        // above it.
        Text(dc, $"水平面 {lv:0} m", outer[0].X + 6, outer[0].Y - 4, 11, CCutting, bold: true);
    }

    private void DrawStackedLines(DrawingContext dc, Size size)
    {
        // An interval of at least 10 keeps the level loops finite and bounded even if the field
        // reports a tiny or zero interval.
        float interval = Math.Max(10f, Field.EffectiveInterval);

        // Progressive stacking: contour lines appear from the top level downward.
        float maxContour = (float)(Math.Floor(Field.MaxHeight / interval) * interval);
        // Levels run downward from the highest multiple of the interval, stopping once within half
        // an interval of MinHeight, with at most 14 lines. For a 120–1850 m field at 200 m this
        // gives 1800 down to 400, which is 8 levels.
        var others = new List<float>();
        for (float lv = maxContour; lv > Field.MinHeight + interval * 0.5f && others.Count < 14; lv -= interval)
            others.Add(lv);
        // Lines appear in proportion to progress, at least one. With 8 levels at progress 0.3,
        // ceil(2.4) = 3 lines show.
        int linesToShow = Math.Max(1, (int)Math.Ceiling(_anim * others.Count));
        for (int i = 0; i < Math.Min(others.Count, linesToShow); i++)
        {
            float lv = others[i];
            // Alpha fades from 240 for the top line toward 120 + 120/count for the lowest, so
            // older, higher lines stay brightest.
            byte a = (byte)(120 + 120 * (1 - (double)i / others.Count));
            DrawExactContour3D(dc, size, lv, new Pen(new SolidColorBrush(Color.FromArgb(a, 31, 209, 232)), 2.0));
        }
        // Halo: tint the plane of the newest line.
        if (linesToShow > 0 && linesToShow <= others.Count)
        {
            // The newest line is the lowest one shown. With no levels, linesToShow is 1 and the
            // guard above skips the halo.
            float lv = others[linesToShow - 1];
            var frame = new[] { (0.0, 0.0), (1.0, 0.0), (1.0, 1.0), (0.0, 1.0) }
                .Select(c => Project(c.Item1, c.Item2, lv, size).screen).ToArray();
            FillQuad(dc, new SolidColorBrush(Color.FromArgb(16, 31, 209, 232)), frame[0], frame[1], frame[2], frame[3]);
        }
    }

    /// <summary>
    /// Drops each contour vertically from its own level to MinHeight as the step progresses, ending
    /// with all lines stacked on the bottom plane.
    /// </summary>
    private void DrawProjection(DrawingContext dc, Size size)
    {
        // Contour lines of each level fall (project) onto the base plane.
        float interval = Math.Max(10f, Field.EffectiveInterval);
        // Level selection matches DrawStackedLines, except that at most 9 levels are used here.
        float maxContour = (float)(Math.Floor(Field.MaxHeight / interval) * interval);
        var levels = new List<float>();
        for (float lv = maxContour; lv > Field.MinHeight + interval * 0.5f && levels.Count < 9; lv -= interval)
            levels.Add(lv);

        // The fall takes the first 72% of the step, eased with smoothstep 3t² - 2t³, then holds at
        // the bottom. Progress 0.36 gives t = 0.5 and f = 0.5.
        double f = Ease(Math.Clamp(_anim / 0.72, 0, 1));

        // ① Drop lines from each level + highlight curve that falls to the base.
        var profilePen = new Pen(new SolidColorBrush(Color.FromArgb(40, 124, 92, 255)), 1.0);
        var fallPen = new Pen(new SolidColorBrush(Color.FromArgb(240, 31, 209, 232)), 2.0);
        foreach (float lv in levels)
        {
            // Linear from the level (f = 0) to MinHeight (f = 1). For a 1000 m line over a 0 m
            // base at f = 0.5, the line is drawn at 500 m.
            float drop = lv - (lv - Field.MinHeight) * (float)f;
            // Contours are extracted again on every frame for every level.
            var contours = Field.ExtractContour(lv);
            foreach (var c in contours)
            {
                if (c.Count < 2) continue;
                // Drop lines only show while the lines are moving, not at the very start or once
                // they have landed.
                if (f > 0.02 && f < 0.995)
                {
                    // About ten drop lines per contour, but no denser than every fifth vertex. A
                    // 30-point contour gets one at 0, 5, 10, …, 25.
                    int stride = Math.Max(5, c.Count / 10);
                    for (int t = 0; t < c.Count; t += stride)
                    {
                        var pTop = Project(c[t].u, c[t].v, lv, size).screen;
                        var pLow = Project(c[t].u, c[t].v, drop, size).screen;
                        dc.DrawLine(profilePen, pTop, pLow);
                    }
                }
                var geo = new StreamGeometry();
                using (var ctx = geo.Open())
                {
                    // The contour is drawn as an open figure at the current drop height.
                    ctx.BeginFigure(Project(c[0].u, c[0].v, drop, size).screen, false);
                    for (int n = 1; n < c.Count; n++)
                        ctx.LineTo(Project(c[n].u, c[n].v, drop, size).screen);
                    ctx.EndFigure(false);
                }
                dc.DrawGeometry(null, fallPen, geo);
            }
        }

        // ② The surface all the lines finally land on (lowest plane).
        var corners = new[] { (0.0, 0.0), (1.0, 0.0), (1.0, 1.0), (0.0, 1.0) }
            .Select(c => Project(c.Item1, c.Item2, Field.MinHeight, size).screen).ToArray();
        // The landing plane at MinHeight; at f = 1 every dropped contour lies on it.
        var landing = new StreamGeometry();
        using (var ctx = landing.Open())
        {
            ctx.BeginFigure(corners[0], true);
            ctx.LineTo(corners[1]); ctx.LineTo(corners[2]); ctx.LineTo(corners[3]);
            ctx.EndFigure(true);
        }
        // Filled and stroked in one call, with low-alpha fill and edge so the dropped contours
        // stay readable.
        dc.DrawGeometry(
            new SolidColorBrush(Color.FromArgb(20, 124, 92, 255)),
            new Pen(new SolidColorBrush(Color.FromArgb(110, 124, 92, 255)), 1.2),
            landing);
        Text(dc, "垂直投影 → 同一平面", 16, 44, 12, CProjection, bold: true);
    }

    /// <summary>
    /// Recolours the surface by local slope, then draws the cached contours on it, so closely
    /// spaced lines can be matched against steep colours.
    /// </summary>
    private void DrawDensity3D(DrawingContext dc, Size size)
    {
        // Base colour by local slope.
        const int n = 56;
        // A coarser 56×56 grid than the shaded surface. Cells are drawn in row order without depth
        // sorting, at alpha 200 over the already-shaded surface.
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                // Slope is sampled at each cell's centre, while the corners use the surface height
                // so the overlay lies on the terrain.
                double cu = (i + 0.5) / n, cv = (j + 0.5) / n;
                var (cr, cg, cb) = SlopeColor(TerrainAnalyzer.SlopeAt(Field, cu, cv));
                var p0 = Project((double)i / n, (double)j / n, Field.SampleSmooth((double)i / n, (double)j / n), size).screen;
                var p1 = Project((double)(i + 1) / n, (double)j / n, Field.SampleSmooth((double)(i + 1) / n, (double)j / n), size).screen;
                var p2 = Project((double)(i + 1) / n, (double)(j + 1) / n, Field.SampleSmooth((double)(i + 1) / n, (double)(j + 1) / n), size).screen;
                var p3 = Project((double)i / n, (double)(j + 1) / n, Field.SampleSmooth((double)i / n, (double)(j + 1) / n), size).screen;
                // Each cell allocates its own brush here instead of using the brush cache.
                FillQuad(dc, new SolidColorBrush(Color.FromArgb(200, cr, cg, cb)), p0, p1, p2, p3);
            }

        // Contour overlay on top (exaggerated) for reference.
        var outlinePen = new Pen(new SolidColorBrush(Color.FromArgb(170, 26, 22, 16)), 1.0);
        // Uses the cached contours at their true surface heights; no clamping applies, since this
        // only runs in the density step.
        foreach (var (_, contours) in _contours)
        {
            foreach (var c in contours)
            {
                if (c.Count < 2) continue;
                var geo = new StreamGeometry();
                using (var ctx = geo.Open())
                {
                    ctx.BeginFigure(Project(c[0].u, c[0].v, Field.SampleSmooth(c[0].u, c[0].v), size).screen, false);
                    for (int k = 1; k < c.Count; k++)
                        ctx.LineTo(Project(c[k].u, c[k].v, Field.SampleSmooth(c[k].u, c[k].v), size).screen);
                    ctx.EndFigure(false);
                }
                dc.DrawGeometry(null, outlinePen, geo);
            }
        }

        DrawSlopeLegend(dc, size);
    }

    /// <summary>
    /// Draws cached contours whose level lies within 0.6 of an interval of the requested height,
    /// each at its own cached level rather than the requested one.
    /// </summary>
    private void DrawContourAtLevel3D(DrawingContext dc, Size size, float level, Pen pen)
    {
        foreach (var (lv, contours) in _contours)
        {
            // With an interval of 200, a request for 1050 matches a cached 1000 (difference 50)
            // but not 1200 (difference 150 would match too; 1300 would not).
            if (Math.Abs(lv - level) > Field.EffectiveInterval * 0.6f) continue;

            foreach (var c in contours)
            {
                if (c.Count < 2) continue;
                var geo = new StreamGeometry();
                using (var ctx = geo.Open())
                {
                    var (p0, _) = Project(c[0].u, c[0].v, lv, size);
                    ctx.BeginFigure(p0, false);
                    for (int k = 1; k < c.Count; k++)
                    {
                        var (pk, _) = Project(c[k].u, c[k].v, lv, size);
                        ctx.LineTo(pk);
                    }
                    ctx.EndFigure(false);
                }
                dc.DrawGeometry(null, pen, geo);
            }
        }
    }

    // Contour traced on the current surface. At the cutting stage each vertex
    // is clamped to the cut plane.
    private void DrawExactContour3D(DrawingContext dc, Size size, float level, Pen pen)
    {
        // Contours are extracted fresh for the exact level instead of using the cache, so
        // arbitrary heights such as the moving cut level work.
        var contours = Field.ExtractContour(level);
        // In the cutting step, vertices are held at or below the cut level so the line sits on the
        // clamped surface; in other steps it follows the surface as sampled.
        float ceiling = _step == ExperimentStep.Cutting ? level : float.MaxValue;
        float Hug(double u, double v) => Math.Min(Field.SampleSmooth(u, v), ceiling);
        foreach (var c in contours)
        {
            if (c.Count < 2) continue;
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(Project(c[0].u, c[0].v, Hug(c[0].u, c[0].v), size).screen, false);
                for (int k = 1; k < c.Count; k++)
                    ctx.LineTo(Project(c[k].u, c[k].v, Hug(c[k].u, c[k].v), size).screen);
                ctx.EndFigure(false);
            }
            dc.DrawGeometry(null, pen, geo);
        }
    }

    /// <summary>
    /// Draws up to three peak markers and the river on the perspective surface.
    /// </summary>
    private void DrawSymbols3D(DrawingContext dc, Size size)
    {
        // During cutting, peaks and river are flattened at the moving plane.
        float cut = _step == ExperimentStep.Cutting ? CurrentCutLevel : float.MaxValue;
        // Clamps a height to the cut plane during cutting; in other steps cut is float.MaxValue
        // and heights pass through.
        float Flat(float v) => Math.Min(v, cut);

        // Peaks (only on the exposed flat plane)
        foreach (var (pu, pv, ph) in Field.Peaks.Take(3))
        {
            // Peaks more than 5 m above the plane are hidden during cutting, so a peak appears
            // once the plane has swept down to it.
            if (ph > cut + 5) continue;
            // Labels show the real peak height even when the marker is drawn on the plane.
            var (p, _) = Project(pu, pv, Flat(ph), size);
            var tri = new StreamGeometry();
            using (var ctx = tri.Open())
            {
                ctx.BeginFigure(new Point(p.X, p.Y - 7), true);
                ctx.LineTo(new Point(p.X - 5.5, p.Y + 3));
                ctx.LineTo(new Point(p.X + 5.5, p.Y + 3));
                ctx.EndFigure(true);
            }
            dc.DrawGeometry(new SolidColorBrush(Color.Parse("#1B1308")), null, tri);
            Text(dc, ((int)ph).ToString(), p.X + 8, p.Y - 8, 10, Color.Parse("#1B1308"), bold: true);
        }

        // River (flat during cut so only the upper stub remains visible)
        if (Field.River.Count > 1)
        {
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                // River vertices take their height from the surface (clamped), so the line follows
                // the terrain.
                var (p0, _) = Project(Field.River[0].u, Field.River[0].v,
                    Flat(Field.SampleSmooth(Field.River[0].u, Field.River[0].v)), size);
                ctx.BeginFigure(p0, false);
                for (int i = 1; i < Field.River.Count; i++)
                {
                    double cu = Field.River[i].u, cv = Field.River[i].v;
                    var (pi, _) = Project(cu, cv, Flat(Field.SampleSmooth(cu, cv)), size);
                    ctx.LineTo(pi);
                }
                ctx.EndFigure(false);
            }
            var pen = new Pen(new SolidColorBrush(Color.Parse("#2F9BE0")), 2.4);
            pen.LineJoin = PenLineJoin.Round;
            dc.DrawGeometry(null, pen, geo);
        }
    }

    // ───────────────────────── Top map ─────────────────────────

    private static Rect TopMapRect(Size size)
    {
        // Reserve up to 120px below the map for the profile.
        double reserved = Math.Min(120, size.Height * 0.26);
        // The map's height is floored at 40 px. At 600 px tall, reserved = min(120, 156) = 120 and
        // the map is 600 - 28 - 120 = 452 px high.
        return new Rect(14, 14, size.Width - 28, Math.Max(40, size.Height - 28 - reserved));
    }

    /// <summary>
    /// Draws the flat map from bottom to top: base colours, contours, labels, river, peaks, cliffs,
    /// hover, north arrow and scale bar, legend, profile strip, neatline, badge.
    /// </summary>
    private void RenderTop(DrawingContext dc, Size size)
    {
        // The outer area uses the same 14 px margin as TopMapRect; the profile strip is what lies
        // below the map inside it.
        var bounds = new Rect(14, 14, size.Width - 28, size.Height - 28);
        var map = TopMapRect(size);
        Point P(double u, double v) => new(map.X + u * map.Width, map.Y + v * map.Height);

        // Spans from the map's bottom edge to the bottom of the bounds, so its height equals the
        // reserved amount whenever the 40 px floor did not kick in.
        Rect profileStrip = new(bounds.X, map.Bottom, bounds.Width, bounds.Bottom - map.Bottom);

        // Base map
        const int N = 92;
        // 92×92 cells, each coloured from its centre sample.
        for (int j = 0; j < N; j++)
            for (int i = 0; i < N; i++)
            {
                // Centre sampling: cell 0 of 92 samples u ≈ 0.0054.
                double u = (i + 0.5) / N, v = (j + 0.5) / N;
                Color c;
                // The density step colours by slope, like the 3D density overlay; other steps
                // colour by height or the plain off-white.
                if (_step == ExperimentStep.Density)
                {
                    var (sr, sg, sb) = SlopeColor(TerrainAnalyzer.SlopeAt(Field, u, v));
                    c = Color.FromRgb(sr, sg, sb);
                }
                else
                {
                    float h = Field.SampleSmooth(u, v);
                    (byte r, byte g, byte b) = _colored
                        ? TerrainAnalyzer.ColorForHeight(h, Field.MinHeight, Field.MaxHeight)
                        : ((byte)243, (byte)240, (byte)230);
                    c = Color.FromRgb(r, g, b);
                }
                // Each rect is widened by 1 px so fractional cell sizes never leave background
                // gaps.
                dc.FillRectangle(new SolidColorBrush(c),
                    new Rect(map.X + map.Width * i / N, map.Y + map.Height * j / N,
                        map.Width / N + 1, map.Height / N + 1));
            }

        // Contours — every 500 m line is drawn as an index contour.
        if (_showContours)
            foreach (var (level, contours) in _contours)
            {
                // Index contours are levels within 0.5 of a multiple of 500, including 0; Math.Abs
                // also matches negative multiples.
                bool strong = Math.Abs(level % 500f) < 0.5f;
                var pen = new Pen(new SolidColorBrush(strong ? CContourIndex : CContour),
                    strong ? 2.0 : 1.0);
                foreach (var c in contours)
                {
                    if (c.Count < 2) continue;
                    var geo = new StreamGeometry();
                    using (var ctx = geo.Open())
                    {
                        ctx.BeginFigure(P(c[0].u, c[0].v), false);
                        for (int i = 1; i < c.Count; i++) ctx.LineTo(P(c[i].u, c[i].v));
                        ctx.EndFigure(false);
                    }
                    dc.DrawGeometry(null, pen, geo);
                }
            }

        // Elevation labels on index contours.
        if (_showLabels)
            foreach (var (level, contours) in _contours)
            {
                // Labels go only on index contours, using the same 500 m test.
                if (Math.Abs(level % 500f) > 0.5f) continue;
                foreach (var c in contours)
                {
                    // Short contours get no label; only polylines with 12 or more points do.
                    if (c.Count < 12) continue;
                    // The label sits at the middle vertex of the polyline.
                    var (u, v) = c[c.Count / 2];
                    var p = P(u, v);
                    // Labels within 16 px of the left or right map edge are dropped so they are
                    // not clipped by the frame.
                    if (p.X < map.X + 16 || p.X > map.Right - 16) continue;
                    Text(dc, $"{(int)level}", p.X, p.Y - 7, 9.5, CContourIndex, bold: true, align: TextAlignment.Center);
                }
            }

        // River
        if (Field.River.Count > 1)
        {
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(P(Field.River[0].u, Field.River[0].v), false);
                for (int i = 1; i < Field.River.Count; i++) ctx.LineTo(P(Field.River[i].u, Field.River[i].v));
                ctx.EndFigure(false);
            }
            var river = new Pen(new SolidColorBrush(Color.Parse("#2F7FD0")), 2.2)
            { LineJoin = PenLineJoin.Round, LineCap = PenLineCap.Round };
            dc.DrawGeometry(null, river, geo);
        }

        // Peaks (only a few, so labels stay readable)
        foreach (var (pu, pv, ph) in Field.Peaks.Take(4))
        {
            // The top map shows up to four peaks, with no cut-plane filtering.
            var p = P(pu, pv);
            var tri = new StreamGeometry();
            using (var ctx = tri.Open())
            {
                ctx.BeginFigure(new Point(p.X, p.Y - 6), true);
                ctx.LineTo(new Point(p.X - 5.5, p.Y + 4));
                ctx.LineTo(new Point(p.X + 5.5, p.Y + 4));
                ctx.EndFigure(true);
            }
            dc.DrawGeometry(new SolidColorBrush(Color.Parse("#3A2A18")), null, tri);
            Text(dc, ((int)ph).ToString(), p.X + 8, p.Y - 8, 10, Color.Parse("#3A2A18"), bold: true);
        }


        // Cliffs
        foreach (var (cu, cv) in Field.Cliffs.Take(40))
        {
            // Up to 40 cliff positions, each drawn as a three-tooth zigzag centred on the point.
            var p = P(cu, cv);
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(new Point(p.X - 3, p.Y + 3), false);
                // Each tooth is 3 px wide, rising 5 px from the baseline to the peak.
                for (int k = 0; k < 3; k++)
                {
                    double x0 = p.X - 3 + k * 3;
                    ctx.LineTo(new Point(x0 + 1.5, p.Y - 2));
                    ctx.LineTo(new Point(x0 + 3, p.Y + 3));
                }
                ctx.EndFigure(false);
            }
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.Parse("#8B2E2E")), 1.4), geo);
        }

        // Hover
        if (_hasHover)
        {
            // Crosshair lines span the whole map through the hovered point.
            var p = P(_hoverU, _hoverV);
            var pen = new Pen(new SolidColorBrush(CAccent), 1.6);
            dc.DrawLine(pen, new Point(map.X, p.Y), new Point(map.Right, p.Y));
            dc.DrawLine(pen, new Point(p.X, map.Y), new Point(p.X, map.Bottom));
            dc.DrawEllipse(new SolidColorBrush(Colors.White), new Pen(new SolidColorBrush(CAccent), 2), p, 5, 5);
        }

        // Cartographic furniture
        DrawNorthArrow(dc, map);
        // The north arrow and scale bar are placed against the map rectangle, not the whole
        // control.
        DrawScaleBar(dc, map);

        // Legend
        if (_step == ExperimentStep.Density)
            DrawSlopeLegend(dc, size);
        else
            DrawLegend(dc, map);

        // Profile only inside the strip below the map.
        if (profileStrip.Height > 50)
            DrawProfile(dc, profileStrip, map);

        // Neatline / map collar
        dc.DrawRectangle(null, new Pen(new SolidColorBrush(CLine), 1.2), map);
        // Drawn after the neatline so the badge is not covered.
        DrawStepBadge(dc, size);
    }

    /// <summary>
    /// East–west height profile along v = 0.5, drawn in the strip under the map.
    /// </summary>
    private void DrawProfile(DrawingContext dc, Rect r, Rect mapRect)
    {
        // Repeats the caller's minimum-height check, so a direct call with a short strip draws
        // nothing.
        if (r.Height < 50) return;
        dc.FillRectangle(new SolidColorBrush(Color.FromArgb(235, 252, 250, 244)), r);
        dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.Parse("#2A3446")), 1), r);

        // The vertical scale runs from 0 m to MaxHeight, not from MinHeight, with MaxHeight
        // floored at 1 to avoid division by zero.
        float max = Math.Max(1, Field.MaxHeight);
        // 16 px of headroom for the title and 18 px at the bottom for the baseline.
        double baseY = r.Bottom - 18, topY = r.Y + 16;

        // A grid line every 200 m strictly below the maximum; a 1000 m maximum gives lines at 200,
        // 400, 600 and 800.
        for (float lv = 200; lv < max; lv += 200)
        {
            // Height to pixel: for h = max, y = topY; for h = max/2, y is halfway between the
            // baseline and topY.
            double y = baseY - (lv / max) * (baseY - topY);
            dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(70, 42, 52, 70)), 0.8),
                new Point(r.X, y), new Point(r.Right, y));
            Text(dc, $"{lv:0}", r.X + 2, y - 8, 7.5, Color.Parse("#5A6B80"));
        }
        dc.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#2A3446")), 1.2),
            new Point(r.X, baseY), new Point(r.Right, baseY));

        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // 161 samples from u = 0 to 1 inclusive trace the profile.
            for (int i = 0; i <= 160; i++)
            {
                double u = i / 160.0;
                float h = Field.SampleSmooth(u, 0.5);
                // Same height-to-pixel mapping as the grid lines, so the curve lines up with them.
                double y = baseY - (h / max) * (baseY - topY);
                double x = r.X + u * r.Width;
                if (i == 0) ctx.BeginFigure(new Point(x, y), false);
                else ctx.LineTo(new Point(x, y));
            }
            ctx.EndFigure(false);
        }
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.Parse("#B03A2E")), 2), geo);

        // Five labelled markers at the ends, quarters and middle of the transect.
        foreach (double su in new[] { 0.0, 0.25, 0.5, 0.75, 1.0 })
        {
            float h = Field.SampleSmooth(su, 0.5);
            double y = baseY - (h / max) * (baseY - topY);
            double x = r.X + su * r.Width;
            dc.DrawEllipse(new SolidColorBrush(Color.Parse("#B03A2E")), null, new Point(x, y), 3, 3);
            Text(dc, $"{h:0}", x, y - 13, 8, Color.Parse("#8B2E24"), bold: true, align: TextAlignment.Center);
        }

        // The title comes from the T lookup using the key "profile.title".
        Text(dc, T("profile.title"), r.X + 6, r.Y + 3, 9, Color.Parse("#2A3446"), bold: true);
    }

    /// <summary>
    /// Arrow in the map's top-right corner; the triangle's tip points up the screen.
    /// </summary>
    private void DrawNorthArrow(DrawingContext dc, Rect r)
    {
        // 26 px in from the right edge and 22 px down from the top.
        double x = r.Right - 26, y = r.Y + 22;
        var tri = new StreamGeometry();
        using (var ctx = tri.Open())
        {
            ctx.BeginFigure(new Point(x, y - 12), true);
            ctx.LineTo(new Point(x - 5, y + 6));
            ctx.LineTo(new Point(x, y + 2));
            ctx.EndFigure(true);
        }
        dc.DrawGeometry(new SolidColorBrush(Color.Parse("#2A3446")), null, tri);
        Text(dc, "N", x, y + 8, 9.5, Color.Parse("#2A3446"), bold: true, align: TextAlignment.Center);
    }

    private void DrawScaleBar(DrawingContext dc, Rect r)
    {
        // Bar horizontal at left of bitmap: 0 – 1 km with segmented bar.
        double x0 = r.X + 14, y0 = r.Bottom - 22;
        // A fixed 90 px labelled 1 km; it does not change with map size.
        double length = 90; // px = 1 km
        double h = 5;
        // Four alternating dark/white segments of 22.5 px each.
        for (int i = 0; i < 4; i++)
        {
            var rect = new Rect(x0 + i * length / 4, y0, length / 4, h);
            dc.FillRectangle(new SolidColorBrush(i % 2 == 0 ? Color.Parse("#2A3446") : Colors.White), rect);
            dc.DrawRectangle(new Pen(new SolidColorBrush(Color.Parse("#2A3446")), 0.8), rect);
        }
        Text(dc, "0", x0, y0 - 11, 8.5, Color.Parse("#2A3446"), align: TextAlignment.Center);
        Text(dc, "1 km", x0 + length, y0 - 11, 8.5, Color.Parse("#2A3446"), align: TextAlignment.Center);
    }

    private void DrawLegend(DrawingContext dc, Rect r)
    {
        // Nine height bands; the last is 400 m wide, unlike the others.
        var steps = new[]
        {
            (0f, 200f), (200f, 400f), (400f, 600f), (600f, 800f), (800f, 1000f),
            (1000f, 1200f), (1200f, 1400f), (1400f, 1600f), (1600f, 2000f),
        };
        double w = 62, rowH = 11;
        // Box height is 9 rows × 11 px + 16 px header = 115 px.
        double lh = steps.Length * rowH + 16;
        // Anchored 12 px inside the map's bottom-right corner.
        double x = r.Right - w - 12, y = r.Bottom - lh - 12;
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(210, 255, 255, 255)), null, new Rect(x, y, w, lh));
        dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.Parse("#2A3446")), 0.9), new Rect(x, y, w, lh));
        Text(dc, T("legend.title"), x + 5, y + 3, 8.5, Color.Parse("#2A3446"), bold: true);
        for (int i = 0; i < steps.Length; i++)
        {
            var (a, b) = steps[i];
            // Swatches are coloured at each band's midpoint against a fixed 0–2000 range, not the
            // field's own range.
            var (r2, g2, b2) = TerrainAnalyzer.ColorForHeight((a + b) / 2, 0, 2000);
            double yy = y + 14 + i * rowH;
            dc.FillRectangle(new SolidColorBrush(Color.FromRgb(r2, g2, b2)), new Rect(x + 5, yy, 14, rowH - 2));
            dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.Parse("#2A3446")), 0.6), new Rect(x + 5, yy, 14, rowH - 2));
            // The band ending at 2000 is labelled as everything above 1600 m.
            Text(dc, b >= 2000 ? ">1600 m" : $"{a:0}–{b:0} m", x + 23, yy, 8, Color.Parse("#2A3446"));
        }
    }

    /// <summary>
    /// Gradient from gentle to steep, drawn near the bottom-right corner of the whole control in
    /// both modes.
    /// </summary>
    private void DrawSlopeLegend(DrawingContext dc, Size size)
    {
        // Gradient bar for slope (gentle → steep).
        double x = size.Width - 168, y = size.Height - 58;
        // The bar is 150 one-pixel columns, each sampling SlopeColor at i/150.
        int w = 150, h = 12;
        for (int i = 0; i < w; i++)
        {
            var (r, g, b) = SlopeColor((double)i / w);
            // Columns are 1.5 px wide so neighbours overlap and the gradient has no gaps.
            dc.FillRectangle(new SolidColorBrush(Color.FromRgb(r, g, b)), new Rect(x + i, y, 1.5, h));
        }
        dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.Parse("#8FA0B8")), 0.8), new Rect(x, y, w, h));
        Text(dc, T("slope.gentle"), x, y - 14, 9.5, Color.Parse("#EAF2FF"));
        Text(dc, T("slope.steep"), x + w, y - 14, 9.5, Color.Parse("#EAF2FF"), align: TextAlignment.Right);
    }

    /// <summary>
    /// Maps a slope value to a two-segment gradient with blue fixed at 70; out-of-range input is
    /// clamped first.
    /// </summary>
    private static (byte r, byte g, byte b) SlopeColor(double t)
    {
        // t: 0 = gentle, 1 = steep. Green → yellow → red.
        t = Math.Clamp(t, 0, 1);
        // Both segments meet at t = 0.5, giving (232, 226) from either side.
        byte r, g;
        if (t < 0.5)
        {
            double q = t / 0.5; // #4E9E46 → #E8E246
            // Example: t = 0.25 gives q = 0.5, so r = 78 + 77 = 155 and g = 158 + 34 = 192.
            r = (byte)(78 + 154 * q);
            g = (byte)(158 + 68 * q);
        }
        else
        {
            double q = (t - 0.5) / 0.5; // #E8E246 → #C03946
            r = (byte)(232 - 40 * q);
            g = (byte)(226 - 169 * q);
        }
        // Blue stays constant across the whole range.
        return (r, g, 70);
    }

    // ───────────────────────── Util ─────────────────────────

    private static double Ease(double t) => t * t * (3 - 2 * t);

    /// <summary>
    /// Shared colours, parsed once per process rather than on every frame.
    /// </summary>
    private static readonly Color CInk = Color.Parse("#111A2E");
    private static readonly Color CLine = Color.Parse("#DCE7F8");
    private static readonly Color CContour = Color.Parse("#3B2A18");
    private static readonly Color CContourIndex = Color.Parse("#1F1508");
    private static readonly Color CAccent = Color.Parse("#2F6BFF");
    private static readonly Color CCutting = Color.Parse("#1FD1E8");
    private static readonly Color CProjection = Color.Parse("#7C5CFF");
    private static readonly Typeface Font = new("Noto Sans CJK SC, Microsoft YaHei, Arial");
}
