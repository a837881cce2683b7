/*
 * Checks that each of two model factories builds a runtime that reports progress and exactly one
 * log line while preparing. Its view must draw a varied picture, change over time, and stop
 * changing once the runtime is disposed. The view is created from the same context that was used
 * for preparing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using GC.EarthModels;
using GC.ModelSdk;
using Xunit;

namespace GC.Tests;

public class EarthModelsTests
{
    [AvaloniaTheory]
    [InlineData(typeof(RotationModelFactory))]
    [InlineData(typeof(RevolutionModelFactory))]
    public async Task Factory_shows_an_earth_model_that_moves_on_with_time(Type factoryType)
    {
        var factory = (IModelFactory)Activator.CreateInstance(factoryType)!;
        Assert.Equal(1, factory.ApiVersion);
        var runtime = factory.Create();
        var context = new RecordingContext();
        runtime.Prepare(context);
        Assert.NotEmpty(context.Progress);
        Assert.Single(context.Logs);

        var window = new Window { Width = 900, Height = 600, Content = runtime.CreateView(context) };
        window.Show();
        window.CaptureRenderedFrame()?.Dispose();
        using var first = window.CaptureRenderedFrame()!;
        var before = TestApp.Pixels(first);
        // Distinct counts byte values, not pixels, so a frame of one flat colour cannot pass.
        Assert.True(before.Distinct().Count() > 16, "the view draws nothing");

        await Task.Delay(200);
        using var later = window.CaptureRenderedFrame()!;
        Assert.NotEqual(before, TestApp.Pixels(later));

        ((IDisposable)runtime).Dispose();
        // The reference frame is taken only after this pause, so a change still in progress at
        // disposal does not count.
        await Task.Delay(100);
        using var stopped = window.CaptureRenderedFrame()!;
        var still = TestApp.Pixels(stopped);
        await Task.Delay(100);
        using var stillLater = window.CaptureRenderedFrame()!;
        Assert.Equal(still, TestApp.Pixels(stillLater));
        window.Close();
    }
}
