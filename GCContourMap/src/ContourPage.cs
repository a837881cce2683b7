/*
 * Builds the page once in Build, then keeps it in step with a ContourView and a few page flags.
 * Build creates the view, subscribes to its step, progress, finish and hover events, and fills
 * every panel. Buttons either call the view or change _started, _finished and _landform, and most
 * handlers end in Refresh, which re-derives every button label, hint, step highlight and the
 * progress bar from those flags and the view. Until Build runs, the view and control fields are
 * null, so no handler or Refresh may run before it.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace GC.ContourMap;

/// <summary>
/// The contour-map page around a ContourView: header, toolbar and status hint on top, the flow and
/// observe panels on the left, the landforms, features and rules panels on the right, the readout
/// at the bottom. Every text comes from the runtime's table; numbered keys are read as a series up
/// to the first missing one.
/// </summary>
public sealed class ContourPage : IDisposable
{
    /// <summary>
    /// The order here sets the row order of the features panel; a hovered feature not in this list
    /// highlights no row.
    /// </summary>
    private static readonly TerrainFeature[] Features =
        { TerrainFeature.Peak, TerrainFeature.Ridge, TerrainFeature.Valley, TerrainFeature.Saddle, TerrainFeature.Cliff };
    /// <summary>
    /// One brush shared by the current flow step entry and the hovered feature row.
    /// </summary>
    private static readonly IBrush Marked = new SolidColorBrush(Color.Parse("#D6E4FF"));

    /// <summary>
    /// Lookups go through T, so a key missing here shows as the key itself rather than failing.
    /// </summary>
    private readonly Dictionary<string, string> _texts;
    /// <summary>
    /// Entry i stands for the ExperimentStep whose value is i, which is what Refresh compares
    /// against.
    /// </summary>
    private readonly List<Button> _steps = new();
    private readonly Dictionary<TerrainFeature, Border> _features = new();
    private ContourView _view = null!;
    private DockPanel _root = null!;
    private Button _play = null!, _mode = null!, _color = null!, _fullscreen = null!, _back = null!;
    private TextBlock _hint = null!, _flowDesc = null!, _footer = null!;
    private ProgressBar _progress = null!;
    private StackPanel _observe = null!;
    /// <summary>
    /// _started tells "hint.paused" from "hint.play" once playback has run; _finished holds from
    /// PlaybackFinished until a replay, a step jump or Reset clears it.
    /// </summary>
    private bool _started, _finished;
    /// <summary>
    /// Non-null while a landform is shown; it decides the back button's visibility, the hint and
    /// the observe texts.
    /// </summary>
    private LandformKind? _landform;
    /// <summary>
    /// The window state before fullscreen, restored when fullscreen is left.
    /// </summary>
    private WindowState _windowed = WindowState.Normal;

    public ContourPage(Dictionary<string, string> texts) => _texts = texts;

    private string T(string key) => _texts.TryGetValue(key, out var text) ? text : key;

    /// <summary>prefix + first, prefix + (first + 1), … up to the first key the table lacks.</summary>
    private IEnumerable<string> Series(string prefix, int first)
    {
        // With flow.step.0 to flow.step.3 present and flow.step.4 absent this yields four keys; a
        // gap at 2 stops the series at 1 even if 3 exists.
        for (int i = first; _texts.ContainsKey(prefix + i); i++) yield return prefix + i;
    }

    /// <summary>
    /// LandformKind.Valley gives "valley", so its keys read "landform.valley" and
    /// "landform.valley.sub".
    /// </summary>
    private static string Key(Enum value) => value.ToString().ToLowerInvariant();

    public Control Build()
    {
        // The view is given the same lookup, so texts it draws come from this table too.
        _view = new ContourView(new TerrainField(), T);
        _view.StepChanged += _ => Refresh();
        // Progress alone updates the bar directly, without a full Refresh.
        _view.ProgressChanged += (_, progress) => _progress.Value = progress;
        // The flag is set before Refresh so the play button and hint switch to their finished
        // texts.
        _view.PlaybackFinished += () => { _finished = true; Refresh(); };
        _view.HoverChanged += OnHover;

        var header = Panel(Label(T("app.title"), 22, FontWeight.Bold), Label(T("app.subtitle"), 13));

        _play = MakeButton(OnPlay);
        // Labels for these buttons are left empty here; the Refresh at the end of Build sets them.
        _mode = MakeButton(() => { _view.ToggleMode(); Refresh(); });
        _color = MakeButton(() => { _view.Colored = !_view.Colored; Refresh(); });
        _fullscreen = MakeButton(ToggleFullscreen);
        _back = MakeButton(BackToExperiment);
        _back.Content = T("btn.backExperiment");
        var reset = MakeButton(Reset);
        reset.Content = T("btn.reset");
        _hint = Label("", 13);
        _hint.VerticalAlignment = VerticalAlignment.Center;
        var toolbar = new WrapPanel { Margin = new Thickness(12, 0, 12, 6) };
        foreach (var c in new Control[] { _play, reset, _mode, _color, _fullscreen, _back, _hint }) toolbar.Children.Add(c);

        var flow = Panel(Label(T("flow.title"), 15, FontWeight.Bold));
        int index = 0;
        foreach (var key in Series("flow.step.", 0))
        {
            // The nth key of the series becomes the ExperimentStep with value n; step is declared
            // inside the loop, so each click handler keeps its own value.
            var step = (ExperimentStep)index++;
            // Clearing _finished takes the play button and hint out of the finished state when a
            // step is picked by hand.
            var entry = MakeButton(() => { _finished = false; _view.SetStep(step); });
            entry.Content = T(key);
            entry.HorizontalAlignment = HorizontalAlignment.Stretch;
            _steps.Add(entry);
            flow.Children.Add(entry);
        }
        // The 0..1 range matches the view's progress value.
        _progress = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, Margin = new Thickness(0, 6) };
        _flowDesc = Label("", 12);
        flow.Children.Add(_progress);
        flow.Children.Add(_flowDesc);

        _observe = new StackPanel();
        var observe = Panel(Label(T("observe.title"), 15, FontWeight.Bold), _observe);

        var landforms = Panel(Label(T("side.landforms"), 15, FontWeight.Bold));
        foreach (var kind in Enum.GetValues<LandformKind>())
        {
            var entry = MakeButton(() => ShowLandform(kind));
            entry.Content = new StackPanel
            {
                Children = { Label(T($"landform.{Key(kind)}"), 13, FontWeight.Bold), Label(T($"landform.{Key(kind)}.sub"), 11) },
            };
            entry.HorizontalAlignment = HorizontalAlignment.Stretch;
            landforms.Children.Add(entry);
        }

        var features = Panel(Label(T("side.features"), 15, FontWeight.Bold));
        foreach (var feature in Features)
        {
            var row = new Border
            {
                Padding = new Thickness(6, 3), CornerRadius = new CornerRadius(4),
                Child = new StackPanel
                {
                    Children =
                    {
                        Label(T($"feature.{Key(feature)}"), 13, FontWeight.Bold),
                        Label(T($"feature.{Key(feature)}Desc"), 11),
                    },
                },
            };
            // Kept so OnHover can mark the row of the hovered feature.
            _features[feature] = row;
            features.Children.Add(row);
        }

        var rules = Panel(Label(T("side.rules"), 15, FontWeight.Bold));
        foreach (var key in new[] { "rule.interval", "rule.dense", "rule.index", "rule.height" })
            rules.Children.Add(Label("• " + T(key), 12));

        _footer = Label(T("footer.hint"), 12);
        // DockPanel docks children in the order added and the last child fills what is left, so
        // header, toolbar, footer and both sides must be added before the view.
        _root = new DockPanel { Background = new SolidColorBrush(Color.Parse("#F4F7FC")) };
        Dock(header, Avalonia.Controls.Dock.Top);
        Dock(toolbar, Avalonia.Controls.Dock.Top);
        Dock(Panel(_footer), Avalonia.Controls.Dock.Bottom);
        Dock(Side(flow, observe), Avalonia.Controls.Dock.Left);
        Dock(Side(landforms, features, rules), Avalonia.Controls.Dock.Right);
        _root.Children.Add(_view);
        ShowObserve();
        Refresh();
        return _root;
    }

    /// <summary>
    /// Does nothing when Build never ran, since the view field is still null then.
    /// </summary>
    public void Dispose() => _view?.DisposeView();

    private void OnPlay()
    {
        // After a finished run the play button replays from the start instead of toggling.
        if (_finished)
        {
            _finished = false;
            _view.PlayFromStart();
        }
        else _view.TogglePlay();
        // Stays true until Reset, so a later pause shows the paused hint.
        _started = true;
        Refresh();
    }

    private void Reset()
    {
        _view.Reset();
        _started = _finished = false;
        Refresh();
    }

    private void ShowLandform(LandformKind kind)
    {
        _landform = kind;
        _view.SetField(new TerrainField(kind));
        _view.ShowContourPattern();
        ShowObserve();
        Refresh();
    }

    /// <summary>
    /// _landform is cleared before ShowObserve so the default texts come back; Reset ends in
    /// Refresh, so no separate call is needed.
    /// </summary>
    private void BackToExperiment()
    {
        _landform = null;
        _view.SetField(new TerrainField());
        ShowObserve();
        Reset();
    }

    private void ToggleFullscreen()
    {
        // Without a hosting Window there is nothing to switch.
        if (TopLevel.GetTopLevel(_root) is not Window window) return;
        if (window.WindowState == WindowState.FullScreen) window.WindowState = _windowed;
        else
        {
            // A maximized window, for example, returns to maximized rather than normal.
            _windowed = window.WindowState;
            window.WindowState = WindowState.FullScreen;
        }
        Refresh();
    }

    private void OnHover(double u, double v, float height, TerrainFeature feature)
    {
        // The readout format takes the elevation as {0} and the height above the field's lowest
        // point as {1}, both rounded to whole metres.
        var readout = string.Format(T("footer.readout"), height.ToString("0"), (height - _view.Field.MinHeight).ToString("0"));
        // For a named feature an ideographic space and the feature's name are appended.
        _footer.Text = feature == TerrainFeature.None ? readout : $"{readout}\u3000{T($"feature.{Key(feature)}")}";
        // Only the hovered feature's row is marked; None or a feature without a row clears them
        // all.
        foreach (var (f, row) in _features) row.Background = f == feature ? Marked : null;
    }

    /// <summary>Brings every label and mark in line with the view's state.</summary>
    private void Refresh()
    {
        // Playing wins over finished, and finished over the plain play text.
        _play.Content = T(_view.IsPlaying ? "btn.pause" : _finished ? "btn.replay" : "btn.play");
        _mode.Content = T(_view.Mode == ViewMode.Perspective ? "btn.viewTop" : "btn.view3d");
        _color.Content = T(_view.Colored ? "btn.colorOn" : "btn.color");
        // Read from the window on each Refresh, so a state change made elsewhere shows at the next
        // Refresh.
        bool full = TopLevel.GetTopLevel(_root) is Window { WindowState: WindowState.FullScreen };
        _fullscreen.Content = T(full ? "btn.exitFullscreen" : "btn.fullscreen");
        _back.IsVisible = _landform != null;
        // A shown landform's hint replaces every playback hint.
        _hint.Text = _landform is { } shown ? T($"landform.{Key(shown)}.hint")
            : T(_view.IsPlaying ? "hint.playing" : _finished ? "hint.done" : _started ? "hint.paused" : "hint.play");

        int step = (int)_view.Step;
        for (int i = 0; i < _steps.Count; i++)
        {
            _steps[i].FontWeight = i == step ? FontWeight.Bold : FontWeight.Normal;
            _steps[i].Background = i == step ? Marked : null;
        }
        // The description key is numbered by the step's integer value.
        _flowDesc.Text = T($"flow.desc.{step}");
        _progress.Value = _view.AnimationProgress;
    }

    /// <summary>The observe panel: the default texts, or the shown landform's.</summary>
    private void ShowObserve()
    {
        // Cleared first so each call replaces the panel's texts instead of appending to them.
        _observe.Children.Clear();
        var prefix = _landform is { } kind ? $"landform.{Key(kind)}" : "observe.default";
        // The default texts use the prefix itself as the summary key; a landform uses prefix +
        // ".summary".
        _observe.Children.Add(Label(T(_landform is null ? prefix : prefix + ".summary"), 12));
        _observe.Children.Add(Label(T("observe.features"), 13, FontWeight.Bold));
        // Bullets run prefix.f1, prefix.f2 and so on, up to the first missing key.
        foreach (var key in Series(prefix + ".f", 1)) _observe.Children.Add(Label("• " + T(key), 12));
    }

    /// <summary>
    /// SetDock must be set on the control; the order of calls here is the docking order.
    /// </summary>
    private void Dock(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        _root.Children.Add(control);
    }

    private static Button MakeButton(Action click)
    {
        var button = new Button { Margin = new Thickness(0, 2, 6, 2) };
        button.Click += (_, _) => click();
        return button;
    }

    private static TextBlock Label(string text, double size, FontWeight weight = FontWeight.Normal) =>
        new() { Text = text, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2) };

    private static StackPanel Panel(params Control[] children)
    {
        var panel = new StackPanel { Margin = new Thickness(12, 6) };
        panel.Children.AddRange(children);
        return panel;
    }

    private static ScrollViewer Side(params Control[] panels)
    {
        var stack = new StackPanel();
        stack.Children.AddRange(panels);
        // A fixed 270-wide column that scrolls when its panels are taller than the space.
        return new ScrollViewer { Width = 270, Content = stack };
    }
}
