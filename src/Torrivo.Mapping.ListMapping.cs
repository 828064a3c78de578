namespace Torrivo.Mapping;

using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using Torrivo.Config;
using Torrivo.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

public class ListMappingApplierDefault<TMapToList>
{
    [Inject]
    public required TorrivoMapper _torrivoMapper { protected get; init; }
    
    /// <summary>
    /// Used when either side is an IList. Null input gives default without creating a list.
    /// </summary>
    public virtual async Task<TMapToList?> ApplyListMapping(object? from, TMapToList? to, Type fromType)
    {
        if (from == null)
        {
            return default;
        }

        var toType = typeof(TMapToList);

        // Both sides must be lists with generic arguments, and a null target list is created below;
        // the first generic argument is taken as the element type. Example: List<A> to List<B> maps
        // each A into a B.
        if (!(from is IList fromList) || !(to is IList or null) || !fromType.GenericTypeArguments.Any() || !toType.GenericTypeArguments.Any())
            throw new Exception($"Cannot apply default list mapping for types '{fromType}' and '{toType}'");
        
        var fromGenericListType = fromType.GenericTypeArguments[0];
        var toGenericListType = toType.GenericTypeArguments[0];

        var toList = to as IList ?? (IList)Activator.CreateInstance(toType)!;
        fromList = fromList ?? (IList)Activator.CreateInstance(fromType)!;
        
        // The target list is emptied and refilled, so items that were in the list before mapping
        // are not kept.
        toList.Clear();

        foreach (var item in fromList)
        {
            // Each item starts from a null target, so every element is created fresh by its own
            // initialiser.
            var mappedValue = await _torrivoMapper.Map(item, fromGenericListType, toGenericListType, "");

            toList.Add(mappedValue);
        }

        return (TMapToList)toList;
    }
}
