/*
 * Post-mapping hooks keyed by target type, source type, or both. The applier awaits every injected
 * hook of each kind after mapping.
 */
namespace Torrivo.Mapping;

using System.Linq;
using System.Threading.Tasks;
using Torrivo.Config;
using Torrivo.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

public interface IMappingToPostHook<TTo>
{
    Task PostMap(object? from, TTo? to);
}

public interface IMappingFromPostHook<TFrom>
{
    Task PostMap(TFrom? from, object? to);
}

public interface IMappingPostHook<TFrom, TTo>
{
    Task PostMap(TFrom? from, TTo? to);
}
