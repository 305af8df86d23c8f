/*
 * Registers the loom block, its block entity and the spindle item under the class names the asset
 * files refer to.
 */
using Vintagestory.API.Common;

namespace WeaversCraft
{
    public class WeaversCraftMod : ModSystem
    {
        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockClass("weaverscraft.BlockLoom", typeof(BlockLoom));
            api.RegisterBlockEntityClass("weaverscraft.Loom", typeof(BlockEntityLoom));
            api.RegisterItemClass("weaverscraft.ItemDropSpindle", typeof(ItemDropSpindle));
        }
    }
}
