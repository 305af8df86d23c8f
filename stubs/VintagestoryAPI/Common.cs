// Stand-in for the game's Vintagestory.API.Common: only what the mod and the host part call.
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public enum EnumAppSide { Server, Client }
public enum EnumChatType { Notification }
public enum EnumHandHandling { Default, PreventDefault }
public enum EnumItemUseCancelReason { ReleasedMouse }

public abstract class ModSystem
{
    public virtual double ExecuteOrder() => 0.1;
    public virtual void StartPre(ICoreAPI api) { }
    public virtual void Start(ICoreAPI api) { }
    public virtual void AssetsFinalize(ICoreAPI api) { }
    public virtual void Dispose() { }
}

public interface ICoreAPI
{
    EnumAppSide Side { get; }
    IWorldAccessor World { get; }
    ILogger Logger { get; }
    IModLoader ModLoader { get; }
    void RegisterBlockClass(string className, Type blockType);
    void RegisterBlockEntityClass(string className, Type blockentityType);
    void RegisterItemClass(string className, Type itemType);
}

public interface ILogger
{
    void Notification(string format, params object[] args);
    void Warning(string format, params object[] args);
    void Error(string format, params object[] args);
}

public interface IModLoader
{
    bool IsModEnabled(string modID);
    T GetModSystem<T>() where T : ModSystem;
}

public interface IWorldAccessor
{
    long ElapsedMilliseconds { get; }
    Random Rand { get; }
    IBlockAccessor BlockAccessor { get; }
    Item GetItem(AssetLocation itemCode);
    Block GetBlock(AssetLocation blockCode);
    void SpawnItemEntity(ItemStack itemstack, Vec3d position);
    void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null,
        bool randomizePitch = true, float range = 32, float volume = 1);
    void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null,
        bool randomizePitch = true, float range = 32, float volume = 1);
}

public interface IBlockAccessor
{
    Block GetBlock(BlockPos pos);
    BlockEntity GetBlockEntity(BlockPos position);
    void SetBlock(Block block, BlockPos pos);
}

public interface IPlayer
{
    EntityPlayer Entity { get; }
    IPlayerInventoryManager InventoryManager { get; }
}

public interface IPlayerInventoryManager
{
    ItemSlot ActiveHotbarSlot { get; }
    IInventory GetOwnInventory(string className);
    bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false);
}

public interface IInventory : IEnumerable<ItemSlot> { }

/// <summary>
/// Domain and path keep their case here, but the game's AssetLocation lowercases them, so codes
/// that differ only in case are equal in the game and not here.
/// </summary>
public record AssetLocation(string Domain, string Path)
{
    /// <summary>"domain:path"; without a domain the game's own.</summary>
    public AssetLocation(string code)
        : this(code.Contains(':') ? code[..code.IndexOf(':')] : "game", code[(code.IndexOf(':') + 1)..]) { }

    public override string ToString() => Domain + ":" + Path;
}

public class ItemStack
{
    public CollectibleObject Collectible;
    public int StackSize;
    public TreeAttribute Attributes = new();

    public ItemStack(CollectibleObject collectible, int stacksize = 1)
    {
        Collectible = collectible;
        StackSize = stacksize;
    }

    public override string ToString() => $"{StackSize}x {Collectible.Code}";
}

public class ItemSlot
{
    public ItemStack Itemstack;
    public bool Empty => Itemstack == null;

    public ItemStack TakeOut(int quantity)
    {
        if (Empty) return null;
        int taken = Math.Min(quantity, Itemstack.StackSize);
        var stack = new ItemStack(Itemstack.Collectible, taken);
        if ((Itemstack.StackSize -= taken) <= 0) Itemstack = null;
        return stack;
    }

    /// <summary>The game sends the slot to the client here; the stand-in's sides share one inventory.</summary>
    public void MarkDirty() { }
}

public class CollectibleObject
{
    public AssetLocation Code;
    public int MaxStackSize = 64;
    public int Durability;
    protected internal ICoreAPI api;

    public virtual void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount = 1)
    {
        if (Durability <= 0) return;
        int left = itemslot.Itemstack.Attributes.GetInt("durability", Durability) - amount;
        itemslot.Itemstack.Attributes.SetInt("durability", left);
        if (left <= 0) itemslot.Itemstack = null;
    }
}

public class Item : CollectibleObject
{
    public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
        EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling) { }

    public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
        BlockSelection blockSel, EntitySelection entitySel) => false;

    public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
        BlockSelection blockSel, EntitySelection entitySel) { }

    public virtual bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
        BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason) => true;
}

public class Block : CollectibleObject
{
    public string EntityClass;

    public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack,
        BlockSelection blockSel, ref string failureCode)
    {
        // Here any block at the position prevents placing. The game keeps air where nothing is set
        // and asks whether the block there can be replaced, among other checks.
        if (world.BlockAccessor.GetBlock(blockSel.Position) != null)
        {
            failureCode = "notreplaceable";
            return false;
        }
        world.BlockAccessor.SetBlock(this, blockSel.Position);
        return true;
    }

    /// <summary>
    /// Always one full cube; the game's Block returns its type's own selection boxes.
    /// </summary>
    public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        => new[] { new Cuboidf(0, 0, 0, 1, 1, 1) };

    public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;

    public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection,
        IPlayer forPlayer) => Array.Empty<WorldInteraction>();
}

public abstract class BlockEntity
{
    public ICoreAPI Api;
    public BlockPos Pos;
    public Block Block;

    /// <summary>On the server, sends the block entity's tree to the client's copy.</summary>
    public void MarkDirty(bool redrawOnClient = false) => (Api.World as GameWorld)?.SendToClient(this);

    public virtual void OnBlockBroken(IPlayer byPlayer = null) { }
    public virtual void ToTreeAttributes(ITreeAttribute tree) { }
    public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
    public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) { }
    public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;
}

public class BlockSelection
{
    public BlockPos Position;
    public int SelectionBoxIndex;
}

public class EntitySelection { }

public class EntityAgent : Entity
{
    public ItemSlot LeftHandItemSlot;
    public virtual bool TryGiveItemStack(ItemStack itemstack) => false;
}

public class EntityPlayer : EntityAgent
{
    public IPlayer Player;
    public override bool TryGiveItemStack(ItemStack itemstack) => Player.InventoryManager.TryGiveItemstack(itemstack, true);
}

public class Shape
{
    public ShapeElement[] Elements;

    /// <summary>Reads the shape file from the assets of the loaded mods; null when there is none.</summary>
    public static Shape TryGet(ICoreAPI api, AssetLocation location)
    {
        string path = ((GameSide)api).Game.AssetPath(location);
        return System.IO.File.Exists(path) ? GameSide.ReadJson<Shape>(path) : null;
    }
}

/// <summary>A cuboid of the shape, in pixels (1/16 of a block).</summary>
public class ShapeElement
{
    public string Name;
    public float[] From, To;
}
