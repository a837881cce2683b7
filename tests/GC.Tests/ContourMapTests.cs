/*
 * Drives the contour-map plug-in along the host's path and checks it through what a user sees.
 * Open builds the page in a shown window, Texts collects the visible strings, and Click finds a
 * button by its text and raises its click. Rendered frames are compared as raw bytes to tell that
 * a drawing changed. The Avalonia facts run against a headless window and, for playback, wait real
 * time for the view's clock. The plain Fact and Theory tests call TerrainField and TerrainAnalyzer
 * directly with no UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using GC.ContourMap;
using GC.ModelSdk;
using Xunit;

namespace GC.Tests;

public class ContourMapTests
{
    /// <summary>The host's path: factory, Create, Prepare, CreateView, shown in a window.</summary>
    private static (IModelRuntime Runtime, Window Window, ContourView View) Open(RecordingContext? context = null)
    {
        // The factory is used through the interface, as the host does, and must report ApiVersion
        // 1.
        IModelFactory factory = new ContourMapFactory();
        Assert.Equal(1, factory.ApiVersion);
        context ??= new RecordingContext();
        var runtime = factory.Create();
        runtime.Prepare(context);
        // Show is needed so layout and rendering run before the view is measured or captured.
        var window = new Window { Width = 1280, Height = 820, Content = runtime.CreateView(context) };
        window.Show();
        // Single fails if the page holds no ContourView or more than one.
        return (runtime, window, window.GetLogicalDescendants().OfType<ContourView>().Single());
    }

    /// <summary>
    /// TextBlocks count only when effectively visible, so texts under a hidden parent drop out; a
    /// button counts by its Content only when that is a string, so buttons with panel content add
    /// null and their labels come in through their TextBlocks.
    /// </summary>
    private static List<string?> Texts(ILogical root) =>
        root.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text)
            .Concat(root.GetLogicalDescendants().OfType<Button>().Where(b => b.IsVisible).Select(b => b.Content as string))
            .ToList();

    /// <summary>
    /// A button matches by string Content or by any TextBlock inside it; Single throws unless
    /// exactly one button matches, so each clicked text must be unique on the page.
    /// </summary>
    private static void Click(ILogical root, string text) =>
        root.GetLogicalDescendants().OfType<Button>()
            .Single(b => b.Content as string == text || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static byte[] Frame(Window window)
    {
        using var frame = window.CaptureRenderedFrame()!;
        return TestApp.Pixels(frame);
    }

    [AvaloniaFact]
    public void Factory_prepares_the_terrain_and_shows_the_whole_page()
    {
        var context = new RecordingContext();
        var (_, window, view) = Open(context);

        // Exactly these three progress reports, in this order.
        Assert.Equal(new[] { 0.15, 0.70, 0.92 }, context.Progress.Select(p => p.Progress));
        Assert.Equal("[contour-map] 地形 192×192，海拔 0~1322 m，等高距 100 m", Assert.Single(context.Logs));
        var texts = Texts(window);
        foreach (var text in new[] { "等高线地形 · 五大典型地貌判读", "实验流程", "实验演示", "五大典型地貌", "五种地形部位",
                     "等高线闭合，数值由中心向四周递减。", "判读要点", "• 等高线越密坡越陡，越疏坡越缓。", "开始实验", "重置" })
            Assert.Contains(text, texts);
        // The view must keep more than 400 px each way after the bars and both side columns take
        // their space.
        Assert.True(view.Bounds.Width > 400 && view.Bounds.Height > 400);
    }

    [AvaloniaFact]
    public void Texts_are_Chinese_by_default_English_for_en_and_i18n_files_override_single_keys()
    {
        // Builds the page without a window; Texts walks the returned control directly.
        static List<string?> PageTexts(string language, string dataDirectory)
        {
            var runtime = new ContourMapFactory().Create();
            var context = new RecordingContext(dataDirectory, language);
            runtime.Prepare(context);
            return Texts(runtime.CreateView(context));
        }

        // An empty data directory leaves the built-in table for each language.
        Assert.Contains("开始实验", PageTexts("zh-CN", ""));
        Assert.Contains("Start experiment", PageTexts("en", ""));

        var dir = Directory.CreateTempSubdirectory().FullName;
        var i18n = Directory.CreateDirectory(Path.Combine(dir, "i18n")).FullName;
        // btn.reset is replaced; btn.play with a blank value and btn.viewTop with a number keep
        // their English texts. The colour button shows its coloured text, since the view starts
        // coloured, so en.json's btn.color never appears.
        File.WriteAllText(Path.Combine(i18n, "en-US.json"), """{"btn.reset": "Start over", "btn.play": "  ", "btn.viewTop": 7}""");
        File.WriteAllText(Path.Combine(i18n, "en.json"), """{"btn.color": "Generic colour"}""");
        var texts = PageTexts("en-US", dir);
        Assert.Contains("Start over", texts);
        Assert.Contains("Start experiment", texts);
        Assert.Contains("Top view", texts);
        Assert.Contains("No colour", texts);

        // With en-US.json unreadable, en.json's entry still comes through.
        File.WriteAllText(Path.Combine(i18n, "en-US.json"), "{ not json");
        File.WriteAllText(Path.Combine(i18n, "en.json"), """{"btn.reset": "Generic reset"}""");
        Assert.Contains("Generic reset", PageTexts("en-US", dir));
        // Reached only when every assertion above passed.
        Directory.Delete(dir, true);
    }

    [AvaloniaFact]
    public async Task Playback_plays_the_four_steps_in_turn_pauses_continues_replays_and_resets()
    {
        var (runtime, window, view) = Open();
        var steps = new List<ExperimentStep>();
        // Only changes are recorded, so the starting Cutting step is not in the list.
        view.StepChanged += steps.Add;

        Click(window, "开始实验");
        Assert.True(view.IsPlaying);
        Assert.Contains("实验播放中", Texts(window));
        await Task.Delay(300);
        Click(window, "暂停实验");
        double paused = view.AnimationProgress;
        Assert.True(paused > 0);
        Assert.Contains("实验已暂停 · 点击继续恢复播放", Texts(window));
        await Task.Delay(200);
        // Progress stays where it stopped while paused.
        Assert.Equal(paused, view.AnimationProgress);

        // After a pause the play button shows the plain play text again, which resumes.
        Click(window, "开始实验");
        // Polls for at most 600 × 50 ms, 30 s, for playback to end.
        for (int i = 0; i < 600 && view.IsPlaying; i++) await Task.Delay(50);
        Assert.Equal(new[] { ExperimentStep.Lines, ExperimentStep.Projection, ExperimentStep.Density }, steps);
        Assert.Equal(1.0, view.AnimationProgress);
        Assert.Contains("实验流程播放完成 · 可重新实验或选择典型地貌观察", Texts(window));

        // Replay restarts at Cutting and plays at once.
        Click(window, "重新实验");
        Assert.True(view.IsPlaying);
        Assert.Equal(ExperimentStep.Cutting, view.Step);
        Click(window, "重置");
        Assert.False(view.IsPlaying);
        // Reset clears the started flag, so the first hint returns.
        Assert.Contains("点击“开始实验”，观察等高切割与交线形成", Texts(window));
        Assert.Contains("开始实验", Texts(window));
        ((IDisposable)runtime).Dispose();
    }

    [AvaloniaFact]
    public void Flow_step_entry_jumps_the_view_and_shows_its_description()
    {
        var (_, window, view) = Open();
        Click(window, "投影成图");
        Assert.Equal(ExperimentStep.Projection, view.Step);
        // A jump starts the chosen step with no progress.
        Assert.Equal(0, view.AnimationProgress);
        Assert.Contains("把各高度交线垂直投影到同一平面，得到完整等高线地形图。", Texts(window));
        // The previous step's description is gone.
        Assert.DoesNotContain("观察水平面与山体在同一海拔相交，形成连续闭合线。", Texts(window));
    }

    [AvaloniaFact]
    public void View_mode_and_colour_buttons_switch_the_drawing()
    {
        var (_, window, view) = Open();
        // Frames differ if any byte of their pixels differs.
        var perspective = Frame(window);
        Click(window, "俯视图");
        Assert.Equal(ViewMode.Top, view.Mode);
        var top = Frame(window);
        Assert.NotEqual(perspective, top);
        Click(window, "取消上色");
        Assert.False(view.Colored);
        Assert.NotEqual(top, Frame(window));
        // Puts colour and perspective back; each label is the one the toggled button now shows.
        Click(window, "上色");
        Click(window, "立体图");
        Assert.True(view.Colored);
        Assert.Equal(ViewMode.Perspective, view.Mode);
    }

    [AvaloniaFact]
    public void Drag_and_wheel_turn_and_zoom_the_3d_view()
    {
        var (_, window, view) = Open();
        // Pointer input goes to the window, so the view's centre is translated into window
        // coordinates.
        var centre = view.TranslatePoint(new Point(view.Bounds.Width / 2, view.Bounds.Height / 2), window)!.Value;
        var before = Frame(window);
        window.MouseDown(centre, MouseButton.Left);
        window.MouseMove(centre + new Vector(80, 40));
        window.MouseUp(centre + new Vector(80, 40), MouseButton.Left);
        var turned = Frame(window);
        Assert.NotEqual(before, turned);
        window.MouseWheel(centre, new Vector(0, 1));
        Assert.NotEqual(turned, Frame(window));
    }

    [AvaloniaFact]
    public void Hover_over_the_top_map_reads_elevation_relative_height_and_feature()
    {
        var (_, window, view) = Open();
        Click(window, "俯视图");
        window.UpdateLayout();
        // The map fills the view less 14 px margins and the profile strip below it.
        double mapHeight = view.Bounds.Height - 28 - Math.Min(120, view.Bounds.Height * 0.26);
        // Field coordinates (0.34, 0.34) scaled onto the map inside the 14 px margin.
        var point = new Point(14 + 0.34 * (view.Bounds.Width - 28), 14 + 0.34 * mapHeight);
        window.MouseMove(view.TranslatePoint(point, window)!.Value);

        float h = view.Field.SampleSmooth(0.34, 0.34);
        // The footer must match the field's own sample here, followed by the feature name.
        Assert.Contains($"海拔 {h:0} m\u3000相对高度 {h - view.Field.MinHeight:0} m\u3000山峰", Texts(window));
    }

    [AvaloniaFact]
    public void Landform_entry_shows_its_terrain_and_texts_and_back_returns_to_the_experiment()
    {
        var (_, window, view) = Open();
        Click(window, "山谷");
        Assert.Equal(LandformKind.Valley, view.Field.Landform);
        // A landform opens at the Lines step.
        Assert.Equal(ExperimentStep.Lines, view.Step);
        var texts = Texts(window);
        Assert.Contains("山谷：等高线向高处凸出，凸高为谷", texts);
        Assert.Contains("等高线弯曲部分向海拔高处凸出，谷底低洼并容易汇水形成河流。", texts);
        Assert.Contains("• 谷底常发育河流", texts);
        // The default observe bullets are replaced by the landform's.
        Assert.DoesNotContain("• 同一条等高线上海拔相等", texts);

        Click(window, "返回实验");
        Assert.Null(view.Field.Landform);
        // Back resets the experiment to Cutting.
        Assert.Equal(ExperimentStep.Cutting, view.Step);
        texts = Texts(window);
        Assert.Contains("• 同一条等高线上海拔相等", texts);
        // The back button is hidden again, so Texts leaves it out.
        Assert.DoesNotContain("返回实验", texts);
    }

    [AvaloniaFact]
    public void Fullscreen_button_switches_the_holding_window_and_back()
    {
        var (_, window, _) = Open();
        Click(window, "全屏");
        Assert.Equal(WindowState.FullScreen, window.WindowState);
        Click(window, "退出全屏");
        // Normal was the state before fullscreen, so it is what returns.
        Assert.Equal(WindowState.Normal, window.WindowState);
        Assert.Contains("全屏", Texts(window));
    }

    [AvaloniaFact]
    public async Task Dispose_stops_the_playing_view()
    {
        var (runtime, window, view) = Open();
        Click(window, "开始实验");
        ((IDisposable)runtime).Dispose();
        // Progress taken after Dispose must not move.
        double progress = view.AnimationProgress;
        await Task.Delay(200);
        Assert.Equal(progress, view.AnimationProgress);
    }

    [Theory]
    [InlineData(LandformKind.Saddle, 0.50, 0.50, TerrainFeature.Saddle)]
    [InlineData(LandformKind.Cliff, 0.505, 0.20, TerrainFeature.Cliff)]
    [InlineData(null, 0.62, 0.50, TerrainFeature.Peak)]
    [InlineData(null, 0.86, 0.22, TerrainFeature.Saddle)]
    [InlineData(LandformKind.Ridge, 0.50, 0.60, TerrainFeature.Ridge)]
    [InlineData(LandformKind.Valley, 0.50, 0.20, TerrainFeature.Valley)]
    [InlineData(null, 0.10, 0.10, TerrainFeature.Slope)]
    public void Classify_takes_a_preset_tag_else_derives_the_feature(LandformKind? landform, double u, double v, TerrainFeature expected)
    {
        var field = landform is { } kind ? new TerrainField(kind) : new TerrainField();
        Assert.Equal(expected, TerrainAnalyzer.Classify(field, u, v));
    }

    [Fact]
    public void Terrain_field_gives_levels_at_its_interval_and_closed_contours_at_their_height()
    {
        // The default field yields 14 levels, 0 to 1300 m at 100 m.
        Assert.Equal(Enumerable.Range(0, 14).Select(i => i * 100f), new TerrainField().ContourLevels());
        var hill = new TerrainField(TerrainKind.Hill);
        // Range(6, 15) gives 6..20, so the hill's levels run 60 to 200 m at 10 m.
        Assert.Equal(Enumerable.Range(6, 15).Select(i => i * 10f), hill.ContourLevels());
        Assert.Equal(TerrainFeature.None, hill.TagAt(0.34, 0.34));

        var peak = new TerrainField(LandformKind.Peak);
        // Exactly one line at 600 m on the peak, closed since its first and last points are equal.
        var ring = Assert.Single(peak.ExtractContour(600));
        Assert.Equal(ring[0], ring[^1]);
        // Every point of the ring lies within 0.1 m of 600 m.
        Assert.All(ring, p => Assert.InRange(peak.SampleSmooth(p.u, p.v), 599.9f, 600.1f));
        Assert.True(peak.River.Count > 2);
        // The river has more than two points and ends lower than it starts.
        Assert.True(peak.SampleSmooth(peak.River[^1].u, peak.River[^1].v) < peak.SampleSmooth(peak.River[0].u, peak.River[0].v));
    }
}
