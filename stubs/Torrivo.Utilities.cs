// Stand-in for the maker's framework (Torrivo.Utilities), which can't be had here.
namespace Torrivo.Utilities;

public class AssemblyRegistry: Torrivo.AssemblyProbing.AssemblyRegistry
{
}
