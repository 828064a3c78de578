/*
 * Model, view and extension types for MappingTests. TestServiceRegistry is a concrete
 * IServiceRegistry in the recorded test assembly, so Build runs it and registers the overriding
 * appliers and the post hooks; ScannedInitialiser is found by the AddAllAsScoped scan. Hooks and
 * ContextProbe record what they saw in static fields, which the tests read after mapping.
 */
namespace Torrivo.Mapping.Tests;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Torrivo.DependencyInjection;

public class Address { public string City { get; set; } = ""; }
public class AddressDto { public string City { get; set; } = ""; }
/// <summary>
/// A struct, used to check mapping into a value type.
/// </summary>
public struct AddressValue { public string City { get; set; } }

public class Person
{
    public string Name { get; set; } = "";
    public int Age { get; set; }
    public Address? Home { get; set; }
    public List<Address>? Addresses { get; set; }
}

public class PersonDto
{
    public string Name { get; set; } = "";
    public int Age { get; set; }
    public AddressDto? Home { get; set; }
    public List<AddressDto>? Addresses { get; set; }
}

/// <summary>
/// The names differ by an Id or Ids suffix, which the matching conventions pair in both directions.
/// </summary>
public class Owned { public int OwnerId { get; set; } public List<int>? Tag { get; set; } }
public class OwnedDto { public int Owner { get; set; } public List<int>? TagIds { get; set; } }

/////////
// One target type per overridden pair, so each override stays on its own pair.

public class Item { public string Name { get; set; } = ""; }
public class HookedItem: Item {}
public class ItemDto { public string Name { get; set; } = ""; public string Note { get; set; } = ""; }
public class ScannedItemDto: ItemDto {}
public class GenericFormItemDto: ItemDto {}
public class TypeFormItemDto: ItemDto {}
public class ConditionalItemDto: ItemDto {}
public class HookedItemDto: ItemDto {}
public class ContextItemDto: ItemDto {}
public class Holder { public Item? Child { get; set; } }
public class HolderDto { public ContextItemDto? Child { get; set; } }

/// <summary>
/// Found by the AddAllAsScoped scan.
/// </summary>
public class ScannedInitialiser: MappingInitialiser<Item, ScannedItemDto>
{
    /// <summary>
    /// The given target is ignored and a new object with Note preset is returned, and the mapper
    /// then maps Name onto it.
    /// </summary>
    public override Task<ScannedItemDto?> InitialiseMapToObject(Item? from, ScannedItemDto? to)
        => Task.FromResult<ScannedItemDto?>(new ScannedItemDto { Note = "scanned" });
}

public class SkipNameMapping: IConditionalPropertyMapping<Item, ConditionalItemDto>
{
    /// <summary>
    /// Returning false only for "Name" skips that property while Note and any others still map.
    /// </summary>
    public bool ShouldMap(Item from, ConditionalItemDto to, string toProperty) => toProperty != "Name";
}

/// <summary>
/// Generic, so the scan passes it over: only TestServiceRegistry adds it.
/// </summary>
public class NotingApplier<TMapTo>: MappingApplier<Item, TMapTo> where TMapTo: ItemDto
{
    /// <summary>
    /// The base applier does the default mapping first, and Note is then overwritten so tests can
    /// see the override ran.
    /// </summary>
    public override async Task<TMapTo?> ApplyMapping(Item? from, TMapTo to)
    {
        var mapped = await base.ApplyMapping(from, to);
        mapped!.Note = "applied";
        return mapped;
    }
}

public class Hooks: IMappingFromPostHook<HookedItem>, IMappingToPostHook<HookedItemDto>, IMappingPostHook<HookedItem, HookedItemDto>
{
    /// <summary>
    /// Static, so every instance resolved under the three hook registrations writes to one shared
    /// log.
    /// </summary>
    public static readonly List<string> Log = new();

    public async Task PostMap(HookedItem? from, object? to) { await Task.Delay(5); Log.Add("from"); }
    public async Task PostMap(object? from, HookedItemDto? to) { await Task.Delay(5); Log.Add("to"); }
    public async Task PostMap(HookedItem? from, HookedItemDto? to) { await Task.Delay(5); Log.Add("pair"); }
}

public class ContextProbe: IMappingToPostHook<ContextItemDto>
{
    /// <summary>
    /// Static, so the test can read the captured context after Map returns.
    /// </summary>
    public static MappingContext.Context? Seen;

    /// <summary>
    /// The container's activation middleware sets [Inject] properties after construction, which
    /// gives the probe the context service.
    /// </summary>
    [Inject]
    public required MappingContext _mappingContext { private get; init; }

    public Task PostMap(object? from, ContextItemDto? to)
    {
        // The context is captured inside the hook because it no longer exists after mapping ends.
        Seen = _mappingContext.GetContext();
        return Task.CompletedTask;
    }
}

public class TestServiceRegistry: IServiceRegistry
{
    public void ConfigureContainer(IServiceCollection services, IConfiguration configuration)
    {
        services.AddMappingApplier<Item, GenericFormItemDto, NotingApplier<GenericFormItemDto>>();
        services.AddMappingApplier(typeof(Item), typeof(TypeFormItemDto), typeof(NotingApplier<TypeFormItemDto>));
        // Hooks is registered once under each hook interface, and its matching PostMap overload
        // runs for each.
        services.AddScoped<IMappingFromPostHook<HookedItem>, Hooks>();
        services.AddScoped<IMappingToPostHook<HookedItemDto>, Hooks>();
        services.AddScoped<IMappingPostHook<HookedItem, HookedItemDto>, Hooks>();
        services.AddScoped<IMappingToPostHook<ContextItemDto>, ContextProbe>();
    }
}
