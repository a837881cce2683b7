/*
 * Builds a fresh EarthModelRuntime on every Create call, reporting API version 1.
 */
using GC.ModelSdk;

namespace GC.EarthModels;

public sealed class RotationModelFactory : IModelFactory
{
    public int ApiVersion => 1;

    public IModelRuntime Create() => new EarthModelRuntime();
}
