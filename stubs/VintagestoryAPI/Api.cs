// Stand-in for the game's API: its namespaces with only the members the mod calls, doing the
// plain work that Engine.cs needs. It is not the game's code.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace Vintagestory.API
{
    // The mod folder's modinfo.json; the engine loads the DLL named by Name.
    public class ModInfo
    {
        public string ModID, Name;
    }
}

namespace Vintagestory.API.Util
{
    // A dictionary whose indexer gives the default value for a missing key.
    public class LenientDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public new TValue this[TKey key]
        {
            get => TryGetValue(key, out TValue value) ? value : default;
            set => base[key] = value;
        }
    }
}

namespace Vintagestory.API.Config
{
    public static class Lang
    {
        // Filled by the engine from each domain's lang/en.json, keyed "domain:key".
        internal static Dictionary<string, string> Texts = new();

        public static string Get(string key) => Texts.TryGetValue(key, out string text) ? text : key;
    }
}

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : Common.ICoreAPI { }
}

namespace Vintagestory.API.MathTools
{
    public record BlockPos(int X, int Y, int Z)
    {
        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
        public Vec3f ToVec3f() => new Vec3f(X, Y, Z);
    }

    public class Vec3d
    {
        public double X, Y, Z;
        public Vec3d(double x = 0, double y = 0, double z = 0) { X = x; Y = y; Z = z; }
        public Vec3d AddCopy(double x, double y, double z) => new Vec3d(X + x, Y + y, Z + z);
    }

    public class Vec3f
    {
        public float X, Y, Z;
        public Vec3f(float x = 0, float y = 0, float z = 0) { X = x; Y = y; Z = z; }
        public Vec3f Add(float x, float y, float z) { X += x; Y += y; Z += z; return this; }
        public static Vec3f operator -(Vec3f a, Vec3f b) => new Vec3f(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3f operator /(Vec3f a, float b) => new Vec3f(a.X / b, a.Y / b, a.Z / b);
    }

    public static class GameMath
    {
        public const float PI = (float)Math.PI;
        public const float PIHALF = PI / 2;
    }

    public class BlockFacing
    {
        public string Code;
    }
}

namespace Vintagestory.API.Datastructures
{
    public class JsonObject
    {
        JToken token;
        public JsonObject(JToken token) { this.token = token; }

        public JsonObject this[string key] => new JsonObject((token as JObject)?.GetValue(key, StringComparison.OrdinalIgnoreCase));
        public int AsInt(int defaultValue = 0) => token is JValue v && v.Value != null ? v.ToObject<int>() : defaultValue;
        public float AsFloat(float defaultValue = 0) => token is JValue v && v.Value != null ? v.ToObject<float>() : defaultValue;
        public string AsString(string defaultValue = null) => token is JValue v && v.Value != null ? v.ToString() : defaultValue;
    }

    public interface IAttribute { }

    public interface ITreeAttribute : IAttribute
    {
        IAttribute this[string key] { get; set; }
    }

    public class TreeAttribute : LenientDictionary<string, IAttribute>, ITreeAttribute { }

    public class ScalarAttribute<T> : IAttribute
    {
        public T value;
        public ScalarAttribute(T value) { this.value = value; }
    }

    public class ItemstackAttribute : ScalarAttribute<ItemStack> { public ItemstackAttribute(ItemStack value) : base(value) { } }
    public class LongAttribute : ScalarAttribute<long> { public LongAttribute(long value) : base(value) { } }
    public class IntAttribute : ScalarAttribute<int> { public IntAttribute(int value) : base(value) { } }
    public class StringAttribute : ScalarAttribute<string> { public StringAttribute(string value) : base(value) { } }
    public class IntArrayAttribute : ScalarAttribute<int[]> { public IntArrayAttribute(int[] value) : base(value) { } }
}

namespace Vintagestory.API.Common.Entities
{
    public class Entity
    {
        public long EntityId;
        public AssetLocation Code;
        public Vec3d Pos = new Vec3d();
        // The stand-in's own: what ReceiveDamage lowers.
        public float Health = 20;

        /// <summary>
        /// Here damage always lowers Health, with no floor and no check that the entity is alive.
        /// The game's Entity.ReceiveDamage returns false for a dead entity, and the game keeps
        /// health in an entity behavior.
        /// </summary>
        public virtual bool ReceiveDamage(DamageSource damageSource, float damage)
        {
            Health -= damage;
            return true;
        }
    }
}


namespace Vintagestory.GameContent
{
    public interface IInteractable
    {
        bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling);
    }

    // What the game's crucible pours molten metal into.
    public interface ILiquidMetalSink
    {
        bool CanReceiveAny { get; }
        bool CanReceive(ItemStack key);
        void BeginFill(Vec3d hitPosition);
        void ReceiveLiquidMetal(ItemStack key, ref int transferedAmount, float temp);
        void OnPourOver();
    }
}
