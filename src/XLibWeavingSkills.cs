/*
 * Creates a weaving skill with seven abilities in xSkills and registers it. Only when registration
 * succeeds is this instance installed through WeavingSkills.Set for the loom and spindle to query.
 * The ability ids returned by AddAbility are stored in fields and later used to read each player's
 * tier and value. Percent values become random rolls, the nimble-fingers value becomes a spin-time
 * factor, and experience is granted only on the server. Group, names and the specialisation limit
 * are synced again once assets are final.
 */
using System.Linq;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using XLib.XLeveling;

namespace WeaversCraft;

/// <summary>
/// Registers the weaving skill directly against the XLib/xSkills fork API
/// and exposes it through <see cref="IWeavingSkills"/>.
/// </summary>
public class XLibWeavingSkills : IWeavingSkills
{
    public const string SkillName = "weaving";

    private readonly ICoreAPI api;

    /// <summary>
    /// Holds the id from RegisterSkill and stays 0 until then, which is why Register passes the
    /// skill object to SyncGroupAndNames instead of relying on this id.
    /// </summary>
    private int skillId;
    /// <summary>
    /// Each ability id is the value AddAbility returned and is used by Ability to index the
    /// player's copy of the skill.
    /// </summary>
    private int weaverId;
    private int nimbleId;
    private int warpSaverId;
    private int steadyId;
    private int thriftyId;
    private int shuttleId;
    private int boltId;

    private XLibWeavingSkills(ICoreAPI api) => this.api = api;

    public static void Register(ICoreAPI api)
    {
        var xl = XLeveling.Instance(api);
        if (xl == null) return; // compat system guards on mod status anyway

        var impl = new XLibWeavingSkills(api);

        var skill = new Skill(SkillName, "weaverscraft:skill-weaving", ProcessingGroup(xl), 40, 10f, 25);
        skill.ExpEquationValue = 0.8f;
        skill.ExperienceEquation = skill.QuadraticEquation;

        impl.weaverId = skill.AddAbility(new Ability("weaver", "weaverscraft:ability-weaver", "weaverscraft:abilitydesc-weaver", 5, 1, new[] { 40 }));
        impl.nimbleId = skill.AddAbility(new Ability("nimblefingers", "weaverscraft:ability-nimblefingers", "weaverscraft:abilitydesc-nimblefingers", 1, 3, new[] { 15, 30, 45 }));
        impl.warpSaverId = skill.AddAbility(new Ability("warpsaver", "weaverscraft:ability-warpsaver", "weaverscraft:abilitydesc-warpsaver", 2, 2, new[] { 20, 40 }));
        impl.steadyId = skill.AddAbility(new Ability("steadyhands", "weaverscraft:ability-steadyhands", "weaverscraft:abilitydesc-steadyhands", 3, 3, new[] { 25, 50, 75 }));
        impl.thriftyId = skill.AddAbility(new Ability("thriftyspinner", "weaverscraft:ability-thriftyspinner", "weaverscraft:abilitydesc-thriftyspinner", 4, 3, new[] { 10, 20, 30 }));
        impl.shuttleId = skill.AddAbility(new Ability("shuttlemaster", "weaverscraft:ability-shuttlemaster", "weaverscraft:abilitydesc-shuttlemaster", 6, 2, new[] { 15, 30 }));
        impl.boltId = skill.AddAbility(new Ability("plentifulbolt", "weaverscraft:ability-plentifulbolt", "weaverscraft:abilitydesc-plentifulbolt", 8, 2, new[] { 5, 1, 25, 10, 1, 40 }));

        // Points the specialisation at the weaver ability, the same one EnsureSpecialisationLimit
        // later ties to the shared xSkills limit.
        skill.SpecialisationID = impl.weaverId;

        // Called with the skill object because skillId is not assigned yet; this fills the group,
        // inherited class multipliers and translated names before registration.
        impl.SyncGroupAndNames(skill);
        impl.skillId = xl.RegisterSkill(skill);
        // A negative id means xSkills refused the skill; returning here skips WeavingSkills.Set,
        // so this instance is never installed.
        if (impl.skillId < 0)
        {
            api.Logger.Warning("[weaverscraft] xSkills rejected the weaving skill (name already registered?)");
            return;
        }

        WeavingSkills.Set(api, impl);
        api.Logger.Notification("[weaverscraft] Registered the Weaving skill with xSkills ({0} abilities, group \"{1}\", name \"{2}\")",
            skill.Abilities.Count, skill.Group, skill.DisplayName);
    }

    // Join the group of the pottery or cooking skill, falling back to the
    // translated processing group.
    private static string ProcessingGroup(XLeveling xl)
        => xl.GetSkill("pottery", false)?.Group
           ?? xl.GetSkill("cooking", false)?.Group
           ?? Lang.Get("xskills:group-processing");

    /// <summary>
    /// Sets the skill's group, copies pottery's class experience multipliers
    /// and refreshes the translated names.
    /// </summary>
    public void SyncGroupAndNames(Skill? skill = null)
    {
        var xl = XLeveling.Instance(api);
        // With no argument the skill is fetched by the stored skillId, which is how AssetsFinalize
        // calls this after registration.
        skill ??= xl?.GetSkill(skillId);
        if (skill == null) return;

        skill.Group = ProcessingGroup(xl!);

        // Take over pottery's class exp multipliers the skill doesn't set itself.
        var pottery = xl?.GetSkill("pottery", false);
        // Only keys the weaving skill lacks are copied, so any multiplier it already has is kept
        // rather than overwritten by pottery's.
        if (pottery?.ClassExpMultipliers != null && skill.ClassExpMultipliers != null)
            foreach (var mult in pottery.ClassExpMultipliers)
                if (!skill.ClassExpMultipliers.ContainsKey(mult.Key))
                    skill.ClassExpMultipliers[mult.Key] = mult.Value;

        // Translate keeps the raw key when no translation exists, so a missing lang entry shows
        // the key instead of an empty name.
        skill.DisplayName = Translate("weaverscraft:skill-weaving");
        foreach (var ability in skill.Abilities)
        {
            // Keys are built from each ability's Name, so the lang file needs an ability- and an
            // abilitydesc- entry for every ability name.
            ability.DisplayName = Translate($"weaverscraft:ability-{ability.Name}");
            ability.Description = Translate($"weaverscraft:abilitydesc-{ability.Name}");
        }
    }

    private static string Translate(string key)
        => Lang.HasTranslation(key) ? Lang.GetUnformatted(key) : key;

    /// <summary>
    /// Joins the xSkills specialisation limit so the weaver ability counts as
    /// a specialisation; XLib may already have added it.
    /// </summary>
    public void EnsureSpecialisationLimit()
    {
        var ability = XLeveling.Instance(api)?.GetSkill(skillId)?.Ability(weaverId);
        var limitations = XLeveling.Instance(api)?.Limitations;
        if (ability == null || limitations == null) return;

        // Tries "specialisations" first and "xlib:specialisations" second; if neither exists, the
        // available keys are logged.
        if (!limitations.TryGetValue("specialisations", out var limit)
            && !limitations.TryGetValue("xlib:specialisations", out limit))
        {
            api.Logger.Notification("[weaverscraft] No xSkills specialisation limit found (available: {0})",
                string.Join(", ", limitations.Keys));
            return;
        }

        // Membership and the requirement are each checked first, so repeated calls add neither the
        // ability nor the requirement twice.
        bool alreadyMember = limit.ContainsAbility(ability);
        if (!alreadyMember) limit.AddAbility(ability);
        if (!ability.Requirements.Contains(limit)) ability.AddRequirement(limit);
        api.Logger.Notification("[weaverscraft] Weaver specialisation shares the xSkills specialisation limit ({0}; group \"{1}\", name \"{2}\")",
            alreadyMember ? "set by XLib" : "added", ability.Skill?.Group, ability.Skill?.DisplayName);
    }

    private PlayerAbility? Ability(IPlayer? player, int abilityId)
    {
        // A null player, a missing skill set or a hidden skill all give null, which callers treat
        // as no ability.
        if (player == null) return null;
        var skill = XLeveling.Instance(api)?.IXLevelingAPI?.GetPlayerSkillSet(player)?.FindSkill(SkillName);
        if (skill == null || skill.Hidden) return null;
        return skill[abilityId];
    }

    private int Value(IPlayer? player, int abilityId)
    {
        var ability = Ability(player, abilityId);
        // Tier 0 means the ability is not learned, so it yields 0 instead of its value.
        return ability != null && ability.Tier > 0 ? ability.Value() : 0;
    }

    /// <summary>
    /// Percent is out of 100: with 25 the roll succeeds when the draw times 100 is below 25; with 0
    /// or less it fails without drawing.
    /// </summary>
    private bool Roll(int percent) => percent > 0 && api.World.Rand.NextDouble() * 100 < percent;

    /// <summary>
    /// The value is capped at 90 so the multiplier never drops below 0.1; value 30 gives 0.7 and
    /// value 120 gives 0.1.
    /// </summary>
    public float SpinTimeMultiplier(IPlayer? player) => 1f - System.Math.Min(90, Value(player, nimbleId)) / 100f;
    public bool RollExtraTwine(IPlayer? player) => Roll(Value(player, thriftyId));
    public bool RollWarpSaver(IPlayer? player) => Roll(Value(player, warpSaverId));
    public bool RollSteadyHands(IPlayer? player) => Roll(Value(player, steadyId));
    public bool RollDoubleRow(IPlayer? player) => Roll(Value(player, shuttleId));

    public bool RollExtraBolt(IPlayer? player)
    {
        var ability = Ability(player, boltId);
        // Uses SkillDependentValue rather than Value, so this chance comes from the ability's
        // skill-dependent value instead of its plain value.
        return ability != null && ability.Tier > 0 && Roll(ability.SkillDependentValue());
    }

    public void AddExperience(IPlayer? player, float exp)
    {
        // Only the server grants experience; client calls and null players do nothing.
        if (player == null || api.Side != EnumAppSide.Server) return;
        XLeveling.Instance(api)?.IXLevelingAPI?.AddExperienceToPlayerSkill(player, skillId, exp, true);
    }
}
