using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Xunit;
using static WeaversCraft.BlockEntityLoom;

namespace WeaversCraft.Tests;

public class LoomTests : GameTest
{
    [Fact]
    public void Load_CreatesTheModsClassesFromTheAssetsOnBothSides()
    {
        // The loom must stand at the target before the block entity check on each side can find
        // anything there.
        game.Place("weaverscraft:loom", "north");
        foreach (var side in new[] { game.Server, game.Client })
        {
            var loom = Assert.IsType<BlockLoom>(side.World.GetBlock(new AssetLocation("weaverscraft:loom")));
            Assert.Equal("weaverscraft.Loom", loom.EntityClass);
            Assert.IsType<BlockEntityLoom>(side.World.GetBlockEntity(game.Target));
            Assert.IsType<ItemDropSpindle>(side.World.GetItem(new AssetLocation("weaverscraft:dropspindle")));
        }
    }

    /// <summary>
    /// Each row gives the placing side, the expected Facing and a unit step toward the player. The
    /// treadle box centre, measured from the block centre 0.5, must lie more than 0.1 along that
    /// step. For east, X1+X2 over 2 must exceed 0.6.
    /// </summary>
    [Theory]
    [InlineData("north", 0, 0, -1)]
    [InlineData("east", 3, 1, 0)]
    [InlineData("south", 2, 0, 1)]
    [InlineData("west", 1, -1, 0)]
    public void Place_FacesThePlayer_WithTheTreadlesOnTheirSide(string side, int facing, int towardX, int towardZ)
    {
        game.Place("weaverscraft:loom", side);
        Assert.Equal(facing, Loom.Facing);
        Cuboidf treadles = game.Boxes()[PartTreadle];
        Assert.True(((treadles.X1 + treadles.X2) / 2 - 0.5) * towardX + ((treadles.Z1 + treadles.Z2) / 2 - 0.5) * towardZ > 0.1);
    }

    [Fact]
    public void Warp_TakesOneTwineAClick_AndAsksForWhatIsMissing()
    {
        game.Place("weaverscraft:loom", "north");
        // No twine is held yet, so the click only reports the shortfall of four.
        game.Use(PartFrame);
        Assert.True(Shown("error needwarp: The loom needs 4 more flax twine"));
        Hold("game:flaxtwine", 5);
        Use(PartFrame, PartFrame, PartFrame);
        Hold("game:flaxfibers", 4);
        game.Use(PartFrame);
        Assert.True(Shown("needs 1 more"));
        // Hold replaces the active slot, so the count of 1 afterwards shows that the fourth frame
        // click took one of these two and the treadle click took none.
        Hold("game:flaxtwine", 2);
        Use(PartFrame, PartTreadle);
        Assert.Equal(4, Loom.Warp);
        Assert.Equal(1, Count("game:flaxtwine"));
    }

    [Fact]
    public void Weave_SixRowsInFourBeats_WithTheRhythmFoundAtTheSecond()
    {
        // Rows go 1, then 2 as the rhythm is found. At two rows a beat they then go 4 and 6, which
        // finishes the cloth in four beats.
        Warped();
        Beat(2);
        Assert.Equal((2, 2), (Loom.Rows, Loom.RhythmLevel));
        Assert.True(Shown("chat: You find a rhythm: two rows"));
        Beat(2);
        Assert.True(Loom.IsFinished);
        Assert.True(Shown("chat: The linen is finished."));
    }

    [Theory]
    [InlineData(new int[0], PartShuttle, "tangle-shedclosed")]
    [InlineData(new int[0], PartBeater, "tangle-nothingtobeat")]
    [InlineData(new[] { PartTreadle }, PartBeater, "tangle-nothingtobeat")]
    [InlineData(new[] { PartTreadle, PartShuttle }, PartShuttle, "tangle-doublepick")]
    [InlineData(new[] { PartTreadle, PartShuttle }, PartTreadle, "tangle-unbeaten")]
    public void WrongPart_TanglesAway_ARowAndTheRhythm(int[] before, int wrong, string reason)
    {
        // Every case starts from two rows and a running streak, clicks the before parts and then
        // one part out of order. Each ends at one row with Step and Streak reset, naming its own
        // tangle reason.
        Warped();
        Beat(2);
        Use(before);
        game.Use(wrong);
        Assert.Equal((1, 0, 0), (Loom.Rows, Loom.Step, Loom.Streak));
        Assert.True(Shown("error " + reason));
        Assert.True(Shown("chat: You lost the rhythm."));
    }

    [Fact]
    public void FrameBeamTreadleUndoAndTangleAtNoRows_CostNothing()
    {
        // A shuttle click on a fresh warp tangles at zero rows, so Rows stays 0. The later
        // treadle, frame, breast beam and treadle clicks add no error, ending at Step 0 with ShedB
        // set.
        Warped();
        Use(PartShuttle);
        Assert.Equal(0, Loom.Rows);
        Use(PartTreadle, PartFrame, PartBreastBeam, PartTreadle);
        Assert.Equal((0, true), (Loom.Step, Loom.ShedB));
        Assert.Single(game.Shown, line => line.StartsWith("error"));
    }

    [Fact]
    public void Rhythm_ThreeRowsFromAStreakOfFive_CappedAtSix()
    {
        Warped();
        // Setting Streak to 4 makes the next beat the fifth in a row. That beat leaves Rows at 2
        // and the rhythm level at 3.
        Loom.Streak = 4;
        Beat();
        Assert.Equal((2, 3), (Loom.Rows, Loom.RhythmLevel));
        Assert.True(Shown("chat: Your hands fly"));
        // Two more beats at three rows would reach eight, so Rows of 6 shows the cap.
        Beat(2);
        Assert.Equal(6, Loom.Rows);
    }

    [Fact]
    public void Rhythm_BrokenByAPauseOverFifteenSeconds()
    {
        // Two beats then an exact 15 second wait keep the streak, so the third beat makes it 3. A
        // 15.1 second pause resets it on the next treadle press.
        Warped();
        Beat(2);
        game.Wait(15);
        Beat();
        Assert.Equal(3, Loom.Streak);
        game.Wait(15.1f);
        game.Use(PartTreadle);
        Assert.Equal(0, Loom.Streak);
        Assert.True(Shown("chat: You lost the rhythm."));
    }

    [Fact]
    public void TakeLinen_AnyClickOnAFinishedLoom_KeepsFacingAndStreak()
    {
        // The loom is placed from the east so that Facing 3 can be checked after any part click
        // takes the linen. Warp and Rows clear, while Streak keeps the 4 from the four beats.
        Warped("east");
        Beat(4);
        game.Use(PartFrame);
        Assert.Equal(1, Count("game:linen-normal-down"));
        Assert.Equal((0, 0, 3, 4), (Loom.Warp, Loom.Rows, Loom.Facing, Loom.Streak));
    }

    [Fact]
    public void TakeLinen_DropsItAboveTheLoomWhenTheInventoryIsFull()
    {
        Warped();
        Beat(4);
        // Filling every hotbar and backpack slot with a spindle leaves no room for the linen. The
        // beater click then drops it into the world at the shown position, rounded by
        // Vec3d.ToString.
        foreach (var slot in game.Inventory.Hotbar.Concat(game.Inventory.Backpack))
            slot.Itemstack = game.Stack("weaverscraft:dropspindle", 1);
        game.Use(PartBeater);
        Assert.Equal("1x game:linen-normal-down", Assert.Single(game.Server.World.Drops).ToString());
        Assert.True(Shown("at (0.5, 2, 0.5)"));
    }

    [Theory]
    [InlineData(true, "1x game:linen-normal-down")]
    [InlineData(false, "4x game:flaxtwine")]
    public void Break_DropsTheLinenOrTheWarp(bool finished, string drop)
    {
        // A finished loom drops one linen, and an unwoven one returns its four warp twine. Either
        // way the client copy loses the block entity.
        Warped();
        if (finished) Beat(4);
        game.Break();
        Assert.Equal(drop, Assert.Single(game.Server.World.Drops).ToString());
        Assert.Null(game.Client.World.GetBlockEntity(game.Target));
    }

    [Fact]
    public void SelectionBoxes_FollowTheShuttleAndTheBeatenBeater()
    {
        Warped();
        Use(PartTreadle, PartShuttle);
        // After one row the beater box starts at 3 + 4.25/6 − 0.25 sixteenths, about 0.216.
        Assert.Equal(12 / 16f, game.Boxes()[PartShuttle].X1);
        Use(PartBeater);
        Assert.Equal((3 + 4.25f / 6 - 0.25f) / 16, game.Boxes()[PartBeater].Z1, 4);
    }

    [Fact]
    public void Draw_TheClientCopyBuildsTheLoomFromItsParts()
    {
        Warped("west");
        Beat();
        // The extra treadle press is what makes the two treadle meshes differ in Y1 below.
        game.Use(PartTreadle);
        var meshes = game.Draw();
        Assert.Equal(["frame", "warp1", "warp2", "warp3", "warp4", "heddle", "heddle", "treadle", "treadle", "shuttle", "beater", "cloth"],
            meshes.Select(m => m.Name));
        // Turned a quarter so the treadles face west: the frame stands east, the cloth grows east from the beam.
        Assert.Equal(10.5f / 16, meshes[0].Bounds().X1, 4);
        Assert.Equal((3 + 4.25f / 6) / 16, meshes[^1].Bounds().X2, 4);
        Assert.NotEqual(meshes[7].Bounds().Y1, meshes[8].Bounds().Y1);
        // Finishing this beat gives two rows, and two more beats reach 6, so the last mesh becomes
        // the cloth roll.
        Use(PartShuttle, PartBeater);
        Beat(2);
        Assert.Equal("clothroll", game.Draw()[^1].Name);
    }

    [Fact]
    public void Info_ShowsProgressRhythmAndThePhaseHelp()
    {
        // The info text changes with the phase. It shows the warp count, then woven rows, a rhythm
        // line once a rhythm is found, and help naming the next part.
        game.Place("weaverscraft:loom", "north");
        Assert.Equal("Warp: 0/4 twine\nRight click: Add a warp thread [game:flaxtwine]\n", game.Info());
        Hold("game:flaxtwine", 4);
        Use(PartFrame, PartFrame, PartFrame, PartFrame);
        Assert.Contains("Woven: 0/6 rows\nRight click: Press the treadle", game.Info());
        Beat(2);
        Use(PartTreadle);
        Assert.Contains("Woven: 2/6 rows\nRhythm: 2 rows a beat\nRight click: Throw the shuttle", game.Info());
        Use(PartShuttle);
        Assert.Contains("Beat the weft", game.Info());
        // These clicks finish the third and fourth beats, taking the rows from 2 to 6.
        Use(PartBeater, PartTreadle, PartShuttle, PartBeater);
        Assert.Contains("Take the linen", game.Info());
    }

    [Fact]
    public void SaveAndLoad_KeepTheState()
    {
        // The state is saved mid-beat, after a treadle and a shuttle click. A fresh
        // BlockEntityLoom read from the tree must match every field, including Facing 2 from the
        // south.
        Warped("south");
        Beat(2);
        Use(PartTreadle, PartShuttle);
        var tree = new TreeAttribute();
        Loom.ToTreeAttributes(tree);
        var loaded = new BlockEntityLoom();
        loaded.FromTreeAttributes(tree, game.Server.World);
        Assert.Equal((4, 2, 2, true, true, false, 2, 2),
            (loaded.Warp, loaded.Rows, loaded.Step, loaded.ShedB, loaded.ShuttleRight, loaded.Beaten, loaded.Facing, loaded.Streak));
    }
}
