using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace WeaversCraft;

/// <summary>Seam between weaving mechanics and the optional xSkills bridge.</summary>
public interface IWeavingSkills
{
    /// <summary>
    /// A multiplier on spinning time; 1 means no bonus.
    /// </summary>
    float SpinTimeMultiplier(IPlayer? player);
    bool RollExtraTwine(IPlayer? player);
    bool RollWarpSaver(IPlayer? player);
    bool RollSteadyHands(IPlayer? player);
    bool RollDoubleRow(IPlayer? player);
    bool RollExtraBolt(IPlayer? player);
    /// <summary>
    /// Experience goes to the weaving skill; a null player adds none.
    /// </summary>
    void AddExperience(IPlayer? player, float exp);
}
