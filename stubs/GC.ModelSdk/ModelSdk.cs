// Stand-in for the host's SDK (GC.ModelSdk), which can't be had: only the members the plug-ins call.
using Avalonia.Controls;

namespace GC.ModelSdk;

/// <summary>Entry point the host finds in a plug-in assembly.</summary>
public interface IModelFactory
{
    /// <summary>Plug-in interface version; the host accepts 1.</summary>
    int ApiVersion { get; }

    IModelRuntime Create();
}

/// <summary>One running model. A runtime that holds resources also implements IDisposable.</summary>
public interface IModelRuntime
{
    void Prepare(IModelContext context);

    Control CreateView(IModelContext context);
}

/// <summary>What the host hands a runtime: where its data lies, the UI language, progress and log sinks.</summary>
public interface IModelContext
{
    string DataDirectory { get; }

    string Language { get; }

    void ReportProgress(double progress, string message);

    void Log(string message);
}
