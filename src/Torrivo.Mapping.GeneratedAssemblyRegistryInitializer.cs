/*
 * At module load, reports this assembly to AssemblyProvider as a probed assembly.
 */
namespace Torrivo.Mapping;

using System.Runtime.CompilerServices;
using Torrivo.AssemblyProbing;

internal class AssemblyRegistryInitializer
{
    [ModuleInitializer]
    internal static void Initialize() => AssemblyProvider.OnTorrivoProbedAssemblyLoaded(typeof(AssemblyRegistryInitializer).Assembly);
}
