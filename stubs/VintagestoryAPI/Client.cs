// Stand-in for the game's client API (Vintagestory.API.Client): only the members the mod calls.
// Nothing is drawn or heard; Engine.cs records what would be. It is not the game's code.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

public enum EnumRenderStage { Opaque }

public interface ICoreClientAPI : ICoreAPI
{
    new IClientWorldAccessor World { get; }
    new IClientEventAPI Event { get; }
    IRenderAPI Render { get; }
    ITesselatorAPI Tesselator { get; }
    IBlockTextureAtlasAPI BlockTextureAtlas { get; }
}

public interface IClientEventAPI : IEventAPI
{
    void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
    void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
}

public interface IClientWorldAccessor : IWorldAccessor
{
    IClientPlayer Player { get; }
    ILoadedSound LoadSound(SoundParams param);
}

public interface IClientPlayer : IPlayer
{
    void TriggerFpAnimation(EnumHandInteract anim);
}

public interface IRenderer : IDisposable
{
    double RenderOrder { get; }
    int RenderRange { get; }
    void OnRenderFrame(float deltaTime, EnumRenderStage stage);
}

public interface IRenderAPI
{
    MeshRef UploadMesh(MeshData data);
    void GlDisableCullFace();
    void GlToggleBlend(bool blend);
    IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ);
    float[] CameraMatrixOriginf { get; }
    float[] CurrentProjectionMatrix { get; }
    void RenderMesh(MeshRef meshRef);
}

public interface IStandardShaderProgram
{
    int Tex2D { set; }
    float[] ViewMatrix { set; }
    float[] ProjectionMatrix { set; }
    float[] ModelMatrix { set; }
    void Stop();
}

public interface IBlockTextureAtlasAPI
{
    List<LoadedTexture> AtlasTextures { get; }
}

public class LoadedTexture
{
    public int TextureId;
}

public class MeshRef : IDisposable
{
    public MeshData Data;
    /// <summary>
    /// Disposing frees nothing in this stub, whereas the game's client releases the uploaded mesh's
    /// graphics buffers.
    /// </summary>
    public void Dispose() { }
}

// Only vertex positions, three floats each, in block units.
public class MeshData
{
    public float[] xyz;

    public MeshData(float[] xyz) { this.xyz = xyz; }

    public MeshData Clone() => new MeshData((float[])xyz.Clone());

    MeshData Each(Func<Vec3f, Vec3f> move)
    {
        for (int i = 0; i < xyz.Length; i += 3)
        {
            Vec3f v = move(new Vec3f(xyz[i], xyz[i + 1], xyz[i + 2]));
            xyz[i] = v.X; xyz[i + 1] = v.Y; xyz[i + 2] = v.Z;
        }
        return this;
    }

    public MeshData Translate(Vec3f offset) => Each(v => v.Add(offset.X, offset.Y, offset.Z));

    public MeshData Scale(Vec3f origin, float scaleX, float scaleY, float scaleZ)
        => Each(v => new Vec3f(origin.X + (v.X - origin.X) * scaleX, origin.Y + (v.Y - origin.Y) * scaleY, origin.Z + (v.Z - origin.Z) * scaleZ));

    // Turns about X, then Y, then Z, as Matrixf.RotateX and RotateY do.
    public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ) => Each(v =>
    {
        float x = v.X - origin.X, y = v.Y - origin.Y, z = v.Z - origin.Z, c, s, t;
        c = MathF.Cos(radX); s = MathF.Sin(radX); t = y * c - z * s; z = y * s + z * c; y = t;
        c = MathF.Cos(radY); s = MathF.Sin(radY); t = x * c + z * s; z = z * c - x * s; x = t;
        c = MathF.Cos(radZ); s = MathF.Sin(radZ); t = x * c - y * s; y = x * s + y * c; x = t;
        return new Vec3f(x + origin.X, y + origin.Y, z + origin.Z);
    });
}

public interface ITesselatorAPI
{
    void TesselateShape(CollectibleObject textureSourceCollectible, Shape shape, out MeshData modeldata);
}

public interface ITerrainMeshPool
{
    void AddMeshData(MeshData data);
}

// A 4x4 matrix, column by column as the graphics card takes it.
public class Matrixf
{
    public float[] Values = new float[16];

    Matrixf Multiply(float[] right)
    {
        float[] product = new float[16];
        for (int col = 0; col < 4; col++)
            for (int row = 0; row < 4; row++)
                for (int k = 0; k < 4; k++) product[col * 4 + row] += Values[k * 4 + row] * right[col * 4 + k];
        product.CopyTo(Values, 0);
        return this;
    }

    static float[] Unit() => new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

    public Matrixf Identity() { Unit().CopyTo(Values, 0); return this; }

    public Matrixf Translate(float x, float y, float z)
    {
        float[] m = Unit();
        m[12] = x; m[13] = y; m[14] = z;
        return Multiply(m);
    }

    public Matrixf Translate(double x, double y, double z) => Translate((float)x, (float)y, (float)z);

    public Matrixf RotateX(float rad)
    {
        float[] m = Unit();
        m[5] = m[10] = MathF.Cos(rad); m[6] = MathF.Sin(rad); m[9] = -m[6];
        return Multiply(m);
    }

    public Matrixf RotateY(float rad)
    {
        float[] m = Unit();
        m[0] = m[10] = MathF.Cos(rad); m[8] = MathF.Sin(rad); m[2] = -m[8];
        return Multiply(m);
    }
}

public class SoundParams
{
    public AssetLocation Location;
    public bool ShouldLoop;
    public Vec3f Position;
    public bool DisposeOnFinish;
    public float Volume;
    public float Range;
    public float ReferenceDistance;
    public EnumSoundType SoundType;
}

public interface ILoadedSound : IDisposable
{
    void Start();
    void Stop();
    void SetPitch(float val);
    void SetVolume(float val);
}

public class WorldInteraction
{
    public string ActionLangCode;
    public string HotKeyCode;
    public EnumMouseButton MouseButton;
}
