using System.Runtime.CompilerServices;

namespace service.Tests;

static class ModuleSetup
{
    /// <summary>Velopack's start-up call, made first as Program makes it.</summary>
    [ModuleInitializer]
    internal static void RunVelopack() => Velopack.VelopackApp.Build().Run();
}
