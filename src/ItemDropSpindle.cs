/*
 * A held item that turns flax fibers into twine. A right-click with at least four fibers in the
 * left hand, hotbar or backpack starts a timed use whose length comes from the player's skill
 * multiplier. On a long enough hold, the server takes the fibers, gives one or two twine, wears
 * the spindle and adds experience. The client plays a local looping sound during use, while the
 * server plays a positional one.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace WeaversCraft
{
    // Tenu, le fuseau file les fibres ; au lâcher, la fibre est devenue du fil,
    // donné au joueur ou jeté à terre si l'inventaire est plein.
    public class ItemDropSpindle : Item
    {
        /// <summary>
        /// Base spin duration in seconds, before the skill multiplier.
        /// </summary>
        private const float SpinTime = 2.5f;
        /// <summary>
        /// Fibers taken per spin; a slot must hold at least this many to count.
        /// </summary>
        private const int FibersPerTwine = 4;
        private const float SpinLift = 0.55f;
        private const float SpinSink = 0.12f;
        private const float LiftTime = 0.30f;
        private const float SpinVolume = 0.4f;
        private static readonly AssetLocation SpinSoundLoc = new AssetLocation("game:sounds/effect/ropestretch");

        /// <summary>
        /// −1 when no spin is running; set on the client at the start of a spin.
        /// </summary>
        private long spinStartMs = -1;
        private ILoadedSound spinSound;

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity,
            BlockSelection blockSel, EntitySelection entitySel, bool firstEvent,
            ref EnumHandHandling handling)
        {
            // Only the first event starts a spin. Without fibers, the client shows an error and
            // handling stays untouched.
            if (!firstEvent) return;
            if (FindFibers(byEntity) == null)
            {
                (api as ICoreClientAPI)?.TriggerIngameError(this, "nofibers",
                    Lang.Get("weaverscraft:spindle-nofibers", FibersPerTwine));
                return;
            }

            // PreventDefault starts the held use, so Step, Stop and Cancel follow.
            handling = EnumHandHandling.PreventDefault;
            if (api.Side == EnumAppSide.Client)
            {
                spinStartMs = api.World.ElapsedMilliseconds;
                StartSpinSound();
                return;
            }
            // The server passes the player as the dual-call player, so the one spinning hears only
            // the client's own looping sound.
            api.World.PlaySoundAt(SpinSoundLoc, byEntity, (byEntity as EntityPlayer)?.Player,
                true, 16, SpinVolume);
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot,
            EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            // The use runs until the spin time passes, for example 2.5 × 0.8 = 2.0 s with a 0.8
            // multiplier.
            return secondsUsed < SpinTimeFor(byEntity);
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection blockSel, EntitySelection entitySel)
        {
            spinStartMs = -1;
            StopSpinSound();
            // Allows 0.1 s of slack: a release at 2.42 s still counts against 2.5 s. Only the
            // server produces twine.
            if (api.Side != EnumAppSide.Server || secondsUsed < SpinTimeFor(byEntity) - 0.1f) return;

            IPlayer player = (byEntity as EntityPlayer)?.Player;
            // Fibers are searched again, because the inventory may have changed during the hold.
            ItemSlot fibers = FindFibers(byEntity);
            Item twine = api.World.GetItem(new AssetLocation("game:flaxtwine"));
            if (fibers == null || twine == null) return;

            // FindFibers only returns slots with at least FibersPerTwine, so this takes a full
            // batch.
            fibers.TakeOut(FibersPerTwine);
            fibers.MarkDirty();

            ItemStack spun = new ItemStack(twine, WeavingSkills.For(api).RollExtraTwine(player) ? 2 : 1);
            if (!byEntity.TryGiveItemStack(spun))
                api.World.SpawnItemEntity(spun, byEntity.Pos.XYZ.Add(0, 0.5, 0));

            api.World.PlaySoundAt(new AssetLocation("game:sounds/block/cloth"),
                byEntity, null, true, 16, 0.6f);
            // Each spin costs one durability.
            DamageItem(api.World, byEntity, slot, 1);
            WeavingSkills.For(api).AddExperience(player, WeavingSkills.ExpSpinTwine);
        }

        /// <summary>
        /// Cancelling clears the spin without using fibers or giving twine.
        /// </summary>
        public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason)
        {
            spinStartMs = -1;
            StopSpinSound();
            return true;
        }

        // Son relatif au joueur local, pour qu'il suive le fuseau tenu.
        private void StartSpinSound()
        {
            if (!(api is ICoreClientAPI capi)) return;
            // Stops any sound already playing, so only one loop runs at a time.
            StopSpinSound();
            spinSound = capi.World.LoadSound(new SoundParams
            {
                Location = SpinSoundLoc,
                RelativePosition = true,
                Position = new Vec3f(),
                Volume = SpinVolume,
                Range = 16,
                DisposeOnFinish = false
            });
            spinSound?.Start();
        }

        private void StopSpinSound()
        {
            // The sound is disposed by hand because it was loaded with DisposeOnFinish false.
            if (spinSound == null) return;
            spinSound.Stop();
            spinSound.Dispose();
            spinSound = null;
        }

        /// <summary>
        /// Uses the entity's Api, so each side applies its own skill multiplier.
        /// </summary>
        private static float SpinTimeFor(EntityAgent byEntity)
        {
            return SpinTime * WeavingSkills.For(byEntity.Api)
                .SpinTimeMultiplier((byEntity as EntityPlayer)?.Player);
        }

        /// <summary>
        /// Searches the left hand, then the hotbar, then the backpack, and returns the first slot
        /// with at least four fibers. Fibers split across slots with fewer than four each are not
        /// combined.
        /// </summary>
        private ItemSlot FindFibers(EntityAgent byEntity)
        {
            if (IsFibers(byEntity.LeftHandItemSlot)) return byEntity.LeftHandItemSlot;

            IPlayer player = (byEntity as EntityPlayer)?.Player;
            if (player == null) return null;

            foreach (string name in new[] { GlobalConstants.hotBarInvClassName, GlobalConstants.backpackInvClassName })
            {
                IInventory inv = player.InventoryManager.GetOwnInventory(name);
                if (inv == null) continue;
                foreach (ItemSlot slot in inv)
                {
                    if (IsFibers(slot)) return slot;
                }
            }
            return null;
        }

        private static bool IsFibers(ItemSlot slot)
        {
            AssetLocation code = slot?.Itemstack?.Collectible?.Code;
            return code != null && code.Domain == "game" && code.Path == "flaxfibers"
                && slot.Itemstack.StackSize >= FibersPerTwine;
        }
    }
}
