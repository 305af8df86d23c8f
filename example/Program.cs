// The game's part: starts the stand-in game with the mod (with --xskills also the XLib/xSkills stand-in)
// and plays one player's actions, one a line from standard input, printing what the game shows.
using System;
using System.Linq;
using System.Reflection;
using Vintagestory.API;
using Vintagestory.API.Common;
using WeaversCraft;
using XLib.XLeveling;

bool xskills = args.Contains("--xskills");
// With --xskills the XLeveling assembly joins the mod's, so its mod systems are started on both
// sides as well.
Assembly[] assemblies = xskills
    ? [typeof(WeaversCraftMod).Assembly, typeof(XLeveling).Assembly]
    : [typeof(WeaversCraftMod).Assembly];
// The names are the mod ids that IsModEnabled answers true for, and the asset files are read from
// the running program's folder.
using var game = new Game(AppContext.BaseDirectory, xskills ? ["weaverscraft", "xlibfork", "xskillsfork"] : ["weaverscraft"], assemblies);
// A part's index here is the selection box index that use passes on, and boxes labels its lines in
// the same order.
string[] parts = ["frame", "treadle", "shuttle", "beater", "beam"];
// Counts the Game.Shown lines already printed, so Print writes only the lines added since.
int shown = 0;

// Each side should resolve the mod's codes to the mod's classes; a code that is not found prints
// an empty class name.
foreach (GameSide side in new[] { game.Server, game.Client })
    Console.WriteLine($"{side.Side}: loom is {side.World.GetBlock(new AssetLocation("weaverscraft:loom"))?.GetType().Name}, "
        + $"spindle is {side.World.GetItem(new AssetLocation("weaverscraft:dropspindle"))?.GetType().Name}");
Print();

// One action a line, its words split on spaces, until input ends; blank lines and lines starting
// with # are skipped.
while (Console.ReadLine() is string line)
{
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0 || w[0].StartsWith('#')) continue;
    // When input comes from a file or pipe, the action is echoed so the transcript shows it before
    // its results.
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    // Only the exceptions that bad input gives are caught: a missing word, a bad number, an
    // unknown name or code. Any other exception ends the program.
    try
    {
        Act(w);
    }
    catch (Exception e) when (e is IndexOutOfRangeException or FormatException or ArgumentException or System.Collections.Generic.KeyNotFoundException)
    {
        Console.WriteLine("  ? " + e.Message + " (actions: hold, give, place, use, wait, spin, break, info, draw, boxes, learn, skill, inv)");
    }
    // Print also runs after a failed action, so lines the game showed before the exception still
    // appear.
    Print();
}

void Act(string[] w)
{
    switch (w[0])
    {
        // hold replaces whatever the active hotbar slot held; give goes to the offhand, to the
        // first empty backpack slot, or through TryGiveItemstack.
        case "hold": game.Inventory.ActiveHotbarSlot.Itemstack = Stack(w); break;
        case "give" when w.Length > 3 && w[3] == "offhand": game.Inventory.LeftHand.Itemstack = Stack(w); break;
        case "give" when w.Length > 3 && w[3] == "backpack": game.Inventory.Backpack.First(s => s.Empty).Itemstack = Stack(w); break;
        case "give": game.Inventory.TryGiveItemstack(Stack(w)); break;
        case "place": game.Place("weaverscraft:loom", w[1]); break;
        case "use": game.Use(Part(w[1])); break;
        case "wait": game.Wait(float.Parse(w[1])); break;
        // spin seconds [cancel]: with cancel, a use still going at the end is cancelled rather
        // than stopped.
        case "spin": game.HoldUse(float.Parse(w[1]), w.Length > 2 && w[2] == "cancel"); break;
        case "break": game.Break(); break;
        case "info": Console.Write(game.Info()); break;
        case "draw":
            foreach (var mesh in game.Draw()) Console.WriteLine($"  {mesh.Name,-10} {mesh.Bounds()}");
            break;
        case "boxes":
            var boxes = game.Boxes();
            for (int i = 0; i < boxes.Length; i++) Console.WriteLine($"  {(i < parts.Length ? parts[i] : "block"),-8} {boxes[i]}");
            break;
        case "learn":
            foreach (GameSide side in new[] { game.Server, game.Client })
            {
                PlayerSkill skill = Weaving(side);
                // The tier is set on both sides, because each side keeps its own skill set.
                skill[skill.Skill.Abilities.FindIndex(a => a.Name == w[1])].Tier = int.Parse(w[2]);
            }
            break;
        case "skill":
            PlayerSkill weaving = Weaving(game.Server);
            Console.WriteLine($"  {weaving.Skill.DisplayName} ({weaving.Skill.Group}): level {weaving.Level}, experience {weaving.Experience}");
            foreach (var ability in weaving.PlayerAbilities) Console.WriteLine($"  {ability.Ability.DisplayName}: tier {ability.Tier}/{ability.Ability.MaxTier}");
            break;
        case "inv":
            foreach (var (name, slots) in new (string, System.Collections.Generic.IEnumerable<ItemSlot>)[] { ("hotbar", game.Inventory.Hotbar), ("backpack", game.Inventory.Backpack), ("offhand", [game.Inventory.LeftHand]) })
                Console.WriteLine($"  {name}: " + string.Join(", ", slots.Select((s, i) => s.Empty ? null
                    : $"[{i}] {s.Itemstack}" + (s.Itemstack.Collectible.Durability > 0 ? $" ({s.Itemstack.Attributes.GetInt("durability", s.Itemstack.Collectible.Durability)}/{s.Itemstack.Collectible.Durability})" : "")).Where(s => s != null)));
            break;
        default: throw new ArgumentException("unknown action " + w[0]);
    }
}

// Only dropspindle is taken from the mod's domain; give flaxfibers 4, for example, asks for 4 of
// game:flaxfibers.
ItemStack Stack(string[] w) => game.Stack((w[1] == "dropspindle" ? "weaverscraft:" : "game:") + w[1], w.Length > 2 ? int.Parse(w[2]) : 1);

// For example, shuttle gives 2; an unknown name throws, listing the valid names.
int Part(string name) => Array.IndexOf(parts, name) is int i and >= 0 ? i : throw new ArgumentException("parts: " + string.Join(", ", parts));

// A null from the XLeveling instance or from the skill lookup ends in the ArgumentException.
PlayerSkill Weaving(GameSide side) => XLeveling.Instance(side)?.IXLevelingAPI.GetPlayerSkillSet(side.Player).FindSkill(XLibWeavingSkills.SkillName)
    ?? throw new ArgumentException("the weaving skill needs --xskills");

void Print()
{
    // Moves shown past each line it prints, so each line prints once.
    for (; shown < game.Shown.Count; shown++) Console.WriteLine("  " + game.Shown[shown]);
}
