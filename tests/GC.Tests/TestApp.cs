using System.Collections.Generic;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Fluent;
using GC.ModelSdk;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(GC.Tests.TestApp))]

namespace GC.Tests;

/// <summary>Headless stand-in for the host's application: Fluent theme, Skia drawing so frames can be read.</summary>
public sealed class TestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>The bytes of a rendered frame.</summary>
    public static byte[] Pixels(WriteableBitmap frame)
    {
        using var fb = frame.Lock();
        var bytes = new byte[fb.RowBytes * fb.Size.Height];
        Marshal.Copy(fb.Address, bytes, 0, bytes.Length);
        return bytes;
    }
}

/// <summary>The host's side of IModelContext, recording what the runtime reports.</summary>
public sealed class RecordingContext(string dataDirectory = "", string language = "zh-CN") : IModelContext
{
    public List<(double Progress, string Message)> Progress { get; } = new();
    public List<string> Logs { get; } = new();
    public string DataDirectory { get; } = dataDirectory;
    public string Language { get; } = language;
    public void ReportProgress(double progress, string message) => Progress.Add((progress, message));
    public void Log(string message) => Logs.Add(message);
}
