// Stand-in for the game's Vintagestory.API.Client: only what the mod and the host part call.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

/// <summary>
/// Only two buttons exist here; the game's EnumMouseButton also has Middle and further buttons.
/// </summary>
public enum EnumMouseButton { Left, Right }

public interface ICoreClientAPI : ICoreAPI
{
    new IClientWorldAccessor World { get; }
    ITesselatorAPI Tesselator { get; }
    void TriggerIngameError(object sender, string errorCode, string text);
}

public interface IClientWorldAccessor : IWorldAccessor
{
    ILoadedSound LoadSound(SoundParams param);
}

public interface ITesselatorAPI
{
    void TesselateShape(CollectibleObject collObj, Shape shape, out MeshData modeldata);
}

public interface ITerrainMeshPool
{
    void AddMeshData(MeshData data);
}

public interface ILoadedSound : IDisposable
{
    void Start();
    void Stop();
}

public class SoundParams
{
    public AssetLocation Location;
    public bool RelativePosition;
    public Vec3f Position;
    public float Volume = 1, Range = 32;
    public bool DisposeOnFinish = true;
}

public class WorldInteraction
{
    public string ActionLangCode;
    public EnumMouseButton MouseButton;
    public ItemStack[] Itemstacks;
}

/// <summary>Vertex positions in blocks, three floats a vertex; Name is the stand-in's label of the shape.</summary>
public class MeshData
{
    public string Name;
    /// <summary>
    /// Only positions are kept; the game's MeshData also carries texture coordinates, indices and
    /// colors.
    /// </summary>
    public float[] Xyz = Array.Empty<float>();

    /// <summary>The eight corners of a box.</summary>
    public static MeshData Box(string name, Cuboidf box) => new()
    {
        Name = name,
        Xyz = new[]
        {
            box.X1, box.Y1, box.Z1, box.X2, box.Y1, box.Z1, box.X1, box.Y2, box.Z1, box.X2, box.Y2, box.Z1,
            box.X1, box.Y1, box.Z2, box.X2, box.Y1, box.Z2, box.X1, box.Y2, box.Z2, box.X2, box.Y2, box.Z2,
        }
    };

    public MeshData Clone()
    {
        var copy = (MeshData)MemberwiseClone();
        copy.Xyz = (float[])Xyz.Clone();
        return copy;
    }

    public MeshData Translate(float x, float y, float z) => Map((px, py, pz) => (px + x, py + y, pz + z));

    public MeshData Scale(Vec3f origin, float scaleX, float scaleY, float scaleZ) => Map((px, py, pz) =>
        (origin.X + (px - origin.X) * scaleX, origin.Y + (py - origin.Y) * scaleY, origin.Z + (pz - origin.Z) * scaleZ));

    /// <summary>Turns about the origin by the angles in radians: X first, then Y, then Z.</summary>
    public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ) => Map((px, py, pz) =>
    {
        double x = px - origin.X, y = py - origin.Y, z = pz - origin.Z;
        (y, z) = (y * Math.Cos(radX) - z * Math.Sin(radX), y * Math.Sin(radX) + z * Math.Cos(radX));
        (x, z) = (x * Math.Cos(radY) + z * Math.Sin(radY), -x * Math.Sin(radY) + z * Math.Cos(radY));
        (x, y) = (x * Math.Cos(radZ) - y * Math.Sin(radZ), x * Math.Sin(radZ) + y * Math.Cos(radZ));
        return ((float)x + origin.X, (float)y + origin.Y, (float)z + origin.Z);
    });

    public Cuboidf Bounds()
    {
        var box = new Cuboidf(float.MaxValue, float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, float.MinValue);
        for (int i = 0; i < Xyz.Length; i += 3)
        {
            box.X1 = Math.Min(box.X1, Xyz[i]); box.Y1 = Math.Min(box.Y1, Xyz[i + 1]); box.Z1 = Math.Min(box.Z1, Xyz[i + 2]);
            box.X2 = Math.Max(box.X2, Xyz[i]); box.Y2 = Math.Max(box.Y2, Xyz[i + 1]); box.Z2 = Math.Max(box.Z2, Xyz[i + 2]);
        }
        return box;
    }

    private MeshData Map(Func<float, float, float, (float, float, float)> move)
    {
        for (int i = 0; i < Xyz.Length; i += 3)
            (Xyz[i], Xyz[i + 1], Xyz[i + 2]) = move(Xyz[i], Xyz[i + 1], Xyz[i + 2]);
        return this;
    }
}
