/*
 * Holds the global mapping configuration: a same-type flag that defaults to true, and a list of
 * predicates that decide which source property feeds which target property. The setup action fills
 * that list with the default naming conventions when its Initialize runs.
 */
namespace Torrivo.Mapping.Config;

using Torrivo.Config;
using Torrivo.DependencyInjection;
using Microsoft.Extensions.Configuration;

using System;
using System.Collections.Generic;
using System.Reflection;

/////////
// CONFIGURE CONTAINER
    
public class BaseMapperSetup: ISetupAction
{
    [Inject]
    public required BaseMapperGlobalConfig MapperConfig { private get; init; }

    public void Initialize()
    {
        MapperConfig.UseDefaultPropertyMatchingConventions();
    }
}

/////////
// CONFIG

public class BaseMapperGlobalConfig
{
    public bool ReplaceInsteadOfMapIfSameType { get; set; } = true;
    
    public List<Func<PropertyInfo, PropertyInfo, bool>> PropertyMatchingConventions { get; init; } = new List<Func<PropertyInfo, PropertyInfo, bool>>();

    public void UseDefaultPropertyMatchingConventions()
    {
        // Exact name match, e.g. source Name feeds target Name.
        PropertyMatchingConventions.Add((source, dest) => source.Name == dest.Name);
        
        // Props
        PropertyMatchingConventions.Add((source, dest) => source.Name == dest.Name + "Id");
        // Example: source OrderIds matches target Order.
        PropertyMatchingConventions.Add((source, dest) => source.Name == dest.Name + "Ids");
            
        // Ids
        PropertyMatchingConventions.Add((source, dest) => dest.Name == source.Name + "Id");
        // Example: source Tag matches target TagIds. Calling this method twice adds every
        // predicate again.
        PropertyMatchingConventions.Add((source, dest) => dest.Name == source.Name + "Ids");
    }
}
