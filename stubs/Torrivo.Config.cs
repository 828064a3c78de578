// Stand-in for the maker's framework (Torrivo.Config), which can't be had here.
namespace Torrivo.Config;

/// <summary>
/// Created through the container at start, and initialised once.
/// </summary>
public interface ISetupAction
{
    void Initialize();
}

public class AssemblyRegistry: Torrivo.AssemblyProbing.AssemblyRegistry
{
}
