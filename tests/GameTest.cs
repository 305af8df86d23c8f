using System;
using System.Linq;
using Vintagestory.API;
using Vintagestory.API.Common;
using WeaversCraft;
using Xunit;
using XLib.XLeveling;
using static WeaversCraft.BlockEntityLoom;

// The mod's skill hooks are static per side, so games must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeaversCraft.Tests;

/// <summary>A stand-in game with the built mod loaded, as the example starts it, and the player's moves.</summary>
public abstract class GameTest : IDisposable
{
    protected readonly Game game;

    protected GameTest(bool xskills = false) => game = Start(xskills, xskills);

    public void Dispose() => game.Dispose();

    protected static Game Start(bool loadXLib, bool enableForks) => new(AppContext.BaseDirectory,
        enableForks ? ["weaverscraft", "xlibfork", "xskillsfork"] : ["weaverscraft"],
        loadXLib ? [typeof(WeaversCraftMod).Assembly, typeof(XLeveling).Assembly] : [typeof(WeaversCraftMod).Assembly]);

    protected BlockEntityLoom Loom => (BlockEntityLoom)game.Server.World.GetBlockEntity(game.Target);

    protected void Hold(string code, int size) => game.Inventory.ActiveHotbarSlot.Itemstack = game.Stack(code, size);

    protected int Count(string code) => game.Inventory.Hotbar.Concat(game.Inventory.Backpack)
        .Where(s => s.Itemstack?.Collectible.Code.ToString() == code).Sum(s => s.Itemstack.StackSize);

    protected bool Shown(string text) => game.Shown.Any(line => line.Contains(text));

    protected void Use(params int[] parts) => Array.ForEach(parts, game.Use);

    protected void Beat(int times = 1)
    {
        for (int i = 0; i < times; i++) Use(PartTreadle, PartShuttle, PartBeater);
    }

    /// <summary>A loom placed from that side with its four warp threads.</summary>
    protected void Warped(string side = "north")
    {
        game.Place("weaverscraft:loom", side);
        Hold("game:flaxtwine", 4);
        Use(PartFrame, PartFrame, PartFrame, PartFrame);
    }

    /// <summary>Rolls that always give this number.</summary>
    protected class FixedRandom(double value) : Random
    {
        public override double NextDouble() => value;
    }
}
