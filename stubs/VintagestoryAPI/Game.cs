// Stand-in for the game itself, the host that loads a code mod: a server and a client side, each with
// its mod systems, class registry, assets, world and player, and one player's actions turned into the
// calls the game makes. What the game would show the player is collected in Game.Shown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API;

public class Game : IDisposable
{
    /// <summary>Where the player works: the block placed, used, looked at and broken.</summary>
    public readonly BlockPos Target = new(0, 1, 0);
    public readonly List<string> Shown = new();
    public readonly PlayerInventory Inventory = new();
    public readonly EntityPos PlayerPos = new() { X = 0.5, Y = 1, Z = -1.5 };
    public readonly GameSide Server;
    public readonly ClientSide Client;
    internal readonly string ModFolder;
    internal long Clock;
    private readonly HashSet<string> enabledMods;

    /// <summary>Starts both sides with the mod systems of the assemblies and the assets of the mod folder.</summary>
    public Game(string modFolder, IEnumerable<string> enabledMods, params Assembly[] assemblies)
    {
        ModFolder = modFolder;
        this.enabledMods = enabledMods.ToHashSet();
        Server = new GameSide(this, EnumAppSide.Server);
        Client = new ClientSide(this);
        Server.Start(assemblies);
        Client.Start(assemblies);
    }

    private GameSide[] Sides => new GameSide[] { Client, Server };

    internal string AssetPath(AssetLocation location) => Path.Combine(ModFolder, "assets", location.Domain, location.Path);
    internal bool IsModEnabled(string modID) => enabledMods.Contains(modID);
    internal void Show(string line) => Shown.Add(line);

    /// <summary>
    /// Only moves the clock that ElapsedMilliseconds reads; unlike the game, no ticks or other
    /// world updates run during the wait.
    /// </summary>
    public void Wait(float seconds) => Clock += (long)(seconds * 1000);

    public ItemStack Stack(string code, int size) => new(Server.World.Collectibles[new AssetLocation(code)], size);

    /// <summary>The player stands two blocks to that side of the target and places the block there.</summary>
    public void Place(string blockCode, string side)
    {
        (PlayerPos.X, PlayerPos.Z) = side switch
        {
            "north" => (0.5, -1.5), "south" => (0.5, 2.5), "east" => (2.5, 0.5), "west" => (-1.5, 0.5),
            _ => throw new ArgumentException("north, south, east or west", nameof(side))
        };
        Block block = Server.World.GetBlock(new AssetLocation(blockCode));
        string failure = null;
        if (!block.TryPlaceBlock(Server.World, Server.Player, new ItemStack(block), Selection(0), ref failure))
            Show("cannot place: " + failure);
    }

    /// <summary>A right click on the target's selection box of that index, on the client, then on the server.</summary>
    public void Use(int selectionBoxIndex)
    {
        foreach (GameSide side in Sides)
            side.World.GetBlock(Target)?.OnBlockInteractStart(side.World, side.Player, Selection(selectionBoxIndex));
    }

    /// <summary>The right button held with the active hotbar item for that long, then released or cancelled.</summary>
    public void HoldUse(float seconds, bool cancel = false)
    {
        ItemSlot slot = Inventory.ActiveHotbarSlot;
        float used = 0;
        foreach (GameSide side in Sides)
        {
            if (slot.Empty || side.World.GetItem(slot.Itemstack.Collectible.Code) is not Item item) return;
            EntityPlayer entity = side.Player.Entity;
            var handling = EnumHandHandling.Default;
            item.OnHeldInteractStart(slot, entity, null, null, true, ref handling);
            if (handling != EnumHandHandling.PreventDefault) continue;
            bool going;
            // Steps come at every 0.05 s of use, and the last one is clamped to the asked time.
            // The game steps with real elapsed time on each tick.
            for (used = 0; (going = item.OnHeldInteractStep(used, slot, entity, null, null)) && used < seconds;)
                used = Math.Min(seconds, used + 0.05f);
            if (going && cancel)
                item.OnHeldInteractCancel(used, slot, entity, null, null, EnumItemUseCancelReason.ReleasedMouse);
            else item.OnHeldInteractStop(used, slot, entity, null, null);
        }
        Wait(used);
    }

    public void Break()
    {
        // Only the block entity's OnBlockBroken runs before the block is removed. The game's
        // Block.OnBlockBroken, which spawns the block's own drops, is not called.
        foreach (GameSide side in Sides) side.World.GetBlockEntity(Target)?.OnBlockBroken(side.Player);
        Server.World.SetBlock(null, Target);
    }

    /// <summary>What the client shows when looking at the target: its block info, then the interaction help.</summary>
    public string Info()
    {
        var text = new StringBuilder();
        Client.World.GetBlockEntity(Target)?.GetBlockInfo(Client.Player, text);
        var help = Client.World.GetBlock(Target)?.GetPlacedBlockInteractionHelp(Client.World, Selection(0), Client.Player);
        foreach (WorldInteraction interaction in help ?? [])
            text.AppendLine($"{interaction.MouseButton} click: {Lang.Get(interaction.ActionLangCode)}"
                + string.Concat(interaction.Itemstacks?.Select(s => " [" + s.Collectible.Code + "]") ?? []));
        return text.ToString();
    }

    /// <summary>The meshes the client's block entity adds when the target is drawn.</summary>
    public List<MeshData> Draw()
    {
        var pool = new MeshPool();
        Client.World.GetBlockEntity(Target)?.OnTesselation(pool, Client);
        return pool;
    }

    public Cuboidf[] Boxes() => Client.World.GetBlock(Target)?.GetSelectionBoxes(Client.World, Target) ?? [];

    public void Dispose()
    {
        foreach (GameSide side in Sides) side.Dispose();
    }

    private BlockSelection Selection(int index) => new() { Position = Target, SelectionBoxIndex = index };

    private class MeshPool : List<MeshData>, ITerrainMeshPool
    {
        public void AddMeshData(MeshData data) => Add(data);
    }
}

public class GameSide : ICoreAPI, IModLoader, ILogger
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { IncludeFields = true };

    public readonly Game Game;
    public readonly GameWorld World;
    public readonly Player Player;
    private readonly Dictionary<string, Type> blockClasses = new(), blockEntityClasses = new(), itemClasses = new();
    private List<ModSystem> systems = new();

    internal GameSide(Game game, EnumAppSide side)
    {
        Game = game;
        Side = side;
        World = new GameWorld(this);
        Player = side == EnumAppSide.Server ? new ServerPlayer(this) : new Player(this);
    }

    public EnumAppSide Side { get; }
    IWorldAccessor ICoreAPI.World => World;
    public ILogger Logger => this;
    public IModLoader ModLoader => this;

    public void RegisterBlockClass(string className, Type blockType) => blockClasses[className] = blockType;
    public void RegisterBlockEntityClass(string className, Type blockentityType) => blockEntityClasses[className] = blockentityType;
    public void RegisterItemClass(string className, Type itemType) => itemClasses[className] = itemType;

    public bool IsModEnabled(string modID) => Game.IsModEnabled(modID);
    public T GetModSystem<T>() where T : ModSystem => systems.OfType<T>().FirstOrDefault();

    public void Notification(string format, params object[] args) => Log("Notification", format, args);
    public void Warning(string format, params object[] args) => Log("Warning", format, args);
    public void Error(string format, params object[] args) => Log("Error", format, args);
    private void Log(string level, string format, object[] args) => Game.Show($"[{Side} {level}] {string.Format(format, args)}");

    internal static T ReadJson<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions);

    internal BlockEntity CreateBlockEntity(string className) => (BlockEntity)Activator.CreateInstance(blockEntityClasses[className]);

    /// <summary>The mod systems in ExecuteOrder: StartPre, Start, then the assets, then AssetsFinalize.</summary>
    internal void Start(Assembly[] assemblies)
    {
        // Every non-abstract ModSystem in the assemblies starts on both sides. The game's
        // ShouldLoad, AssetsLoaded and side-specific starts have no part in this host.
        systems = assemblies.SelectMany(a => a.GetTypes())
            .Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract)
            .Select(t => (ModSystem)Activator.CreateInstance(t))
            .OrderBy(s => s.ExecuteOrder()).ToList();
        systems.ForEach(s => s.StartPre(this));
        systems.ForEach(s => s.Start(this));

        // The game's own things the mod asks for.
        World.Add(new Item { Code = new AssetLocation("game:flaxtwine") });
        World.Add(new Item { Code = new AssetLocation("game:flaxfibers") });
        World.Add(new Block { Code = new AssetLocation("game:linen-normal-down") });
        foreach (string folder in Directory.GetDirectories(Path.Combine(Game.ModFolder, "assets")))
        {
            string domain = Path.GetFileName(folder);
            foreach (string file in Files(folder, "lang", "en.json"))
                foreach (var (key, text) in ReadJson<Dictionary<string, string>>(file)) Lang.Entries[domain + ":" + key] = text;
            foreach (string file in Files(folder, "blocktypes")) World.Add(Create<Block>(file, domain, blockClasses));
            foreach (string file in Files(folder, "itemtypes")) World.Add(Create<Item>(file, domain, itemClasses));
        }
        systems.ForEach(s => s.AssetsFinalize(this));
    }

    internal void Dispose() => systems.ForEach(s => s.Dispose());

    private static string[] Files(string folder, string kind, string pattern = "*.json")
        => Directory.Exists(Path.Combine(folder, kind)) ? Directory.GetFiles(Path.Combine(folder, kind), pattern) : [];

    /// <summary>A block or item of the asset file, of its registered class if it names one.</summary>
    private static T Create<T>(string file, string domain, Dictionary<string, Type> classes) where T : CollectibleObject, new()
    {
        var json = ReadJson<JsonObject>(file);
        string className = (string)json["class"];
        // Each asset file gives one collectible, with its code as written. The game expands
        // variant groups into many codes and reads far more properties.
        T obj = className == null ? new T() : (T)Activator.CreateInstance(classes[className]);
        obj.Code = new AssetLocation(domain, (string)json["code"]);
        obj.Durability = (int?)json["durability"] ?? 0;
        obj.MaxStackSize = (int?)json["maxstacksize"] ?? 64;
        if (obj is Block block) block.EntityClass = (string)json["entityClass"];
        return obj;
    }
}

public class ClientSide : GameSide, ICoreClientAPI, ITesselatorAPI
{
    internal ClientSide(Game game) : base(game, EnumAppSide.Client) { }

    IClientWorldAccessor ICoreClientAPI.World => World;
    public ITesselatorAPI Tesselator => this;

    public void TriggerIngameError(object sender, string errorCode, string text) => Game.Show($"error {errorCode}: {text}");

    /// <summary>The corners of the shape's cuboids.</summary>
    public void TesselateShape(CollectibleObject collObj, Shape shape, out MeshData modeldata)
    {
        // Only the corners of each element's box are made, from and to divided by 16. Unlike the
        // game, element rotations, faces and texture coordinates play no part.
        modeldata = new MeshData
        {
            Name = string.Join("+", shape.Elements.Select(e => e.Name)),
            Xyz = shape.Elements.SelectMany(e => MeshData.Box(e.Name, new Cuboidf(e.From[0] / 16, e.From[1] / 16,
                e.From[2] / 16, e.To[0] / 16, e.To[1] / 16, e.To[2] / 16)).Xyz).ToArray()
        };
    }
}

/// <summary>A side's world; it also serves as its block accessor.</summary>
public class GameWorld : IClientWorldAccessor, IBlockAccessor
{
    /// <summary>The stacks dropped as item entities.</summary>
    public readonly List<ItemStack> Drops = new();
    internal readonly Dictionary<AssetLocation, CollectibleObject> Collectibles = new();
    private readonly Dictionary<BlockPos, Block> blocks = new();
    private readonly Dictionary<BlockPos, BlockEntity> blockEntities = new();
    private readonly GameSide side;

    internal GameWorld(GameSide side) => this.side = side;

    public long ElapsedMilliseconds => side.Game.Clock;
    public Random Rand { get; set; } = new();
    public IBlockAccessor BlockAccessor => this;

    internal void Add(CollectibleObject collectible)
    {
        collectible.api = side;
        Collectibles[collectible.Code] = collectible;
    }

    public Item GetItem(AssetLocation itemCode) => Collectibles.GetValueOrDefault(itemCode) as Item;
    public Block GetBlock(AssetLocation blockCode) => Collectibles.GetValueOrDefault(blockCode) as Block;
    /// <summary>
    /// Gives null where no block is set; the game's block accessor gives the air block there
    /// instead.
    /// </summary>
    public Block GetBlock(BlockPos pos) => blocks.GetValueOrDefault(pos);
    public BlockEntity GetBlockEntity(BlockPos position) => blockEntities.GetValueOrDefault(position);

    /// <summary>Sets the block with its block entity, or with null removes it; the server's change reaches the client.</summary>
    public void SetBlock(Block block, BlockPos pos)
    {
        blocks.Remove(pos);
        blockEntities.Remove(pos);
        if (block != null) blocks[pos] = block;
        if (block?.EntityClass != null)
        {
            BlockEntity blockEntity = side.CreateBlockEntity(block.EntityClass);
            (blockEntity.Api, blockEntity.Pos, blockEntity.Block) = (side, pos, block);
            blockEntities[pos] = blockEntity;
        }
        GameWorld client = side.Game.Client.World;
        // The client's copy changes within this call, not later by network packet as in the game.
        if (side.Side == EnumAppSide.Server) client.SetBlock(block == null ? null : client.GetBlock(block.Code), pos);
    }

    /// <summary>The server block entity's tree goes to the client's copy, as the game sends it.</summary>
    internal void SendToClient(BlockEntity blockEntity)
    {
        if (side.Side != EnumAppSide.Server || side.Game.Client.World.GetBlockEntity(blockEntity.Pos) is not { } copy) return;
        var tree = new TreeAttribute();
        blockEntity.ToTreeAttributes(tree);
        copy.FromTreeAttributes(tree, copy.Api.World);
    }

    public void SpawnItemEntity(ItemStack itemstack, Vec3d position)
    {
        Drops.Add(itemstack);
        side.Game.Show($"dropped {itemstack} at {position}");
    }

    /// <summary>
    /// Range, pitch randomizing and dualCallByPlayer are ignored; the call only adds a shown line.
    /// </summary>
    public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null,
        bool randomizePitch = true, float range = 32, float volume = 1)
        => side.Game.Show($"sound {location} at {new Vec3d(posx, posy, posz)}, volume {volume}");

    public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null,
        bool randomizePitch = true, float range = 32, float volume = 1)
        => PlaySoundAt(location, atEntity.Pos.X, atEntity.Pos.Y, atEntity.Pos.Z, dualCallByPlayer, randomizePitch, range, volume);

    public ILoadedSound LoadSound(SoundParams param) => new LoadedSound(side.Game, param);

    private class LoadedSound(Game game, SoundParams param) : ILoadedSound
    {
        public void Start() => game.Show($"sound {param.Location} starts, volume {param.Volume}");
        public void Stop() => game.Show($"sound {param.Location} stops");
        public void Dispose() { }
    }
}

/// <summary>The player on one side; both sides' players share the inventory and the position.</summary>
public class Player : IPlayer
{
    protected readonly Game game;

    internal Player(GameSide side)
    {
        game = side.Game;
        Entity = new EntityPlayer { Api = side, Player = this, Pos = game.PlayerPos, LeftHandItemSlot = game.Inventory.LeftHand };
    }

    public EntityPlayer Entity { get; }
    public IPlayerInventoryManager InventoryManager => game.Inventory;
}

public class ServerPlayer : Player, IServerPlayer
{
    internal ServerPlayer(GameSide side) : base(side) { }

    /// <summary>
    /// groupId and chatType are ignored; every message becomes one chat line.
    /// </summary>
    public void SendMessage(int groupId, string message, EnumChatType chatType) => game.Show("chat: " + message);
    public void SendIngameError(string code, string message) => game.Show($"error {code}: {message}");
}

public class PlayerInventory : IPlayerInventoryManager
{
    public readonly SlotList Hotbar = new(10), Backpack = new(8);
    public readonly ItemSlot LeftHand = new();

    /// <summary>
    /// Always the first hotbar slot; the game's active slot follows the player's hotbar selection.
    /// </summary>
    public ItemSlot ActiveHotbarSlot => Hotbar[0];

    public IInventory GetOwnInventory(string className) => className switch
    {
        GlobalConstants.hotBarInvClassName => Hotbar,
        GlobalConstants.backpackInvClassName => Backpack,
        _ => null
    };

    /// <summary>Fills stacks of the same thing first, then empty slots, hotbar before backpack; true when all of it fit.</summary>
    public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
    {
        foreach (ItemSlot slot in Hotbar.Concat(Backpack).OrderBy(s => s.Empty))
        {
            if (!slot.Empty && slot.Itemstack.Collectible.Code != itemstack.Collectible.Code) continue;
            slot.Itemstack ??= new ItemStack(itemstack.Collectible, 0);
            int moved = Math.Min(itemstack.StackSize, itemstack.Collectible.MaxStackSize - slot.Itemstack.StackSize);
            slot.Itemstack.StackSize += moved;
            if ((itemstack.StackSize -= moved) == 0) return true;
        }
        return false;
    }
}

public class SlotList(int count) : List<ItemSlot>(Enumerable.Range(0, count).Select(_ => new ItemSlot())), IInventory;
