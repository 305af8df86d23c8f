// Stand-in for the game's Vintagestory.API.Common.Entities: only what the mod and the host part call.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities;

public class EntityPos
{
    public double X, Y, Z;
    public Vec3d XYZ => new(X, Y, Z);
}

public class Entity
{
    public ICoreAPI Api;
    public EntityPos Pos = new();
}
