// Stand-in for the maker's framework (Torrivo.AssemblyProbing), which can't be had here.
namespace Torrivo.AssemblyProbing;

using System.Reflection;

/// <summary>
/// Lists an assembly and the assemblies it depends on, each once.
/// </summary>
public abstract class BaseAssemblyRegistry
{
    private readonly List<Assembly> _assemblies = new();

    public IReadOnlyList<Assembly> Assemblies
    {
        get
        {
            if (_assemblies.Count == 0)
                BuildAssemblyList();
            return _assemblies;
        }
    }

    protected abstract void BuildAssemblyList();

    protected void AddUniqueFrom<TRegistry>() where TRegistry: BaseAssemblyRegistry, new()
    {
        foreach (var assembly in new TRegistry().Assemblies)
            AddUnique(assembly);
    }

    protected void SetHostAssembly(Assembly assembly) => AddUnique(assembly);

    private void AddUnique(Assembly assembly)
    {
        if (!_assemblies.Contains(assembly))
            _assemblies.Add(assembly);
    }
}

public class AssemblyRegistry: BaseAssemblyRegistry
{
    protected override void BuildAssemblyList() => SetHostAssembly(typeof(AssemblyRegistry).Assembly);
}

/// <summary>
/// Records each announced assembly with those its AssemblyRegistry lists; the container is built
/// over them.
/// </summary>
public static class AssemblyProvider
{
    private static readonly List<Assembly> _assemblies = new();

    public static IReadOnlyList<Assembly> Assemblies
    {
        get { lock (_assemblies) return _assemblies.ToList(); }
    }

    public static void OnTorrivoProbedAssemblyLoaded(Assembly assembly)
    {
        var registryType = assembly.GetTypes().FirstOrDefault(type => type.Name == "AssemblyRegistry"
            && !type.IsAbstract && type.IsAssignableTo(typeof(BaseAssemblyRegistry)));
        var listed = registryType == null
            ? new List<Assembly>()
            : ((BaseAssemblyRegistry)Activator.CreateInstance(registryType)!).Assemblies;

        lock (_assemblies)
        {
            foreach (var listedAssembly in listed.Append(assembly))
                if (!_assemblies.Contains(listedAssembly))
                    _assemblies.Add(listedAssembly);
        }
    }
}
