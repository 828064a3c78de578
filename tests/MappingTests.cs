/*
 * xUnit tests that build a container through TorrivoContainer and check the mapper's behaviour.
 * They cover resolution and setup, new and existing targets, runtime-type overloads, lists,
 * same-type handling, matching conventions, per-pair overrides, conditional mapping, post hooks
 * and the mapping context. Types ending in "Config" are single instances per container. Tests that
 * change that config, or that read state from a service, therefore build their own container and
 * pass it to Mapper, so the change stays within that test.
 */
namespace Torrivo.Mapping.Tests;

using System.Collections;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Torrivo.DependencyInjection;
using Torrivo.Mapping.Config;
using Xunit;

public class MappingTests
{
    /// <summary>
    /// A new container is built unless one is passed, so a test sees configuration changes only
    /// through the provider it hands in.
    /// </summary>
    private static TorrivoMapper Mapper(IServiceProvider? provider = null)
        => (provider ?? TorrivoContainer.Build()).GetRequiredService<TorrivoMapper>();

    /// <summary>
    /// Each call returns a fresh graph, so a test that maps onto or compares against it doesn't see
    /// another test's changes.
    /// </summary>
    private static Person NewPerson() => new()
    {
        Name = "Ada", Age = 36, Home = new Address { City = "London" }, Addresses = new() { new Address { City = "Paris" } }
    };

    [Fact]
    public void Start_ResolvesTheMapperWithEveryInjectMemberAndRunsTheSetup()
    {
        var provider = TorrivoContainer.Build();
        // Each [Inject] property must be non-null, which shows that the activation middleware set
        // them on every resolved mapper part.
        foreach (var resolved in new object[] { provider.GetRequiredService<TorrivoMapper>(), provider.GetRequiredService<ITorrivoMapper<Person, PersonDto>>(),
                     provider.GetRequiredService<IMappingApplier<Person, PersonDto>>(), provider.GetRequiredService<IMappingInitialiser<Person, PersonDto>>() })
            foreach (var property in resolved.GetType().GetProperties().Where(property => property.IsDefined(typeof(InjectAttribute))))
                Assert.NotNull(property.GetValue(resolved));

        // The global config only has the expected five conventions once Build's ISetupAction pass
        // has run.
        Assert.Equal(5, provider.GetRequiredService<BaseMapperGlobalConfig>().PropertyMatchingConventions.Count);
    }

    [Fact]
    public async Task Map_ToNewTarget_CopiesMatchedPropertiesAndMapsNestedObjects()
    {
        var mapper = Mapper();
        var dto = await mapper.Map<Person, PersonDto>(NewPerson());

        Assert.Equal(("Ada", 36, "London"), (dto.Name, dto.Age, dto.Home!.City));
        Assert.Equal("Paris", Assert.Single(dto.Addresses!).City);
        // A null source maps to null instead of throwing.
        Assert.Null(await mapper.Map<Person, PersonDto>(null!));
        // The target is a struct, so a new value is produced and returned rather than updated in
        // place.
        Assert.Equal("Oslo", (await mapper.Map<Address, AddressValue>(new Address { City = "Oslo" })).City);
    }

    [Fact]
    public async Task Map_OntoExistingTarget_UpdatesItAndItsNestedObjectsInPlace()
    {
        var home = new AddressDto();
        var existing = new PersonDto { Home = home };

        Assert.Same(existing, await Mapper().Map(NewPerson(), existing));
        // The nested Home is updated in place, not replaced, when the target already holds one.
        Assert.Same(home, existing.Home);
        Assert.Equal(("Ada", "London"), (existing.Name, home.City));
    }

    [Fact]
    public async Task Map_ByRuntimeTypes_GivesWhatTheGenericFormsGive()
    {
        var mapper = Mapper();
        // The runtime-type overload returns object, hence the cast.
        var created = (PersonDto)await mapper.Map(NewPerson(), typeof(Person), typeof(PersonDto));
        var existing = new PersonDto();

        Assert.Equal("London", created.Home!.City);
        Assert.Same(existing, await mapper.Map(NewPerson(), existing, typeof(Person), typeof(PersonDto)));
        Assert.Equal("Ada", existing.Name);
    }

    [Fact]
    public async Task Map_Lists_MapsEachElementIntoTheEmptiedTargetList()
    {
        var provider = TorrivoContainer.Build();
        var mapper = Mapper(provider);
        // The stale element must be gone afterwards: the target list is emptied and then filled
        // with one mapped element per source element.
        var target = new List<AddressDto> { new() { City = "stale" } };

        Assert.Same(target, await mapper.Map(new List<Address> { new() { City = "Rome" } }, target));
        Assert.Equal("Rome", Assert.Single(target).City);
        Assert.Null(await mapper.Map<List<Address>, List<AddressDto>>(null!));
        // Calling the applier without a target makes it create the list itself.
        var created = await provider.GetRequiredService<IMappingApplier<List<Address>, List<AddressDto>>>().ApplyMapping(new() { new() { City = "Oslo" } });
        Assert.Equal("Oslo", Assert.Single(created!).City);
    }

    [Fact]
    public async Task Map_ListWithoutGenericArgument_Throws()
    {
        // ArrayList has no generic argument, so no element type is known. The thrown type must be
        // exactly Exception for ThrowsAsync to pass.
        var error = await Assert.ThrowsAsync<Exception>(() => Mapper().Map<ArrayList, ArrayList>(new ArrayList { 1 }));

        Assert.StartsWith("Cannot apply default list mapping", error.Message);
    }

    [Fact]
    public async Task Map_SameType_ReplacedByDefaultAndCopiedWhenConfigured()
    {
        var person = NewPerson();
        // ReplaceInsteadOfMapIfSameType is on by default, so MapObjectsOfSameType hands back the
        // source object itself.
        Assert.Same(person, await Mapper().Map<Person, Person>(person));

        // The config is one instance per container, so this container is the test's own.
        var provider = TorrivoContainer.Build();
        // This changes only this container's single config instance.
        provider.GetRequiredService<BaseMapperGlobalConfig>().ReplaceInsteadOfMapIfSameType = false;
        var mapper = Mapper(provider);
        var copy = await mapper.Map<Person, Person>(person);

        Assert.NotSame(person, copy);
        // With replacing off, nested objects are copied as well, so Home is a new Address.
        Assert.NotSame(person.Home, copy.Home);
        Assert.Equal(("Ada", 36, "London", "Paris"), (copy.Name, copy.Age, copy.Home!.City, copy.Addresses![0].City));
        // Strings and value types are still replaced whole even with the flag off, as
        // MapObjectsOfSameType returns them unchanged.
        Assert.Equal("abc", await mapper.Map<string, string>("abc"));
        Assert.Equal(7, await mapper.Map<int, int>(7));
    }

    [Fact]
    public async Task Conventions_MatchIdAndIdsBothWaysAndAddedOnesTakeEffect()
    {
        var provider = TorrivoContainer.Build();
        var mapper = Mapper(provider);
        // OwnerId matches Owner and Tag matches TagIds, and the second map checks the same pairs
        // in the other direction.
        var dto = await mapper.Map<Owned, OwnedDto>(new Owned { OwnerId = 3, Tag = new() { 4 } });
        var owned = await mapper.Map<OwnedDto, Owned>(new OwnedDto { Owner = 5, TagIds = new() { 6 } });

        Assert.Equal((3, 4, 5, 6), (dto.Owner, dto.TagIds![0], owned.OwnerId, owned.Tag![0]));
        // No convention pairs any Person property with City, so City keeps its initial "".
        Assert.Equal("", (await mapper.Map<Person, AddressDto>(NewPerson())).City);

        // The added convention reaches the mapper already resolved from this provider, because
        // both share the single config instance.
        provider.GetRequiredService<BaseMapperGlobalConfig>().PropertyMatchingConventions.Add((from, to) => from.Name == "Name" && to.Name == "City");
        Assert.Equal("Ada", (await mapper.Map<Person, AddressDto>(NewPerson())).City);
    }

    [Fact]
    public async Task Overrides_ReplaceTheDefaultForTheirPairOnly()
    {
        var mapper = Mapper();
        var item = new Item { Name = "bolt" };
        // ScannedInitialiser supplies the target with Note preset, and Name is then mapped onto
        // it.
        var scanned = await mapper.Map<Item, ScannedItemDto>(item);

        Assert.Equal(("bolt", "scanned"), (scanned.Name, scanned.Note));
        // The generic-form and Type-form registrations of NotingApplier each replace the applier
        // for their own pair.
        Assert.Equal("applied", (await mapper.Map<Item, GenericFormItemDto>(item)).Note);
        Assert.Equal("applied", (await mapper.Map<Item, TypeFormItemDto>(item)).Note);
        var plain = await mapper.Map<Item, ItemDto>(item);
        // ItemDto has no override, so its Note stays empty.
        Assert.Equal(("bolt", ""), (plain.Name, plain.Note));
    }

    [Fact]
    public async Task ConditionalMapping_LeavesASkippedPropertyAsItWas()
    {
        // SkipNameMapping refuses "Name", so the existing target's value survives.
        var mapped = await Mapper().Map(new Item { Name = "new" }, new ConditionalItemDto { Name = "kept" });

        Assert.Equal("kept", mapped.Name);
    }

    [Fact]
    public async Task PostHooks_RunAwaitedInOrderAlsoWhenTheResultIsNull()
    {
        // Log is static, so it is cleared before the mappings this test counts.
        Hooks.Log.Clear();
        var mapper = Mapper();
        await mapper.Map<HookedItem, HookedItemDto>(new HookedItem());
        // The hooks must run even for a null source.
        await mapper.Map<HookedItem, HookedItemDto>(null!);

        // Each hook delays before logging, so this order holds only if every hook is awaited
        // before the next starts.
        Assert.Equal(new[] { "from", "to", "pair", "from", "to", "pair" }, Hooks.Log);
    }

    [Fact]
    public async Task Context_GivesThePairSourceAndPathWithItsParentAndIsGoneAfterwards()
    {
        var provider = TorrivoContainer.Build();
        var holder = new Holder { Child = new Item() };
        await Mapper(provider).Map<Holder, HolderDto>(holder);
        // Seen is set by ContextProbe while Child is being mapped.
        var seen = ContextProbe.Seen!;

        Assert.Equal((typeof(Item), typeof(ContextItemDto), holder.Child, "Child"),
            (seen.MapFromObjectType, seen.MapToObjectType, seen.MapFromObject, seen.PathOnParent));
        // The parent context is the Holder mapping, and the top-level mapping has no parent.
        Assert.Same(holder, seen.ParentContext!.MapFromObject);
        Assert.Null(seen.ParentContext.ParentContext);
        // Once mapping is done, no context remains current.
        Assert.Null(provider.GetRequiredService<MappingContext>().GetContext());
    }
}
