// Stand-in for the maker's framework (Torrivo.DependencyInjection), which can't be had here. The
// container itself is Autofac's.
namespace Torrivo.DependencyInjection;

using Autofac;
using Autofac.Core;
using Autofac.Core.Resolving.Pipeline;
using Autofac.Extensions.DependencyInjection;
using Autofac.Features.ResolveAnything;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Torrivo.AssemblyProbing;
using Torrivo.Config;

/// <summary>
/// Marks a property that the container sets on everything it resolves.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class InjectAttribute: Attribute
{
}

public interface IServiceRegistry
{
    void ConfigureContainer(IServiceCollection services, IConfiguration configuration);
}

public class AssemblyRegistry: Torrivo.AssemblyProbing.AssemblyRegistry
{
}

public static class ServiceCollectionScanExtensions
{
    /// <summary>
    /// Adds each concrete, non-generic class of the recorded assemblies under each closed form of
    /// the open generic interface that it implements.
    /// </summary>
    public static void AddAllAsScoped(this IServiceCollection services, Type openGenericInterface)
    {
        foreach (var type in TorrivoContainer.ConcreteRecordedTypes().Where(type => !type.IsGenericType))
            foreach (var closedInterface in type.GetInterfaces()
                         .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == openGenericInterface))
                services.AddScoped(closedInterface, type);
    }
}

/////////
// START

public static class TorrivoContainer
{
    /// <summary>
    /// Runs every IServiceRegistry of the recorded assemblies, builds the container, then creates
    /// every ISetupAction through it and initialises it once.
    /// </summary>
    public static IServiceProvider Build()
    {
        var services = new ServiceCollection();
        var configuration = new ConfigurationBuilder().Build();
        foreach (var registryType in ConcreteTypesOf(typeof(IServiceRegistry)))
            ((IServiceRegistry)Activator.CreateInstance(registryType)!).ConfigureContainer(services, configuration);

        var injectSelector = new DelegatePropertySelector((property, _) => property.IsDefined(typeof(InjectAttribute), true));
        var builder = new ContainerBuilder();
        builder.ComponentRegistryBuilder.Registered += (_, registered) =>
            registered.ComponentRegistration.PipelineBuilding += (_, pipeline) =>
                pipeline.Use(PipelinePhase.Activation, MiddlewareInsertionMode.EndOfPhase, (context, next) =>
                {
                    next(context);
                    context.InjectProperties(context.Instance!, injectSelector);
                });
        builder.Populate(services);
        builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource().WithRegistrationsAs(registration =>
        {
            if (registration.ActivatorData.ImplementationType.Name.EndsWith("Config"))
                registration.SingleInstance();
            else
                registration.InstancePerLifetimeScope();
        }));

        var serviceProvider = new AutofacServiceProvider(builder.Build());
        foreach (var setupActionType in ConcreteTypesOf(typeof(ISetupAction)))
            ((ISetupAction)serviceProvider.GetRequiredService(setupActionType)).Initialize();

        return serviceProvider;
    }

    internal static IEnumerable<Type> ConcreteRecordedTypes() => AssemblyProvider.Assemblies
        .SelectMany(assembly => assembly.GetTypes()).Where(type => type.IsClass && !type.IsAbstract);

    private static IEnumerable<Type> ConcreteTypesOf(Type type) => ConcreteRecordedTypes().Where(candidate => candidate.IsAssignableTo(type));
}
