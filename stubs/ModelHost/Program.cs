// Stand-in for the courseware host program, which can't be had: it loads one plug-in assembly,
// runs its model runtime and shows the runtime's view in a window. It does the host's part only.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using GC.ModelSdk;

namespace ModelHost;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: ModelHost <plug-in .dll> [factory type name] [language] [data directory]");
            return 2;
        }
        var path = Path.GetFullPath(args[0]);
        var factories = Assembly.LoadFrom(path).GetTypes()
            .Where(t => typeof(IModelFactory).IsAssignableFrom(t) && !t.IsAbstract).ToList();
        var type = args.Length > 1
            ? factories.FirstOrDefault(t => t.Name == args[1] || t.FullName == args[1])
            : factories.Count == 1 ? factories[0] : null;
        if (type is null)
        {
            Console.Error.WriteLine($"no such factory; {Path.GetFileName(path)} holds: " +
                                    string.Join(", ", factories.Select(t => t.Name)));
            return 2;
        }
        var factory = (IModelFactory)Activator.CreateInstance(type)!;
        if (factory.ApiVersion != 1)
        {
            Console.Error.WriteLine($"{type.Name} reports ApiVersion {factory.ApiVersion}; this host supports 1 only.");
            return 3;
        }
        var context = new HostContext(args.Length > 3 ? args[3] : Path.GetDirectoryName(path)!,
                                      args.Length > 2 ? args[2] : "zh-CN");
        AppBuilder.Configure(() => new HostApp(factory.Create(), context, type.Name))
            .UsePlatformDetect()
            .StartWithClassicDesktopLifetime(args);
        return 0;
    }
}

public sealed class HostContext(string dataDirectory, string language) : IModelContext
{
    public string DataDirectory { get; } = dataDirectory;
    public string Language { get; } = language;
    public void ReportProgress(double progress, string message) => Console.WriteLine($"[{progress:P0}] {message}");
    public void Log(string message) => Console.WriteLine(message);
}

public sealed class HostApp(IModelRuntime runtime, IModelContext context, string title) : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            runtime.Prepare(context);
            var window = new Window { Title = title, Width = 1320, Height = 860, Content = runtime.CreateView(context) };
            window.Closed += (_, _) => (runtime as IDisposable)?.Dispose();
            desktop.MainWindow = window;
        }
        base.OnFrameworkInitializationCompleted();
    }
}
