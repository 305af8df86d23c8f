/*
 * Tests spin flax with the drop spindle by holding use for a set number of seconds. A completed
 * spin takes four fibers, gives one twine and costs the spindle one durability. An early release,
 * a cancel or fewer than four fibers make nothing.
 */
using Xunit;

namespace WeaversCraft.Tests;

public class SpindleTests : GameTest
{
    private int Durability => game.Inventory.ActiveHotbarSlot.Itemstack.Attributes.GetInt("durability");

    [Fact]
    public void Spin_FourFibersMakeATwine_WearingTheSpindle()
    {
        Hold("weaverscraft:dropspindle", 1);
        game.Inventory.TryGiveItemstack(game.Stack("game:flaxfibers", 5));
        game.HoldUse(3);
        // Five fibers leave one after a spin, and durability falls from the default 64 to 63.
        Assert.Equal((1, 1, 63), (Count("game:flaxfibers"), Count("game:flaxtwine"), Durability));
        Assert.True(Shown("sound game:sounds/effect/ropestretch starts"));
        Assert.True(Shown("sound game:sounds/effect/ropestretch stops"));
    }

    [Fact]
    public void Spin_TakesFibersFromTheLeftHand_ThenHotbar_ThenBackpack_FourAtLeast()
    {
        // Fibers lie in the left hand, hotbar slot 1 and the backpack, and spins empty them in
        // that order. The fourth spin finds only three left and fails.
        Hold("weaverscraft:dropspindle", 1);
        game.Inventory.LeftHand.Itemstack = game.Stack("game:flaxfibers", 4);
        game.Inventory.Hotbar[1].Itemstack = game.Stack("game:flaxfibers", 7);
        game.Inventory.Backpack[0].Itemstack = game.Stack("game:flaxfibers", 4);
        game.HoldUse(3);
        Assert.True(game.Inventory.LeftHand.Empty);
        game.HoldUse(3);
        Assert.Equal(3, game.Inventory.Hotbar[1].Itemstack.StackSize);
        game.HoldUse(3);
        Assert.True(game.Inventory.Backpack[0].Empty);
        Assert.Equal(3, Count("game:flaxtwine"));
        game.HoldUse(3);
        Assert.True(Shown("error nofibers: You need at least 4 flax fibers"));
        Assert.Equal(3, Count("game:flaxtwine"));
    }

    [Fact]
    public void Spin_ReleasedEarlyOrCancelled_MakesNothing()
    {
        Hold("weaverscraft:dropspindle", 1);
        game.Inventory.TryGiveItemstack(game.Stack("game:flaxfibers", 8));
        game.HoldUse(2.3f);
        game.HoldUse(2.45f, cancel: true);
        // Durability still reads its default of 64, so nothing was worn. A full 2.45 second hold
        // then spins, so the spin time lies above 2.3 seconds and at most 2.45.
        Assert.Equal((8, 0, 64), (Count("game:flaxfibers"), Count("game:flaxtwine"), game.Inventory.ActiveHotbarSlot.Itemstack.Attributes.GetInt("durability", 64)));
        game.HoldUse(2.45f);
        Assert.Equal(1, Count("game:flaxtwine"));
    }
}
