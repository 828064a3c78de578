namespace Torrivo.Mapping.Tests;

using System.Runtime.CompilerServices;
using Torrivo.AssemblyProbing;

/// <summary>
/// Announces the test assembly as a host, so its per-pair classes and IServiceRegistry are found.
/// </summary>
public class AssemblyRegistry: BaseAssemblyRegistry
{
    protected override void BuildAssemblyList()
    {
        AddUniqueFrom<Torrivo.Mapping.AssemblyRegistry>();
        SetHostAssembly(typeof(AssemblyRegistry).Assembly);
    }
}

internal class AssemblyRegistryInitializer
{
    [ModuleInitializer]
    internal static void Initialize() => AssemblyProvider.OnTorrivoProbedAssemblyLoaded(typeof(AssemblyRegistryInitializer).Assembly);
}
