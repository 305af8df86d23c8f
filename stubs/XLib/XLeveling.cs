// Stand-in for the XLib/xSkills forks (XLib.XLeveling): only what the weaving skill calls, doing the work:
// skills and abilities get ids, abilities hold values per tier, players hold tiers, experience and levels.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace XLib.XLeveling;

public interface IXLevelingAPI
{
    PlayerSkillSet GetPlayerSkillSet(IPlayer player);
    void AddExperienceToPlayerSkill(IPlayer player, int skillId, float experience, bool informPlayer = true);
}

/// <summary>XLib's mod system, one a side, started before the mods that add skills.</summary>
public class XLeveling : ModSystem, IXLevelingAPI
{
    private readonly List<Skill> skills = new();
    private readonly Dictionary<IPlayer, PlayerSkillSet> skillSets = new();

    public Dictionary<string, Limitation> Limitations { get; } = new() { ["specialisations"] = new Limitation(1) };
    public IXLevelingAPI IXLevelingAPI => this;

    public override double ExecuteOrder() => 0.05;

    public static XLeveling Instance(ICoreAPI api) => api.ModLoader.GetModSystem<XLeveling>();

    /// <summary>The skill's id, or -1 when a skill of that name is registered already.</summary>
    public int RegisterSkill(Skill skill)
    {
        if (GetSkill(skill.Name, false) != null) return -1;
        skills.Add(skill);
        return skill.Id = skills.Count - 1;
    }

    public Skill GetSkill(int id) => id >= 0 && id < skills.Count ? skills[id] : null;
    public Skill GetSkill(string name, bool logFailure = true) => skills.Find(s => s.Name == name);

    public PlayerSkillSet GetPlayerSkillSet(IPlayer player)
    {
        if (!skillSets.TryGetValue(player, out var set)) skillSets[player] = set = new PlayerSkillSet(skills);
        return set;
    }

    /// <summary>Adds the experience and levels up while it covers the skill's experience equation.</summary>
    public void AddExperienceToPlayerSkill(IPlayer player, int skillId, float experience, bool informPlayer = true)
    {
        PlayerSkill skill = GetPlayerSkillSet(player)[skillId];
        skill.Experience += experience;
        for (float needed; skill.Level < skill.Skill.MaxLevel
             && skill.Experience >= (needed = skill.Skill.ExperienceEquation(skill.Level)); skill.Level++)
            skill.Experience -= needed;
    }
}

public class Skill
{
    public readonly string Name;
    public string DisplayName, Group;
    public int Id, MaxLevel, SpecialisationID = -1;
    public float ExpBase, ExpMult, ExpEquationValue = 1;
    /// <summary>The experience needed from a level to the next.</summary>
    public Func<int, float> ExperienceEquation;

    public Skill(string name, string displayName, string group, int expBase, float expMult, int maxLevel)
    {
        (Name, DisplayName, Group, ExpBase, ExpMult, MaxLevel) = (name, displayName, group, expBase, expMult, maxLevel);
        ExperienceEquation = QuadraticEquation;
    }

    public List<Ability> Abilities { get; } = new();
    public Dictionary<string, float> ClassExpMultipliers { get; } = new();

    public float QuadraticEquation(int level) => ExpBase + ExpMult * ExpEquationValue * (level - 1) * (level - 1);

    public int AddAbility(Ability ability)
    {
        ability.Skill = this;
        Abilities.Add(ability);
        return ability.Id = Abilities.Count - 1;
    }

    public Ability Ability(int id) => id >= 0 && id < Abilities.Count ? Abilities[id] : null;
}

public class Ability
{
    public readonly string Name;
    public string DisplayName, Description;
    public int Id, MinLevel, MaxTier;
    /// <summary>The same number of values for each tier.</summary>
    public int[] Values;
    public Skill Skill;

    public Ability(string name, string displayName, string description, int minLevel, int maxTier, int[] values)
        => (Name, DisplayName, Description, MinLevel, MaxTier, Values) = (name, displayName, description, minLevel, maxTier, values);

    public List<Limitation> Requirements { get; } = new();

    public void AddRequirement(Limitation requirement) => Requirements.Add(requirement);
}

/// <summary>How many of its abilities a player may learn.</summary>
public class Limitation(int limit)
{
    public readonly int Limit = limit;
    private readonly List<Ability> abilities = new();

    public bool ContainsAbility(Ability ability) => abilities.Contains(ability);
    public void AddAbility(Ability ability) => abilities.Add(ability);
}

public class PlayerSkillSet(IEnumerable<Skill> skills)
{
    public readonly List<PlayerSkill> PlayerSkills = skills.Select(s => new PlayerSkill(s)).ToList();

    public PlayerSkill this[int skillId] => PlayerSkills[skillId];
    public PlayerSkill FindSkill(string name) => PlayerSkills.Find(s => s.Skill.Name == name);
}

public class PlayerSkill
{
    public readonly Skill Skill;
    public readonly List<PlayerAbility> PlayerAbilities;
    public int Level = 1;
    public float Experience;
    public bool Hidden;

    public PlayerSkill(Skill skill)
    {
        Skill = skill;
        PlayerAbilities = skill.Abilities.Select(a => new PlayerAbility(a, this)).ToList();
    }

    public PlayerAbility this[int abilityId] => PlayerAbilities[abilityId];
}

public class PlayerAbility(Ability ability, PlayerSkill playerSkill)
{
    public readonly Ability Ability = ability;
    public readonly PlayerSkill PlayerSkill = playerSkill;
    public int Tier;

    /// <summary>The value at the index of the current tier's values (the first tier's below it).</summary>
    public int Value(int index = 0) => Ability.Values[Math.Max(Tier - 1, 0) * (Ability.Values.Length / Ability.MaxTier) + index];

    /// <summary>Three values from the index: a base, a gain per skill level and a cap.</summary>
    public int SkillDependentValue(int index = 0)
        => Math.Min(Value(index) + Value(index + 1) * PlayerSkill.Level, Value(index + 2));
}
