/*
 * Maps an object of one type into another through the DI container. TorrivoMapper resolves the
 * ITorrivoMapper registered for a type pair. TorrivoMapper<,> then has an initialiser create or
 * keep the target and an applier fill it, all inside a MappingContext scope. The applier sends
 * lists to the list applier and returns default for a null source. It hands a source already of
 * the target type to MapObjectsOfSameType. Otherwise it copies convention-matched properties,
 * recursing through TorrivoMapper for each pair, and runs post hooks afterwards.
 */
namespace Torrivo.Mapping;

using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections;
using Torrivo.Config;
using Torrivo.DependencyInjection;
using Torrivo.Mapping.Config;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

public class TorrivoMapper
{
    [Inject]
    public required IServiceProvider _serviceProvider { private get; init; }

    public Task<TMapTo> Map<TMapFrom, TMapTo>(TMapFrom from, TMapTo to, string contextPath = "")
    {
        // Throws if no ITorrivoMapper is registered for this exact type pair.
        var mapper = _serviceProvider.GetRequiredService<ITorrivoMapper<TMapFrom, TMapTo>>();
        return mapper.Map(from, to, contextPath);
    }
    
    /// <summary>
    /// Runtime-typed variant for nested values, whose types come from PropertyInfo or list element
    /// types rather than generic arguments.
    /// </summary>
    public Task<object> Map(object from, object? to, Type fromType, Type toType, string contextPath = "")
    {
        var mapperInterfaceType = typeof(ITorrivoMapper<,>).MakeGenericType(fromType, toType);
        // The cast works because ITorrivoMapper<,> extends ITorrivoMapper; the object-typed Map
        // then casts back to the generic types.
        var mapper = (ITorrivoMapper)_serviceProvider.GetRequiredService(mapperInterfaceType);
        return mapper.Map(from, to, contextPath);
    }
    
    public Task<object> Map(object from, Type fromType, Type toType, string contextPath = "")
    {
        return Map(from, to: null, fromType, toType, contextPath);
    }

    /// <summary>
    /// Starts from default(TMapTo), so for a reference type the initialiser creates a new target.
    /// </summary>
    public Task<TMapTo> Map<TMapFrom, TMapTo>(TMapFrom from, string contextPath = "")
    {
        return Map(from, default(TMapTo), contextPath);
    }
}

public interface ITorrivoMapper
{
    Task<object> Map(object from, object? to, string contextPath = "");
}

public interface ITorrivoMapper<TMapFrom, TMapTo>: ITorrivoMapper
{
    Task<TMapTo> Map(TMapFrom from, TMapTo to, string contextPath = "");
}

public class TorrivoMapper<TMapFrom, TMapTo>: ITorrivoMapper<TMapFrom, TMapTo>
{
    /// <summary>
    /// The null! initial values only quiet nullability warnings; these members are expected to be
    /// set by injection.
    /// </summary>
    [Inject]
    public IMappingInitialiser<TMapFrom, TMapTo> _mappingInitialiser { private get; init; } = null!;
    
    [Inject]
    public IMappingApplier<TMapFrom, TMapTo> _mappingApplier { private get; init; } = null!;
    
    [Inject]
    public required MappingContext _mappingContext { protected get; init; }
    
    /// <summary>
    /// The context scope wraps both steps, so nested Map calls made by the applier see this mapping
    /// as their parent. The using statement pops the context even if a step throws.
    /// </summary>
    public virtual async Task<TMapTo> Map(TMapFrom from, TMapTo to, string contextPath = "")
    {
        using (_mappingContext.WithContext<TMapFrom, TMapTo>(from, contextPath))
        {
            // The initialiser may replace to, e.g. a null target becomes a new instance, so its
            // result is assigned back before the applier runs.
            to = await InitialiseMapToObject(from, to);
            to = await ApplyMapping(from, to);

            return to;
        }
    }

    protected virtual Task<TMapTo> InitialiseMapToObject(TMapFrom from, TMapTo to)
    {
        return _mappingInitialiser.InitialiseMapToObject(from, to);
    }

    protected virtual Task<TMapTo> ApplyMapping(TMapFrom from, TMapTo to)
    {
        return _mappingApplier.ApplyMapping(from, to);
    }

    public Task<TMapTo> Map(TMapFrom from, string contextPath = "")
    {
        return Map(from, default(TMapTo), contextPath);
    }

    /// <summary>
    /// A null argument becomes the default of its type: null for a reference or nullable type, the
    /// default value for a non-nullable value type, so the casts below do not throw.
    /// </summary>
    async Task<object> ITorrivoMapper.Map(object? from, object? to, string contextPath)
    {
        from = from ?? default(TMapFrom);
        to = to ?? default(TMapTo);
        return (await Map((TMapFrom)from!, (TMapTo)to!, contextPath))!;
    }
}


/////////
// MappingInitialiser

public class MappingInitialiserDefault<TMapTo>
{
    /// <summary>
    /// A non-null target is kept as is. A null target becomes default for strings and value types,
    /// and a parameterless-constructor instance otherwise; Activator.CreateInstance throws when no
    /// such constructor exists.
    /// </summary>
    public virtual Task<TMapTo> InitialiseMapToObject(object? from, TMapTo? to)
    {
        if (to == null)
        {
            // A non-nullable value type never gets here, because comparing it to null is false.
            // Nullable<T> counts as a value type, so it stays null, as does string.
            if (typeof(TMapTo) == typeof(string) || typeof(TMapTo).IsValueType)
                to = default;
            else
                // last chance is default constructor
                to = Activator.CreateInstance<TMapTo>();
        }

        return Task.FromResult(to)!;
    }
}

public interface IMappingInitialiser
{
    Task<object?> InitialiseMapToObject(object? from, object? to);
}

public interface IMappingInitialiser<TMapFrom, TMapTo>: IMappingInitialiser
{
    Task<TMapTo?> InitialiseMapToObject(TMapFrom? from, TMapTo? to);
}

/// <summary>
/// Default initialiser for every pair. To build targets differently, subclass it and register the
/// subclass with AddMappingInitialiser.
/// </summary>
public class MappingInitialiser<TMapFrom, TMapTo>: IMappingInitialiser<TMapFrom, TMapTo>
{
    [Inject]
    public MappingInitialiserDefault<TMapTo> _initialiserDefault { private get; init; } = null!;

    public virtual Task<TMapTo?> InitialiseMapToObject(TMapFrom? from, TMapTo? to)
    {
        return _initialiserDefault.InitialiseMapToObject(from, to)!;
    }

    async Task<object?> IMappingInitialiser.InitialiseMapToObject(object? from, object? to)
    {
        return await InitialiseMapToObject((TMapFrom?)from, (TMapTo?)to);
    }
}


/////////
// MappingApplier

public interface IMappingApplier
{
    Task<object?> ApplyMapping(object? from, object? to);
}

public interface IMappingApplier<TMapFrom, TMapTo>: IMappingApplier
{
    Task<TMapTo?> ApplyMapping(TMapFrom? from, TMapTo to = default);
}

public partial class MappingApplier<TMapFrom, TMapTo>: IMappingApplier<TMapFrom, TMapTo>
{
    protected static Type MapFromType => typeof(TMapFrom);
    protected static Type MapToType => typeof(TMapTo);
    
    /// <summary>
    /// Used to recurse into each matched property, so nested values go through the full
    /// initialise-and-apply cycle of their own type pair.
    /// </summary>
    [Inject]
    public required TorrivoMapper _torrivoMapper { protected get; init; }
    
    [Inject]
    public required BaseMapperGlobalConfig _baseMapperConfig { protected get; init; }
    
    [Inject]
    public required IConditionalPropertyMapping<TMapFrom, TMapTo> _conditionalPropertyMapping { protected get; init; }
    
    [Inject]
    public required IMappingToPostHook<TMapTo>[] _mappingToPostHooks { protected get; init; }
    
    [Inject]
    public required IMappingFromPostHook<TMapFrom>[] _mappingFromPostHooks { protected get; init; }
    
    [Inject]
    public required IMappingPostHook<TMapFrom, TMapTo>[] _mappingPostHooks { protected get; init; }
    
    [Inject]
    public required ListMappingApplierDefault<TMapTo> _listMappingApplierDefault { protected get; init; }

    /// <summary>
    /// The list test comes before the null test, so a null list source goes to the list applier,
    /// which also returns default. The from-is-TMapTo test comes before property copying, so
    /// mapping a type to itself or to its base type goes to MapObjectsOfSameType.
    /// </summary>
    public virtual async Task<TMapTo?> ApplyMapping(TMapFrom? from, TMapTo to)
    {
        TMapTo? mapTo;
        // If either side is a list, the list applier handles the value. It throws for a non-null
        // source that is not a list, e.g. a plain A mapped to List<B>.
        if (typeof(TMapFrom).IsAssignableTo(typeof(IList)) || typeof(TMapTo).IsAssignableTo(typeof(IList)))
        {
            mapTo = await _listMappingApplierDefault.ApplyListMapping(from, to, typeof(TMapFrom));
        }
        else if (from == null)
        {
            mapTo = default;
        }
        else if (from is TMapTo)
        {
            mapTo = await MapObjectsOfSameType(from, to);
        }
        else
        {
            mapTo = await ApplyPropertyMapping(from, to);
        }

        // Post hooks run on every branch, including a null source, so each hook gets null values
        // in that case.
        await ProcessPostHooks(from, mapTo);
        
        return mapTo;
    }
    
    /// <summary>
    /// Hooks are awaited one at a time: source-type hooks first, then target-type hooks, then pair
    /// hooks.
    /// </summary>
    protected virtual async Task ProcessPostHooks(TMapFrom? from, TMapTo? to)
    {
        foreach (var fromHook in _mappingFromPostHooks)
            await fromHook.PostMap(from, to);
        foreach (var toHook in _mappingToPostHooks)
            await toHook.PostMap(from, to);
        foreach (var fromToHook in _mappingPostHooks)
            await fromToHook.PostMap(from, to);
    }

    async Task<object?> IMappingApplier.ApplyMapping(object? from, object? to)
    {
        return await ApplyMapping((TMapFrom?)from, (TMapTo?)to!);
    }
    
    /// <summary>
    /// Each source property is tried against every public read/write target property. One source
    /// property can feed several targets when more than one convention matches. A struct target is
    /// boxed once, so that every property is set on the copy that is returned.
    /// </summary>
    private async Task<TMapTo> ApplyPropertyMapping(TMapFrom from, TMapTo to)
    {
        object boxedTo = to!;
        var properties = MapFromType.GetProperties();

        var toProperties = typeof(TMapTo).GetProperties()
                                              .Where(toProperty => toProperty.GetMethod?.IsPublic == true && toProperty.SetMethod?.IsPublic == true)
                                              .ToList();
        
        foreach (var fromProperty in properties)
        {
            // With the default conventions, source CustomerId matches targets Customer and
            // CustomerId. Source Customer matches targets Customer, CustomerId and CustomerIds.
            var correspondingToProperties = toProperties
                .Where(toProperty =>
                    _baseMapperConfig.PropertyMatchingConventions.Any(convention => convention(fromProperty, toProperty))
                );
            
            foreach (var toProperty in correspondingToProperties)
            {
                // ShouldMap gets the original to, not boxedTo. For a struct target it therefore
                // sees the values as they were before any property set in this loop.
                if (_conditionalPropertyMapping.ShouldMap(from, to, toProperty.Name))
                {
                    // The current target value is passed as the nested target, so the default
                    // initialiser keeps an existing child object and fills it in place. The target
                    // property name becomes the nested context path.
                    var toValue = await _torrivoMapper.Map(fromProperty.GetValue(from), toProperty.GetValue(boxedTo), fromProperty.PropertyType,
                        toProperty.PropertyType, toProperty.Name);
                    toProperty.SetValue(boxedTo, toValue);
                }
            }
        }

        return (TMapTo)boxedTo;
    }
}


/////////
// Conditional Mapping

public class ConditionalPropertyMappingDefault<TMapTo>
{
    /// <summary>
    /// Allows every property. To skip some, override this or register an
    /// IConditionalPropertyMapping for a pair.
    /// </summary>
    public virtual bool ShouldMap(TMapTo to, string toProperty)
    {
        return true;
    }
}

public interface IConditionalPropertyMapping<TMapFrom, TMapTo>
{
    bool ShouldMap(TMapFrom from, TMapTo to, string toProperty);
}

public class ConditionalPropertyMapping<TMapFrom, TMapTo>: IConditionalPropertyMapping<TMapFrom, TMapTo>
{
    [Inject]
    public ConditionalPropertyMappingDefault<TMapTo> _conditionalMappingDefault { private get; init; } = null!;

    public virtual bool ShouldMap(TMapFrom from, TMapTo to, string toProperty)
    {
        return _conditionalMappingDefault.ShouldMap(to, toProperty);
    }
}


/////////
// CONTEXT

public class MappingContext
{
    /// <summary>
    /// Only this key is ever used, so the static dictionary holds at most one AsyncLocal, shared by
    /// every MappingContext instance.
    /// </summary>
    private static readonly string ContextKey = "Torrivo_MappingContext";

    // static to make execution context free running
    // normal class instances (mapper) get copied 
    private static System.Collections.Concurrent.ConcurrentDictionary<string, AsyncLocal<object>> state = new();

    /// <summary>
    /// One node of a linked stack. Each context points to the context that was active when it was
    /// pushed, so following ParentContext and PathOnParent gives the path from the root mapping
    /// down.
    /// </summary>
    public class Context
    {
        public Context? ParentContext { get; }

        public object MapFromObject { get; }

        public string PathOnParent { get; }

        public Type MapFromObjectType { get; }

        public Type MapToObjectType { get; }

        public Context(Context? parentContext, object mapFromObject, string pathOnParent, Type mapFromObjectType, Type mapToObjectType)
        {
            ParentContext = parentContext;
            MapFromObject = mapFromObject;
            PathOnParent = pathOnParent;
            MapFromObjectType = mapFromObjectType;
            MapToObjectType = mapToObjectType;
        }
    }

    public Context? GetContext()
    {
        // Returns null before the first push, and again after the root context is popped, because
        // the root's parent is null.
        return state.TryGetValue(ContextKey, out var context) ? (Context)context.Value! : null;
    }

    private void SetMapperContext(Context context)
    {
        // Because the value lives in an AsyncLocal, a change made inside an async method does not
        // flow back to the caller. Separate async flows each see their own chain.
        state.GetOrAdd(ContextKey, _ => new AsyncLocal<object>()).Value = context;
    }

    public void PushContext <TMapFrom, TMapTo> (TMapFrom mapFromObj, string path = "")
    {
        PushContext(mapFromObj!, typeof(TMapFrom), typeof(TMapTo), path);
    }

    /// <summary>
    /// Example: mapping Order and then its Customer property gives a Customer context whose parent
    /// is the Order context and whose PathOnParent is "Customer".
    /// </summary>
    public void PushContext(object mapFromObj, Type mapFromObjType, Type mapToObjType, string pathOnParent = "")
    {
        var context = new Context(
            parentContext: GetContext(),
            mapFromObject: mapFromObj,
            pathOnParent: pathOnParent,
            mapFromObjectType: mapFromObjType,
            mapToObjectType: mapToObjType
        );

        SetMapperContext(context);
    }

    /// <summary>
    /// Requires an active context; with none, reading ParentContext throws NullReferenceException.
    /// </summary>
    public Context PopContext()
    {
        var context = GetContext()!;
        var parent = context.ParentContext;

        SetMapperContext(parent!);

        return context;
    }

    public IDisposable WithContext<TMapFrom, TMapTo>(TMapFrom mapFromObj, string pathOnParent = "")
    {
        return WithContext(mapFromObj!, typeof(TMapFrom), typeof(TMapTo), pathOnParent);
    }

    /// <summary>
    /// Each dispose of the returned object pops once, so it must be disposed exactly once per push
    /// to keep the stack aligned.
    /// </summary>
    public IDisposable WithContext(object mapFromObj, Type mapFromObjType, Type mapToObjType, string pathOnParent = "")
    {
        PushContext(mapFromObj, mapFromObjType, mapToObjType, pathOnParent);

        return new DisposableHelper(() => PopContext());
    }

    private class DisposableHelper : IDisposable
    {
        private readonly Action _onDispose;

        public DisposableHelper(Action onDispose)
        {
            _onDispose = onDispose;
        }
        public void Dispose()
        {
            _onDispose();
        }
    }
}



/////////
// SERVICECOLLECTIONS

public class ServiceRegistry: IServiceRegistry
{
    /// <summary>
    /// Open generic registrations let any type pair resolve without its own registration. Example:
    /// ITorrivoMapper&lt;Order, OrderDto&gt; yields TorrivoMapper&lt;Order, OrderDto&gt;.
    /// </summary>
    public void ConfigureContainer(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped(typeof(IMappingApplier<,>), typeof(MappingApplier<,>));
        services.AddAllAsScoped(typeof(IMappingApplier<,>));
        services.AddScoped(typeof(IMappingInitialiser<,>), typeof(MappingInitialiser<,>));
        services.AddAllAsScoped(typeof(IMappingInitialiser<,>));
        services.AddScoped(typeof(IConditionalPropertyMapping<,>), typeof(ConditionalPropertyMapping<,>));
        services.AddAllAsScoped(typeof(IConditionalPropertyMapping<,>));
        services.AddScoped(typeof(ITorrivoMapper<,>), typeof(TorrivoMapper<,>));
        services.AddAllAsScoped(typeof(ITorrivoMapper<,>));
    }
}
