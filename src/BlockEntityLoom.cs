/*
 * Runs a loom block as a server-side state machine. Twine is first added as warp until four
 * threads are strung. After that, each click on a moving part is checked against Step (treadle,
 * then shuttle, then beater) and either advances the weave or tangles it. The saved fields drive
 * both the interaction logic and the client mesh, which OnTesselation rebuilds from the part
 * meshes BlockLoom supplies. Skill rolls and experience go through WeavingSkills.For. OnInteract
 * dispatches on SelectionBoxIndex, so the boxes from GetSelectionBoxes must keep the Part* index
 * order.
 */
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace WeaversCraft
{
    public class BlockEntityLoom : BlockEntity
    {
        /// <summary>
        /// Number of twine threads strung before weaving can start.
        /// </summary>
        public const int WarpNeeded = 4;
        /// <summary>
        /// Rows at which IsFinished turns true and the next click takes the linen.
        /// </summary>
        public const int RowsNeeded = 6;

        // Indices des boîtes de sélection, dans l'ordre de GetSelectionBoxes.
        public const int PartFrame = 0;
        public const int PartTreadle = 1;
        public const int PartShuttle = 2;
        public const int PartBeater = 3;
        public const int PartBreastBeam = 4;

        // Positions des pièces (en pixels, repère du cadre).
        private const float ClothStartZ = 3f;
        /// <summary>
        /// The cloth grows from ClothStartZ by this many pixels as Rows goes from 0 to RowsNeeded.
        /// </summary>
        private const float ClothFullLength = 4.25f;
        /// <summary>
        /// Beater position at rest; the beaten offset drawn in OnTesselation is FellZ minus this
        /// value.
        /// </summary>
        private const float BeaterRestZ = 7.5f;
        /// <summary>
        /// Vertical pixel offset given with opposite signs to the two heddle copies.
        /// </summary>
        private const float HeddleShift = 1.25f;
        /// <summary>
        /// Z offset of the second heddle copy.
        /// </summary>
        private const float HeddleBOffsetZ = 1.2f;
        /// <summary>
        /// X offset of the second treadle copy.
        /// </summary>
        private const float TreadleROffsetX = 5.5f;
        private const float TreadleDrop = 0.6f;
        /// <summary>
        /// X offset of the shuttle mesh when it sits on the right.
        /// </summary>
        private const float ShuttleROffsetX = 13.25f;

        // État (persisté).
        public int Warp;
        public int Rows;
        public int Step;        // 0 = lancer le treadle, 1 = lancer la navette, 2 = taper
        public bool ShedB;
        public bool ShuttleRight;
        public bool Beaten;
        public int Facing;      // 0..3 : coté de la rangée de treadles et de la navette
        public int Streak;      // rangées frappées d'affilée ; seuils : pick and pick, rhythme

        /// <summary>
        /// Streak thresholds for RhythmLevel 2 and 3.
        /// </summary>
        public const int RhythmStreak2 = 2;
        public const int RhythmStreak3 = 5;
        /// <summary>
        /// A pause longer than this between clicks drops the streak.
        /// </summary>
        private const long RhythmTimeoutMs = 15000;

        /// <summary>
        /// Not saved in the tree attributes, so it is zero after each load. The first click then
        /// compares the current time against zero.
        /// </summary>
        private long lastActionMs;

        /// <summary>
        /// Example: Streak 0 or 1 gives level 1, Streak 2 to 4 gives level 2, and Streak 5 or more
        /// gives level 3.
        /// </summary>
        public int RhythmLevel => Streak >= RhythmStreak3 ? 3 : Streak >= RhythmStreak2 ? 2 : 1;
        public bool IsFinished => Rows >= RowsNeeded;

        /// <summary>
        /// A quarter turn per Facing step, used to rotate every part mesh.
        /// </summary>
        private float AngleRad => Facing * GameMath.PIHALF;

        // Z (repère Blockbench du cadre) où est 'tombé' le cloth en cours, tiré par le battant.
        private float FellZ => ClothStartZ + ClothFullLength * Rows / RowsNeeded;

        /// <summary>
        /// Called by BlockLoom.TryPlaceBlock just after placement. MarkDirty(true) makes the client
        /// redraw with the new rotation.
        /// </summary>
        public void SetFacing(int facing)
        {
            Facing = facing;
            MarkDirty(true);
        }

        public bool OnInteract(IPlayer byPlayer, BlockSelection blockSel)
        {
            // Only the server changes state. The client returns true so the click counts as
            // handled, and the new state reaches it through MarkDirty.
            if (Api.Side != EnumAppSide.Server) return true;

            long now = Api.World.ElapsedMilliseconds;
            // The timeout is checked before this click counts. The player is warned only if the
            // streak had reached rhythm level 2.
            if (Streak > 0 && now - lastActionMs > RhythmTimeoutMs)
            {
                if (Streak >= RhythmStreak2) Notify(byPlayer, "loom-rhythmlost");
                Streak = 0;
            }
            // Updated on every click, including warp and finished clicks.
            lastActionMs = now;

            ItemSlot held = byPlayer.InventoryManager.ActiveHotbarSlot;

            // On a finished loom, any click takes the linen, whatever part is aimed at or item is
            // held.
            if (IsFinished)
            {
                TakeLinen(byPlayer);
                return true;
            }

            if (Warp < WarpNeeded)
            {
                if (IsTwine(held.Itemstack))
                {
                    // A successful warp-saver roll keeps the twine, but Warp still goes up.
                    if (!WeavingSkills.For(Api).RollWarpSaver(byPlayer))
                    {
                        held.TakeOut(1);
                        held.MarkDirty();
                    }
                    Warp++;
                    Sound("game:sounds/block/cloth", byPlayer, 0.35f);
                    MarkDirty(true);
                }
                else
                {
                    // The argument is the number of threads still missing, for example 3 when Warp
                    // is 1.
                    Error(byPlayer, "needwarp", WarpNeeded - Warp);
                }
                return true;
            }

            // Une fois les fils en place, tout passe par les pièces en mouvement ; le
            // rebord du bâti et les vrais montants du cadre ne font rien.
            int part = blockSel.SelectionBoxIndex;
            if (part == PartFrame || part == PartBreastBeam) return true;

            switch (Step)
            {
                case 0: // treadle : choisit la nappe de fils qui monte.
                    // Flipping ShedB makes successive rows alternate sheds. Clearing Beaten sends
                    // the beater back to rest.
                    if (part == PartTreadle)
                    {
                        ShedB = !ShedB;
                        Beaten = false;
                        Step = 1;
                        Sound("game:sounds/effect/woodswitch", byPlayer, 0.7f);
                    }
                    else Tangle(byPlayer, part == PartShuttle ? "tangle-shedclosed" : "tangle-nothingtobeat");
                    break;

                case 1: // navette : passe le fil de trame dans la nappe ouverte.
                    if (part == PartShuttle)
                    {
                        ShuttleRight = !ShuttleRight;
                        Step = 2;
                        Sound("game:sounds/effect/swoosh", byPlayer, 0.8f);
                    }
                    else if (part == PartTreadle)
                    {
                        // Clicking the treadle again closes the shed without penalty. ShedB stays
                        // flipped until the next treadle click.
                        Step = 0;
                        Sound("game:sounds/effect/woodswitch", byPlayer, 0.5f);
                    }
                    else Tangle(byPlayer, "tangle-nothingtobeat");
                    break;

                case 2: // battant : frappe le fil de trame d'un coup, parfois deux.
                    if (part == PartBeater)
                    {
                        // Captured before Streak++ so a crossing into a higher level can be
                        // announced. Each beat weaves RhythmLevel rows, plus one on a double-row
                        // roll, clamped to the rows left. Example: Rows 5, level 2 and a double
                        // roll give 3, clamped to 1, so Rows ends at 6.
                        int levelBefore = RhythmLevel;
                        int woven = RhythmLevel;
                        if (WeavingSkills.For(Api).RollDoubleRow(byPlayer)) woven++;
                        woven = System.Math.Min(woven, RowsNeeded - Rows);
                        Rows += woven;
                        Streak++;

                        // Keeps the beater drawn at FellZ until the next treadle click or tangle.
                        Beaten = true;
                        // Experience follows the rows actually woven after clamping.
                        WeavingSkills.For(Api).AddExperience(byPlayer, WeavingSkills.ExpWeaveRow * woven);
                        if (RhythmLevel > levelBefore) Notify(byPlayer, "loom-rhythm" + RhythmLevel);

                        Step = 0;
                        Sound("game:sounds/block/planks", byPlayer, 0.9f);
                        // Finishing gives extra experience on top of the row experience.
                        if (IsFinished)
                        {
                            Sound("game:sounds/block/cloth", byPlayer, 1.0f);
                            WeavingSkills.For(Api).AddExperience(byPlayer, WeavingSkills.ExpFinishBolt);
                            Notify(byPlayer, "loom-finished");
                        }
                    }
                    else Tangle(byPlayer, part == PartShuttle ? "tangle-doublepick" : "tangle-unbeaten");
                    break;
            }

            // Reached by every path once the warp is complete, tangles included.
            MarkDirty(true);
            return true;
        }

        /// <summary>
        /// Any wrong part sends the weave back to step 0. When there is a row to lose, a
        /// steady-hands roll keeps both the row and the streak. Otherwise one row is lost, never
        /// below zero, and the streak resets.
        /// </summary>
        private void Tangle(IPlayer byPlayer, string reason)
        {
            Step = 0;
            Beaten = false;
            if (Rows > 0 && WeavingSkills.For(Api).RollSteadyHands(byPlayer))
            {
                Sound("game:sounds/effect/roperip", byPlayer, 0.4f);
                Error(byPlayer, "steadyhands");
                return;
            }
            if (Rows > 0) Rows--;
            if (Streak >= RhythmStreak2) Notify(byPlayer, "loom-rhythmlost");
            Streak = 0;
            Sound("game:sounds/effect/clothrip", byPlayer, 0.6f);
            Error(byPlayer, reason);
        }

        /// <summary>
        /// Gives one linen, or two on an extra-bolt roll, dropped above the loom if the inventory
        /// refuses it. If the block lookup fails, no item is given but the loom still resets.
        /// </summary>
        private void TakeLinen(IPlayer byPlayer)
        {
            Block roll = Api.World.GetBlock(new AssetLocation("game:linen-normal-down"));
            if (roll != null)
            {
                ItemStack stack = new ItemStack(roll, WeavingSkills.For(Api).RollExtraBolt(byPlayer) ? 2 : 1);
                if (!byPlayer.InventoryManager.TryGiveItemstack(stack, true))
                    Api.World.SpawnItemEntity(stack, Pos.ToVec3d().Add(0.5, 1, 0.5));
            }
            Sound("game:sounds/effect/clothrip", byPlayer, 0.8f);
            ResetLoom();
        }

        /// <summary>
        /// Facing, ShuttleRight and Streak are kept, so a streak carries into the next bolt unless
        /// it times out.
        /// </summary>
        private void ResetLoom()
        {
            Warp = 0;
            Rows = 0;
            Step = 0;
            Beaten = false;
            ShedB = false;
            MarkDirty(true);
        }

        /// <summary>
        /// Matches only game:flaxtwine. The null-conditional chain returns false for an empty slot.
        /// </summary>
        private static bool IsTwine(ItemStack stack)
        {
            return stack?.Collectible?.Code != null
                && stack.Collectible.Code.Domain == "game"
                && stack.Collectible.Code.Path == "flaxtwine";
        }

        /// <summary>
        /// Plays at the loom's centre, 0.7 block up, with randomized pitch and a 16-block range.
        /// </summary>
        private void Sound(string loc, IPlayer byPlayer, float volume)
        {
            Api.World.PlaySoundAt(
                new AssetLocation(loc),
                Pos.X + 0.5, Pos.Y + 0.7, Pos.Z + 0.5,
                null, true, 16, volume);
        }

        /// <summary>
        /// Sends a chat notification to the info log group, only to server players. Lang keys get
        /// the weaverscraft: prefix.
        /// </summary>
        private void Notify(IPlayer byPlayer, string langCode)
        {
            (byPlayer as IServerPlayer)?.SendMessage(
                GlobalConstants.InfoLogChatGroup,
                Lang.Get("weaverscraft:" + langCode),
                EnumChatType.Notification);
        }

        /// <summary>
        /// The code is both the in-game error code and the suffix of the loomerror- lang key; args
        /// fill its placeholders.
        /// </summary>
        private void Error(IPlayer byPlayer, string code, params object[] args)
        {
            (byPlayer as IServerPlayer)?.SendIngameError(code, Lang.Get("weaverscraft:loomerror-" + code, args));
        }

        // La rupture du métier rend du travail qui lui a déjà coûté : il tombe au
        // lieu de disparaître avec le bloc.
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            base.OnBlockBroken(byPlayer);
            // Drops are spawned only on the server.
            if (Api.Side != EnumAppSide.Server) return;

            Vec3d pos = Pos.ToVec3d().Add(0.5, 0.5, 0.5);
            // A finished loom drops one linen, with no extra-bolt roll. Otherwise the twine count
            // equals Warp, so threads saved by warp-saver rolls come back too. Rows of unfinished
            // cloth give nothing back.
            if (IsFinished)
            {
                Block roll = Api.World.GetBlock(new AssetLocation("game:linen-normal-down"));
                if (roll != null) Api.World.SpawnItemEntity(new ItemStack(roll, 1), pos);
            }
            else if (Warp > 0)
            {
                Item twine = Api.World.GetItem(new AssetLocation("game:flaxtwine"));
                if (twine != null) Api.World.SpawnItemEntity(new ItemStack(twine, Warp), pos);
            }
        }

        /// <summary>
        /// The order of the array must match the Part* constants. The shuttle and beater boxes
        /// follow their current state.
        /// </summary>
        public Cuboidf[] GetSelectionBoxes()
        {
            // The shuttle box spans pixels 0 to 4, or 12 to 16 when it is on the right.
            float shuttleX = ShuttleRight ? 12f : 0f;
            // Example: with Rows 3, FellZ is 3 + 4.25 × 3 / 6 = 5.125 px, so the beater box spans
            // 4.875 to 6.125.
            float beaterZ = Beaten ? FellZ : BeaterRestZ;
            Cuboidf[] boxes = new[]
            {
                Vox(0, 0, 10.5f, 16, 16, 16),        // cadre (monture + premier croisillon)
                Vox(3, 0, 0.5f, 13, 3, 10.5f),       // rangée de treadles
                Vox(shuttleX, 10.8f, 5.25f, shuttleX + 4, 12.6f, 7.25f), // navette
                Vox(2, 9.5f, beaterZ - 0.25f, 14, 13.5f, beaterZ + 1f),  // battant
                Vox(2, 6, 0.5f, 14, 11.5f, 3f),      // traverse basse : les fils de chaîne se nouent à son passage
            };

            // Autour du centre du bloc : appliqué au poser.
            if (Facing != 0)
            {
                // Each box turns by Facing × 90° about the block centre, like the meshes in Add,
                // so the boxes match the drawn parts.
                Vec3d center = new Vec3d(0.5, 0.5, 0.5);
                for (int k = 0; k < boxes.Length; k++)
                    boxes[k] = boxes[k].RotatedCopy(0, Facing * 90, 0, center);
            }
            return boxes;
        }

        // Boîte en pixels (1/16 de bloc).
        private static Cuboidf Vox(float x1, float y1, float z1, float x2, float y2, float z2)
        {
            // Converts pixel coordinates to block units by dividing each by 16.
            return new Cuboidf(x1 / 16f, y1 / 16f, z1 / 16f, x2 / 16f, y2 / 16f, z2 / 16f);
        }

        /// <summary>
        /// Returns false on the server or when the frame mesh is missing, leaving the block's
        /// default mesh in place.
        /// </summary>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
        {
            ICoreClientAPI capi = Api as ICoreClientAPI;
            BlockLoom loom = Block as BlockLoom;
            if (capi == null || loom == null) return false;

            var parts = loom.GetPartMeshes(capi);
            if (!parts.ContainsKey("frame")) return false;

            Add(mesher, parts, "frame", 0, 0, 0);

            // One warp mesh per strung thread, capped at four.
            for (int k = 0; k < Warp && k < WarpNeeded; k++)
                Add(mesher, parts, "warp" + (k + 1), 0, 0, 0);

            // Heddles move only once the treadle is pressed (Step ≥ 1). ShedB picks the sign, and
            // the two copies move opposite ways.
            float heddleShift = Step >= 1 ? (ShedB ? -HeddleShift : HeddleShift) : 0f;
            Add(mesher, parts, "heddle", 0, heddleShift, 0);
            Add(mesher, parts, "heddle", 0, -heddleShift, HeddleBOffsetZ);

            bool pressed = Step >= 1;
            // The left treadle drops for shed A and the right copy for shed B, but only while
            // pressed.
            Add(mesher, parts, "treadle", 0, pressed && !ShedB ? -TreadleDrop : 0f, 0);
            Add(mesher, parts, "treadle", TreadleROffsetX, pressed && ShedB ? -TreadleDrop : 0f, 0);

            Add(mesher, parts, "shuttle", ShuttleRight ? ShuttleROffsetX : 0f, 0, 0);
            // Example: with Rows 3 the beater moves 5.125 − 7.5 = −2.375 px along Z.
            Add(mesher, parts, "beater", 0, 0, Beaten ? FellZ - BeaterRestZ : 0);

            if (Rows > 0)
                Add(mesher, parts, "cloth", 0, 0, 0, Rows / (float)RowsNeeded);

            if (IsFinished)
                Add(mesher, parts, "clothroll", 0, 0, 0);

            return true;
        }

        /// <summary>
        /// Meshes are cached once per block type in BlockLoom and shared by every loom, so each is
        /// cloned before being changed. The order is scale, translate, rotate: offsets apply in the
        /// unrotated frame and then turn with the loom.
        /// </summary>
        private void Add(ITerrainMeshPool mesher, Dictionary<string, MeshData> parts, string name,
                         float dx, float dy, float dz, float scaleZ = 1f)
        {
            // A part whose shape failed to load is skipped.
            if (!parts.TryGetValue(name, out MeshData mesh)) return;

            MeshData m = mesh.Clone();
            // The pivot at z = ClothStartZ px keeps the cloth's start edge fixed while it grows.
            if (scaleZ != 1f) m.Scale(new Vec3f(0.5f, 0.5f, ClothStartZ / 16f), 1f, 1f, scaleZ);
            if (dx != 0 || dy != 0 || dz != 0) m.Translate(dx / 16f, dy / 16f, dz / 16f);
            // Autour du centre du bloc.
            if (Facing != 0) m.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0, AngleRad, 0);

            mesher.AddMeshData(m);
        }

        /// <summary>
        /// Every persisted field except lastActionMs is saved.
        /// </summary>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetInt("warp", Warp);
            tree.SetInt("rows", Rows);
            tree.SetInt("step", Step);
            tree.SetBool("shedB", ShedB);
            tree.SetBool("shuttleRight", ShuttleRight);
            tree.SetBool("beaten", Beaten);
            tree.SetInt("facing", Facing);
            tree.SetInt("streak", Streak);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            Warp = tree.GetInt("warp");
            Rows = tree.GetInt("rows");
            Step = tree.GetInt("step");
            ShedB = tree.GetBool("shedB");
            ShuttleRight = tree.GetBool("shuttleRight");
            Beaten = tree.GetBool("beaten");
            Facing = tree.GetInt("facing");
            Streak = tree.GetInt("streak");

            // The client redraws after receiving new state. Api is checked for null because it can
            // be unset when loading before initialization.
            if (Api?.Side == EnumAppSide.Client) MarkDirty(true);
        }

        /// <summary>
        /// Shows the warp count until the loom is strung, then the row count. Rhythm is shown only
        /// above level 1.
        /// </summary>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            if (Warp < WarpNeeded)
                dsc.AppendLine(Lang.Get("weaverscraft:loominfo-warp", Warp, WarpNeeded));
            else
                dsc.AppendLine(Lang.Get("weaverscraft:loominfo-rows", Rows, RowsNeeded));

            if (RhythmLevel > 1) dsc.AppendLine(Lang.Get("weaverscraft:loominfo-rhythm", RhythmLevel));
        }
    }
}
