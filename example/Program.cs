/*
 * Builds the container, resolves TorrivoMapper from it, maps an Order with a nested Customer and
 * two Lines to an OrderView, and prints the result. The AssemblyRegistry below and its module
 * initializer record this assembly, with the ones Torrivo.Mapping's registry lists, in
 * AssemblyProvider when the module loads. That happens before Main runs, so when Build scans the
 * recorded assemblies it already sees both the mapping library and this program.
 */
namespace Torrivo.Mapping.Example;

using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Torrivo.AssemblyProbing;
using Torrivo.DependencyInjection;

public class Line { public string Product { get; set; } = ""; public int Quantity { get; set; } }
public class Customer { public string Name { get; set; } = ""; }
public class Order { public int Id { get; set; } public Customer? Customer { get; set; } public List<Line> Lines { get; set; } = new(); }

public class LineView { public string Product { get; set; } = ""; public int Quantity { get; set; } }
public class CustomerView { public string Name { get; set; } = ""; }
public class OrderView { public int Id { get; set; } public CustomerView? Customer { get; set; } public List<LineView>? Lines { get; set; } }

public static class Program
{
    public static async Task Main()
    {
        // Each Build call runs every recorded IServiceRegistry and ISetupAction again and returns
        // a new container.
        var mapper = TorrivoContainer.Build().GetRequiredService<TorrivoMapper>();
        var order = new Order
        {
            Id = 7,
            Customer = new Customer { Name = "Ada" },
            Lines = { new Line { Product = "bolt", Quantity = 3 }, new Line { Product = "nut", Quantity = 5 } }
        };

        // Customer and Lines have different types on each side, so they go through nested object
        // and list mapping rather than being copied over.
        var view = await mapper.Map<Order, OrderView>(order);

        Console.WriteLine($"OrderView {view.Id} for {view.Customer!.Name}");
        foreach (var line in view.Lines!)
            Console.WriteLine($"  {line.Quantity} x {line.Product}");
    }
}

/////////
// Announces this program as the host, as src's generated pair does for Torrivo.Mapping.

public class AssemblyRegistry: BaseAssemblyRegistry
{
    protected override void BuildAssemblyList()
    {
        // The mapping library's assemblies are added first and the host last; AddUnique drops any
        // assembly that is already listed.
        AddUniqueFrom<Torrivo.Mapping.AssemblyRegistry>();
        SetHostAssembly(typeof(AssemblyRegistry).Assembly);
    }
}

internal class AssemblyRegistryInitializer
{
    /// <summary>
    /// A module initializer runs when this module loads and before any of its other code, so the
    /// assemblies are recorded before Main calls Build.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize() => AssemblyProvider.OnTorrivoProbedAssemblyLoaded(typeof(AssemblyRegistryInitializer).Assembly);
}
