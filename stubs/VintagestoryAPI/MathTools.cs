// Stand-in for the game's Vintagestory.API.MathTools: only what the mod and the host part call.
using System;
using Vintagestory.API.Client;

namespace Vintagestory.API.MathTools;

public record BlockPos(int X, int Y, int Z)
{
    public Vec3d ToVec3d() => new(X, Y, Z);
}

public class Vec3d
{
    public double X, Y, Z;

    public Vec3d(double x, double y, double z) => (X, Y, Z) = (x, y, z);

    public Vec3d Add(double x, double y, double z)
    {
        X += x; Y += y; Z += z;
        return this;
    }

    public override string ToString() => $"({Round(X)}, {Round(Y)}, {Round(Z)})";

    // Adding +0 turns a rounded -0 into 0.
    private static double Round(double value) => Math.Round(value, 2) + 0.0;
}

public class Vec3f
{
    public float X, Y, Z;

    public Vec3f() { }
    public Vec3f(float x, float y, float z) => (X, Y, Z) = (x, y, z);
}

public class Cuboidf
{
    public float X1, Y1, Z1, X2, Y2, Z2;

    public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2)
        => (X1, Y1, Z1, X2, Y2, Z2) = (x1, y1, z1, x2, y2, z2);

    /// <summary>The box around this one turned about the origin, in degrees, the way a mesh is turned.</summary>
    public Cuboidf RotatedCopy(float degX, float degY, float degZ, Vec3d origin)
        => MeshData.Box(null, this).Rotate(new Vec3f((float)origin.X, (float)origin.Y, (float)origin.Z),
            degX * GameMath.DEG2RAD, degY * GameMath.DEG2RAD, degZ * GameMath.DEG2RAD).Bounds();

    public override string ToString() => $"{new Vec3d(X1, Y1, Z1)} - {new Vec3d(X2, Y2, Z2)}";
}

public static class GameMath
{
    public const float PIHALF = MathF.PI / 2;
    public const float DEG2RAD = MathF.PI / 180;
}
