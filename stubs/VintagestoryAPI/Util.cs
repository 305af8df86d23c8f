// Stand-in for the game's Vintagestory.API.Util: only what the mod calls.
namespace Vintagestory.API.Util;

public static class ArrayExtensions
{
    public static T[] Append<T>(this T[] array, params T[] values) => [.. array, .. values];
}
