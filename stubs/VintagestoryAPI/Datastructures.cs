// Stand-in for the game's Vintagestory.API.Datastructures: only what the mod and the host part call.
using System.Collections.Generic;

namespace Vintagestory.API.Datastructures;

public interface ITreeAttribute
{
    void SetInt(string key, int value);
    int GetInt(string key, int defaultValue = 0);
    void SetBool(string key, bool value);
    bool GetBool(string key, bool defaultValue = false);
}

public class TreeAttribute : ITreeAttribute
{
    private readonly Dictionary<string, object> values = new();

    public void SetInt(string key, int value) => values[key] = value;
    /// <summary>
    /// Here a key holding a bool throws on the cast, where the game's tree gives the default.
    /// </summary>
    public int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out var v) ? (int)v : defaultValue;
    public void SetBool(string key, bool value) => values[key] = value;
    public bool GetBool(string key, bool defaultValue = false) => values.TryGetValue(key, out var v) ? (bool)v : defaultValue;
}
