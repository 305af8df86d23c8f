using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace WeaversCraft;

// Compétences du tisserand, branchables de l'extérieur : elles décident de la
// maladresse ou de la chance du tisserand ; sans elles, tout est neutre.
/// <summary>Seam between weaving mechanics and the optional xSkills bridge.</summary>
/// <remarks>
/// All members are called by the loom and spindle on both sides; a neutral implementation
/// keeps base behaviour.
/// </remarks>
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
