/*
 * Tests run the game with XLib and both forks loaded and enabled, so weaving uses
 * XLibWeavingSkills. Learn sets an ability's tier on both sides and fixes the server's rolls,
 * which lets each chance ability be tested just inside its chance. Experience is read from the
 * PlayerSkill that XLeveling keeps per player.
 */
using System.Linq;
using Vintagestory.API;
using Xunit;
using XLib.XLeveling;
using static WeaversCraft.BlockEntityLoom;

namespace WeaversCraft.Tests;

public class SkillTests : GameTest
{
    public SkillTests() : base(xskills: true) { }

    private XLeveling XLib => XLeveling.Instance(game.Server);
    private Skill Weaving => XLib.GetSkill(XLibWeavingSkills.SkillName);

    private PlayerSkill PlayerWeaving(GameSide side)
        => XLeveling.Instance(side).IXLevelingAPI.GetPlayerSkillSet(side.Player).FindSkill(XLibWeavingSkills.SkillName);

    /// <summary>The player's ability at that tier on both sides, as xSkills keeps them alike; rolls give this number.</summary>
    private void Learn(string ability, int tier, double roll = 0)
    {
        foreach (GameSide side in new[] { game.Server, game.Client })
            PlayerWeaving(side).PlayerAbilities.Single(a => a.Ability.Name == ability).Tier = tier;
        game.Server.World.Rand = new FixedRandom(roll);
    }

    private void Spin()
    {
        Hold("weaverscraft:dropspindle", 1);
        game.Inventory.TryGiveItemstack(game.Stack("game:flaxfibers", 4));
        // In SpindleTests, three seconds of holding is enough to spin one twine.
        game.HoldUse(3);
    }

    [Fact]
    public void Skill_RegistersNamesAndSpecialisation_SpeedsSpinning_AndGivesServerExperience()
    {
        Assert.IsType<XLibWeavingSkills>(WeavingSkills.For(game.Server));
        Assert.Equal(["weaver", "nimblefingers", "warpsaver", "steadyhands", "thriftyspinner", "shuttlemaster", "plentifulbolt"],
            Weaving.Abilities.Select(a => a.Name));
        Assert.Equal(("Weaving", "xskills:group-processing", "Nimble Fingers"), (Weaving.DisplayName, Weaving.Group, Weaving.Abilities[1].DisplayName));
        // The specialisation ability sits in XLib's specialisations limitation and carries one
        // requirement.
        Ability weaver = Weaving.Ability(Weaving.SpecialisationID);
        Assert.True(XLib.Limitations["specialisations"].ContainsAbility(weaver));
        Assert.Single(weaver.Requirements);

        // Tier 3 shortens spinning so that 1.4 seconds makes a twine, where SpindleTests shows 2.3
        // seconds makes none.
        Learn("nimblefingers", 3);
        Hold("weaverscraft:dropspindle", 1);
        game.Inventory.TryGiveItemstack(game.Stack("game:flaxfibers", 4));
        game.HoldUse(1.4f);
        Assert.Equal(1, Count("game:flaxtwine"));
        // Only the server gains experience. Experience added through the client's hooks leaves the
        // client skill at 0.
        Assert.Equal(WeavingSkills.ExpSpinTwine, PlayerWeaving(game.Server).Experience);
        WeavingSkills.For(game.Client).AddExperience(game.Client.Player, 5);
        Assert.Equal(0, PlayerWeaving(game.Client).Experience);
    }

    [Fact]
    public void WarpSaver_KeepsTheTwine_ButNotAtTierZeroOrWhenTheSkillIsHidden()
    {
        game.Place("weaverscraft:loom", "north");
        Hold("game:flaxtwine", 4);
        // At tier 0 one twine is used, leaving 3, and with the skill hidden at tier 2 another
        // goes, leaving 2. The visible tier 2 then keeps it, adding a third warp while the count
        // stays 2.
        Learn("warpsaver", 0);
        game.Use(PartFrame);
        PlayerWeaving(game.Server).Hidden = true;
        Learn("warpsaver", 2);
        game.Use(PartFrame);
        Assert.Equal(2, Count("game:flaxtwine"));
        PlayerWeaving(game.Server).Hidden = false;
        game.Use(PartFrame);
        Assert.Equal((3, 2), (Loom.Warp, Count("game:flaxtwine")));
    }

    [Fact]
    public void SteadyHands_SavesTheRowAndTheRhythm()
    {
        Warped();
        Beat(2);
        // With roll 0.24 at tier 1, the out-of-order shuttle click keeps Rows and Streak, resets
        // only Step, and shows the steadyhands error.
        Learn("steadyhands", 1, roll: 0.24);
        game.Use(PartShuttle);
        Assert.Equal((2, 2, 0), (Loom.Rows, Loom.Streak, Loom.Step));
        Assert.True(Shown("error steadyhands"));
    }

    [Fact]
    public void ShuttleMaster_WeavesARowMore_AndEveryRowGivesExperience()
    {
        Warped();
        // Roll 0.14 lets one beat weave two rows. The experience of twice ExpWeaveRow shows that
        // each row counts.
        Learn("shuttlemaster", 1, roll: 0.14);
        Beat();
        Assert.Equal(2, Loom.Rows);
        Assert.Equal(2 * WeavingSkills.ExpWeaveRow, PlayerWeaving(game.Server).Experience);
    }

    [Fact]
    public void ThriftySpinner_SpinsTwoTwine()
    {
        Learn("thriftyspinner", 1, roll: 0.09);
        Spin();
        Assert.Equal(2, Count("game:flaxtwine"));
    }

    [Fact]
    public void PlentifulBolt_RollsAgainstTheSkillDependentValue()
    {
        Warped();
        Beat(4);
        // Tier 1 at level 1: 5 + 1 per level = 6 percent, where the plain value would be 5.
        Learn("plentifulbolt", 1, roll: 0.055);
        // The roll 0.055 falls between 5 and 6 percent, so a second linen shows that the
        // skill-dependent value is the one compared.
        game.Use(PartFrame);
        Assert.Equal(2, Count("game:linen-normal-down"));
    }

    [Fact]
    public void SpinTime_IsCutByNinetyPercentAtMost()
    {
        // These values make tier 3 ask for more than the cut allows. The multiplier of 0.1 shows
        // the cap at ninety percent.
        Weaving.Abilities[1].Values = [15, 30, 120];
        Learn("nimblefingers", 3);
        Assert.Equal(0.1f, WeavingSkills.For(game.Server).SpinTimeMultiplier(game.Server.Player), 4);
    }

    [Fact]
    public void ASecondSkillOfTheSameName_IsRefused_AndTheFirstStays()
    {
        IWeavingSkills first = WeavingSkills.For(game.Server);
        // RegisterSkill returns -1 for a name already registered. The test expects a message and
        // the first hooks kept.
        XLibWeavingSkills.Register(game.Server);
        Assert.True(Shown("xSkills rejected the weaving skill"));
        Assert.Same(first, WeavingSkills.For(game.Server));
    }

    [Fact]
    public void Hooks_StayNeutral_WithoutTheForksEnabled_AndAfterDispose()
    {
        // After Dispose the hooks fall back to NoWeavingSkills. A game with XLib loaded but the
        // forks not enabled neither sets hooks nor registers the skill.
        game.Dispose();
        Assert.IsType<NoWeavingSkills>(WeavingSkills.For(game.Server));
        using var without = Start(loadXLib: true, enableForks: false);
        Assert.IsType<NoWeavingSkills>(WeavingSkills.For(without.Server));
        Assert.Null(XLeveling.Instance(without.Server).GetSkill(XLibWeavingSkills.SkillName));
    }
}
