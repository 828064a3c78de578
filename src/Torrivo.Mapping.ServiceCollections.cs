/*
 * Extension methods that register scoped implementations of the mapping interfaces for one
 * concrete source and target pair. Each comes in two forms: one takes generic arguments, and the
 * other takes Type objects that are closed at runtime with MakeGenericType.
 * Microsoft.Extensions.DependencyInjection prefers a closed registration over an open generic one,
 * so a pair registered here replaces the defaults from ServiceRegistry for that pair.
 */
namespace Torrivo.Mapping;

using System;
using Microsoft.Extensions.DependencyInjection;

public static class ServiceCollectionExtensions
{
    public static void AddMappingInitialiser(this IServiceCollection services,
        Type fromType, Type toType, Type mappingInitialiserType)
    {
        // Example: fromType Order and toType OrderDto give IMappingInitialiser<Order, OrderDto>.
        // mappingInitialiserType is not checked here against that interface.
        var interfaceType = typeof(IMappingInitialiser<,>).MakeGenericType(fromType, toType);

        services.AddScoped(interfaceType, mappingInitialiserType);
    }

    /// <summary>
    /// Unlike AddMappingApplier, TMappingInitializer has no constraint, so the compiler does not
    /// check that it implements the interface.
    /// </summary>
    public static void AddMappingInitialiser<TMapFrom, TMapTo, TMappingInitializer>(this IServiceCollection services)
    {
        var interfaceType = typeof(IMappingInitialiser<TMapFrom, TMapTo>);
        var implementationType = typeof(TMappingInitializer);

        services.AddScoped(interfaceType, implementationType);
    }

    public static void AddMappingApplier(this IServiceCollection services,
        Type fromType, Type toType, Type mappingApplierType)
    {
        var interfaceType = typeof(IMappingApplier<,>).MakeGenericType(fromType, toType);

        services.AddScoped(interfaceType, mappingApplierType);
    }

    public static void AddMappingApplier<TMapFrom, TMapTo, TMappingApplier>(this IServiceCollection services)
        where TMappingApplier: IMappingApplier<TMapFrom, TMapTo>
    {
        var interfaceType = typeof(IMappingApplier<TMapFrom, TMapTo>);
        var implementationType = typeof(TMappingApplier);

        services.AddScoped(interfaceType, implementationType);
    }

    public static void AddConditionalPropertyMapping<TMapFrom, TMapTo, TConditionalPropertyMapping>(this IServiceCollection services)
        where TConditionalPropertyMapping: IConditionalPropertyMapping<TMapFrom, TMapTo>
    {
        var interfaceType = typeof(IConditionalPropertyMapping<TMapFrom, TMapTo>);
        var implementationType = typeof(TConditionalPropertyMapping);

        services.AddScoped(interfaceType, implementationType);
    }

    public static void AddTorrivoMapper<TMapFrom, TMapTo, TMapper>(this IServiceCollection services)
        where TMapper: class, ITorrivoMapper<TMapFrom, TMapTo>
    {
        // A later registration for the same pair wins when a single ITorrivoMapper is resolved.
        services.AddScoped<ITorrivoMapper<TMapFrom, TMapTo>, TMapper>();
    }
    
    public static void AddTorrivoMapper(this IServiceCollection services, Type fromType, Type toType, Type mapperType)
    {
        var interfaceType = typeof(ITorrivoMapper<,>).MakeGenericType(fromType, toType);

        services.AddScoped(interfaceType, mapperType);
    }
}
