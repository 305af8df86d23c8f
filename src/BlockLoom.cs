/*
 * Block class of the loom. It hands selection boxes and clicks over to BlockEntityLoom and sets
 * the entity's facing from where the player stands when placing. It loads and caches the per-part
 * meshes that the entity assembles in OnTesselation. Its interaction help names the current phase,
 * in the same priority order OnInteract uses.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace WeaversCraft
{
    public class BlockLoom : Block
    {
        /// <summary>
        /// Built on the first GetPartMeshes call and kept for the life of this block instance.
        /// </summary>
        private Dictionary<string, MeshData> partMeshes;
        private ItemStack[] twineStacks;

        private static readonly string[] PartNames =
        {
            "frame", "warp1", "warp2", "warp3", "warp4",
            "heddle", "treadle", "shuttle", "beater", "cloth", "clothroll"
        };

        public Dictionary<string, MeshData> GetPartMeshes(ICoreClientAPI capi)
        {
            // Once built, the dictionary is reused; shapes that were missing are never retried.
            if (partMeshes != null) return partMeshes;

            partMeshes = new Dictionary<string, MeshData>();
            foreach (string name in PartNames)
            {
                // Each part loads from shapes/block/loom/<name>.json in the weaverscraft domain.
                AssetLocation loc = new AssetLocation("weaverscraft", "shapes/block/loom/" + name + ".json");
                Shape shape = Shape.TryGet(capi, loc);
                if (shape == null)
                {
                    capi.Logger.Error("[weaverscraft] Missing loom shape {0}", loc);
                    continue;
                }

                // Tesselated with this block's textures.
                capi.Tesselator.TesselateShape(this, shape, out MeshData mesh);
                partMeshes[name] = mesh;
            }
            return partMeshes;
        }

        // Le métier se place suivant le joueur, comme un établi : côté opposé, aligné
        // sur le plus grand des deux axes.
        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer,
            ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            if (!base.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode)) return false;

            var be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityLoom;
            if (be != null && byPlayer?.Entity != null)
            {
                // Offsets from the block centre to the player. The larger axis picks the facing,
                // and a tie goes to Z. Example: dx 2, dz −0.5 gives facing 3; dz 1, dx 0.3 gives
                // 2.
                double dx = byPlayer.Entity.Pos.X - (blockSel.Position.X + 0.5);
                double dz = byPlayer.Entity.Pos.Z - (blockSel.Position.Z + 0.5);
                int facing;
                if (System.Math.Abs(dx) > System.Math.Abs(dz))
                    facing = dx > 0 ? 3 : 1;
                else
                    facing = dz > 0 ? 2 : 0;
                be.SetFacing(facing);
            }
            return true;
        }

        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            // Falls back to the block's own boxes when the entity is absent.
            if (blockAccessor.GetBlockEntity(pos) is BlockEntityLoom be)
                return be.GetSelectionBoxes();
            return base.GetSelectionBoxes(blockAccessor, pos);
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer,
            BlockSelection blockSel)
        {
            // Without the entity, the click gets the base behaviour.
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityLoom be)
                return be.OnInteract(byPlayer, blockSel);
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        // L'aide affichée change avec l'état : c'est elle qui annonce la phase en cours.
        public override WorldInteraction[] GetPlacedBlockInteractionHelp(
            IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            if (!(world.BlockAccessor.GetBlockEntity(selection.Position) is BlockEntityLoom be))
                return base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);

            // Built lazily on first use; an empty array if the twine item cannot be found.
            if (twineStacks == null)
            {
                Item twine = world.GetItem(new AssetLocation("game:flaxtwine"));
                twineStacks = twine == null ? new ItemStack[0] : new[] { new ItemStack(twine, 1) };
            }

            string action;
            ItemStack[] stacks = null;

            // Same priority as OnInteract: finished, then warp, then Step.
            if (be.IsFinished) action = "weaverscraft:loomhelp-take";
            else if (be.Warp < BlockEntityLoom.WarpNeeded)
            {
                action = "weaverscraft:loomhelp-warp";
                stacks = twineStacks;
            }
            else if (be.Step == 0) action = "weaverscraft:loomhelp-treadle";
            else if (be.Step == 1) action = "weaverscraft:loomhelp-shuttle";
            else action = "weaverscraft:loomhelp-beat";

            WorldInteraction help = new WorldInteraction
            {
                ActionLangCode = action,
                MouseButton = EnumMouseButton.Right,
                Itemstacks = stacks
            };
            // The loom's help comes first, followed by the base help.
            return new[] { help }.Append(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer));
        }
    }
}
