namespace Torrivo.Mapping;

using System.Threading.Tasks;

public partial class MappingApplier<TMapFrom, TMapTo>
{
    /// <summary>
    /// With ReplaceInsteadOfMapIfSameType the source itself is the result. Otherwise its properties
    /// are mapped onto the target, the given one or the one the initialiser made. Strings and value
    /// types are replaced whole either way.
    /// </summary>
    protected virtual async Task<TMapTo?> MapObjectsOfSameType(TMapFrom from, TMapTo to)
    {
        if (_baseMapperConfig.ReplaceInsteadOfMapIfSameType || MapToType == typeof(string) || MapToType.IsValueType)
            return (TMapTo)(object)from!;

        return await ApplyPropertyMapping(from, to);
    }
}
