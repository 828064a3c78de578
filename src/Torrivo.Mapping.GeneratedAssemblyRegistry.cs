namespace Torrivo.Mapping;

using Torrivo.AssemblyProbing;

public abstract class BaseGeneratedAssemblyRegistry: BaseAssemblyRegistry
{
    /// <summary>
    /// Each Torrivo dependency assembly is added unless a subclass overrides its hook to return
    /// false. The host is this assembly in every case.
    /// </summary>
    protected override void BuildAssemblyList()
    {
        if (ShouldAddTorrivoAssemblyProbingAssembly())
            AddUniqueFrom<Torrivo.AssemblyProbing.AssemblyRegistry>();
        if (ShouldAddTorrivoConfigAssembly())
            AddUniqueFrom<Torrivo.Config.AssemblyRegistry>();
        if (ShouldAddTorrivoDependencyInjectionAssembly())
            AddUniqueFrom<Torrivo.DependencyInjection.AssemblyRegistry>();
        if (ShouldAddTorrivoUtilitiesAssembly())
            AddUniqueFrom<Torrivo.Utilities.AssemblyRegistry>();

        SetHostAssembly(typeof(BaseGeneratedAssemblyRegistry).Assembly);
    }

    protected virtual bool ShouldAddTorrivoAssemblyProbingAssembly() => true;
    protected virtual bool ShouldAddTorrivoConfigAssembly() => true;
    protected virtual bool ShouldAddTorrivoDependencyInjectionAssembly() => true;
    protected virtual bool ShouldAddTorrivoUtilitiesAssembly() => true;
}

public class AssemblyRegistry: BaseGeneratedAssemblyRegistry
{
    public AssemblyRegistry() {}
}
