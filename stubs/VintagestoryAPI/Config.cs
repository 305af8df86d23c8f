// Stand-in for the game's Vintagestory.API.Config: only what the mod and the host part call.
using System.Collections.Generic;

namespace Vintagestory.API.Config;

public static class GlobalConstants
{
    public const int InfoLogChatGroup = -2;
    public const string hotBarInvClassName = "hotbar";
    public const string backpackInvClassName = "backpack";
}

/// <summary>Translations of the loaded mods' lang/en.json, keyed "domain:key"; an unknown key stands for itself.</summary>
public static class Lang
{
    internal static readonly Dictionary<string, string> Entries = new();

    public static bool HasTranslation(string key) => Entries.ContainsKey(key);
    public static string GetUnformatted(string key) => Entries.GetValueOrDefault(key, key);
    public static string Get(string key, params object[] args) => string.Format(GetUnformatted(key), args);
}
