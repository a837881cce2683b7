using GC.ModelSdk;

namespace GC.EarthModels;

/// <summary>
/// Factory that creates the runtime for the Earth revolution model.
/// </summary>
public sealed class RevolutionModelFactory : IModelFactory
{
    /// <summary>
    /// Interface version this plug-in reports to the host as supported.
    /// </summary>
    public int ApiVersion => 1;
    /// <summary>
    /// Each call returns a new runtime instance.
    /// </summary>
    public IModelRuntime Create() => new EarthModelRuntime();
}
