/*
 * A neutral skill implementation plus a static holder keeping one implementation per side. For
 * picks the holder by API side, and Set lets other code replace either one, so every roll and
 * experience call in the mod goes through whatever was last set.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace WeaversCraft
{
    /// <summary>
    /// Spin time stays unchanged, every roll fails and experience is discarded.
    /// </summary>
    public class NoWeavingSkills : IWeavingSkills
    {
        public float SpinTimeMultiplier(IPlayer player) { return 1f; }
        public bool RollExtraTwine(IPlayer player) { return false; }
        public bool RollWarpSaver(IPlayer player) { return false; }
        public bool RollSteadyHands(IPlayer player) { return false; }
        public bool RollDoubleRow(IPlayer player) { return false; }
        public bool RollExtraBolt(IPlayer player) { return false; }
        public void AddExperience(IPlayer player, float exp) { }
    }

    public static class WeavingSkills
    {
        public const float ExpSpinTwine = 1f;
        public const float ExpWeaveRow = 1f;
        public const float ExpFinishBolt = 3f;

        /// <summary>
        /// Static, so shared across the process until Set replaces it.
        /// </summary>
        private static IWeavingSkills server = new NoWeavingSkills();
        private static IWeavingSkills client = new NoWeavingSkills();

        public static IWeavingSkills For(ICoreAPI api)
        {
            // A null api or any non-client side gets the server implementation.
            return api == null || api.Side != EnumAppSide.Client ? server : client;
        }

        public static void Set(ICoreAPI api, IWeavingSkills skills)
        {
            if (api.Side == EnumAppSide.Client) client = skills;
            else server = skills;
        }
    }
}
