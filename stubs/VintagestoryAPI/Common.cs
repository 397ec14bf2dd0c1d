// Stand-in for the game's API (Vintagestory.API.Common): only the members the mod calls, doing
// the plain work that Engine.cs needs. It is not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using StandInGame;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace Vintagestory.API.Common;

public enum EnumAppSide { Server, Client }
public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }
public enum EnumBlockAccessFlags { None, BuildOrBreak, Use }
public enum EnumHandInteract { HeldItemInteract }
public enum EnumMouseButton { Right }
public enum EnumSoundType { AmbientGlitchunaffected }
public enum EnumDamageSource { Machine }
public enum EnumDamageType { Fire }
public enum EnumItemUseCancelReason { MovedAway }

public delegate bool ActionConsumable<T>(T t1);

public abstract class ModSystem
{
    public virtual void Start(ICoreAPI api) { }
}

public interface ICoreAPI
{
    EnumAppSide Side { get; }
    IWorldAccessor World { get; }
    IEventAPI Event { get; }
    IAssetManager Assets { get; }
    ILogger Logger { get; }
    Dictionary<string, object> ObjectCache { get; }
    void RegisterBlockClass(string className, Type blockType);
    void RegisterBlockEntityClass(string className, Type blockentityType);
    void RegisterBlockBehaviorClass(string className, Type blockBehaviorType);
}

public interface IEventAPI
{
    void PushEvent(string eventName, IAttribute data = null);
}

public interface IAssetManager
{
    IAsset TryGet(AssetLocation location);
}

public interface IAsset
{
    T ToObject<T>();
}

public interface ILogger { }

public interface IWorldAccessor
{
    ICoreAPI Api { get; }
    EnumAppSide Side { get; }
    IBlockAccessor BlockAccessor { get; }
    ILandClaimAPI Claims { get; }
    long ElapsedMilliseconds { get; }
    IPlayer[] AllPlayers { get; }
    IPlayer PlayerByUid(string playerUid);
    Block GetBlock(AssetLocation code);
    void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
    Entity SpawnItemEntity(ItemStack itemstack, Vec3d position);
    Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);
}

public interface IBlockAccessor
{
    Block GetBlock(BlockPos pos);
    Block GetBlock(AssetLocation code);
    void SetBlock(int blockId, BlockPos pos);
    void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack);
    BlockEntity GetBlockEntity(BlockPos pos);
    void TriggerNeighbourBlockUpdate(BlockPos pos);
    void MarkBlockDirty(BlockPos pos);
}

public interface ILandClaimAPI
{
    bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
}

public interface IPlayer
{
    string PlayerUID { get; }
    int ClientId { get; }
    EntityPlayer Entity { get; }
    BlockSelection CurrentBlockSelection { get; }
    IPlayerInventoryManager InventoryManager { get; }
}

public interface IPlayerInventoryManager
{
    bool TryGiveItemstack(ItemStack itemstack);
}

public class EntityPlayer : Entity
{
    public EntityControls Controls = new EntityControls();
    public Vec3d CameraPos = new Vec3d();
}

public class EntityControls
{
    public bool CtrlKey;
}

public class BlockSelection
{
    public BlockPos Position;
    public Block Block;
    public int SelectionBoxIndex;
}

public class DamageSource
{
    public EnumDamageSource Source;
    public Block SourceBlock;
    public EnumDamageType Type;
    public Vec3d SourcePos;
}

public class AssetLocation
{
    public string Domain, Path;

    public AssetLocation(string domainAndPath)
        : this(domainAndPath.Contains(':') ? domainAndPath.Split(':')[0] : "game", domainAndPath.Substring(domainAndPath.IndexOf(':') + 1)) { }

    public AssetLocation(string domain, string path) { Domain = domain; Path = path; }

    public static AssetLocation Create(string domainAndPath, string defaultDomain)
        => domainAndPath == null ? null : new AssetLocation(domainAndPath.Contains(':') ? domainAndPath : defaultDomain + ":" + domainAndPath);

    public string FirstCodePart() => Path.Split('-')[0];
    public override string ToString() => Domain + ":" + Path;
    public override bool Equals(object obj) => obj is AssetLocation other && other.ToString() == ToString();
    public override int GetHashCode() => ToString().GetHashCode();
    public static implicit operator string(AssetLocation location) => location?.ToString();
}

public class CollectibleObject
{
    public AssetLocation Code;
    public JsonObject Attributes;

    public string LastCodePart(int posFromRight = 0)
    {
        string[] parts = Code.Path.Split('-');
        return parts[parts.Length - 1 - posFromRight];
    }
}

public class Item : CollectibleObject { }

public class ItemStack
{
    public CollectibleObject Collectible;
    public int StackSize;
    public Block Block => Collectible as Block;

    public ItemStack(Block block, int stacksize = 1) { Collectible = block; StackSize = stacksize; }
    public ItemStack(Item item, int stacksize = 1) { Collectible = item; StackSize = stacksize; }
    public ItemStack Clone() => (ItemStack)MemberwiseClone();
}

public class Block : CollectibleObject
{
    public int BlockId;
    public string EntityClass;
    public BlockBehavior[] BlockBehaviors = new BlockBehavior[0];
    public LenientDictionary<string, string> Variant = new();

    delegate T BehaviorCall<T>(BlockBehavior behavior, ref EnumHandling handling);

    // Asks the behaviors in turn; true when one prevented the default, whose result is then in result.
    bool AskBehaviors<T>(BehaviorCall<T> call, out T result)
    {
        result = default;
        bool prevented = false;
        foreach (BlockBehavior behavior in BlockBehaviors)
        {
            EnumHandling handling = EnumHandling.PassThrough;
            T value = call(behavior, ref handling);
            if (handling == EnumHandling.PassThrough) continue;
            result = value;
            prevented |= handling != EnumHandling.Handled;
            if (handling == EnumHandling.PreventSubsequent) break;
        }
        return prevented;
    }

    public AssetLocation CodeWithVariant(string type, string value)
        => new AssetLocation(Code.Domain, Code.FirstCodePart() + string.Concat(Variant.Select(v => "-" + (v.Key == type ? value : v.Value))));

    // The first facing points from the block toward the player.
    public static BlockFacing[] SuggestedHVOrientation(IPlayer byPlayer, BlockSelection blockSel)
    {
        double dx = byPlayer.Entity.Pos.X - blockSel.Position.X - 0.5, dz = byPlayer.Entity.Pos.Z - blockSel.Position.Z - 0.5;
        string code = Math.Abs(dx) > Math.Abs(dz) ? (dx > 0 ? "east" : "west") : (dz > 0 ? "south" : "north");
        return new[] { new BlockFacing { Code = code } };
    }

    public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
    {
        // Only block id 0 counts as free here, with no land-claim check. The game's
        // Block.CanPlaceBlock also checks claims and lets replaceable blocks be built over.
        if (world.BlockAccessor.GetBlock(blockSel.Position).BlockId == 0) return true;
        failureCode = "notreplaceable";
        return false;
    }

    public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
    {
        world.BlockAccessor.SetBlock(BlockId, blockSel.Position, byItemStack);
        return true;
    }

    public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
    {
        string failure = failureCode;
        bool placed = AskBehaviors((BlockBehavior b, ref EnumHandling h) => b.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref h, ref failure), out bool result)
            ? result
            : CanPlaceBlock(world, byPlayer, blockSel, ref failure) && DoPlaceBlock(world, byPlayer, blockSel, itemstack);
        failureCode = failure;
        return placed;
    }

    public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        => AskBehaviors((BlockBehavior b, ref EnumHandling h) => b.OnBlockInteractStart(world, byPlayer, blockSel, ref h), out bool result) && result;

    public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;

    public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) { }

    public virtual bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason) => true;

    /// <summary>
    /// Unless a behavior handles it, this stub always drops one of the block itself. The game
    /// instead uses the drops configured for the block and scales them by the multiplier.
    /// </summary>
    public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        float multiplier = dropQuantityMultiplier;
        return AskBehaviors((BlockBehavior b, ref EnumHandling h) => b.GetDrops(world, pos, byPlayer, ref multiplier, ref h), out ItemStack[] drops)
            ? drops
            : new[] { new ItemStack(this) };
    }

    // Every behavior's help is shown, whatever its handling.
    public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
    {
        EnumHandling handling = EnumHandling.PassThrough;
        return BlockBehaviors.SelectMany(b => b.GetPlacedBlockInteractionHelp(world, selection, forPlayer, ref handling) ?? new WorldInteraction[0]).ToArray();
    }
}

public abstract class BlockBehavior
{
    public Block block;

    public BlockBehavior(Block block) { this.block = block; }

    public virtual void Initialize(JsonObject properties) { }
    public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => false;
    public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer, ref EnumHandling handling) => null;
    public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref float dropChanceMultiplier, ref EnumHandling handling) => null;
    public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode) => false;
}

public abstract class BlockEntity
{
    public ICoreAPI Api;
    public BlockPos Pos;
    public Block Block;

    World World => (World)Api.World;

    public virtual void Initialize(ICoreAPI api) { Api = api; }
    public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval) => World.AddTickListener(this, onGameTick, millisecondInterval);
    public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving) { }
    public virtual void ToTreeAttributes(ITreeAttribute tree) { }
    // On the server, hands this block entity's tree to the client's.
    public void MarkDirty() => World.SendToClient(this);
    public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator) => false;
    public virtual void OnBlockRemoved() => World.RemoveTickListeners(this);
    public virtual void OnBlockUnloaded() => World.RemoveTickListeners(this);
}

public class Shape
{
    public ShapeElement[] Elements;

    // The stand-in's shapes refer to no others.
    public void ResolveReferences(ILogger errorLogger, string shapeNameForLogging) { }
}

public class ShapeElement
{
    public double[] From, To;
    public ShapeElement[] Children;
    public AttachmentPoint[] AttachmentPoints;
}

public class AttachmentPoint
{
    public string Code;
    public double PosX, PosY, PosZ;
}
