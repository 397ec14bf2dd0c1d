// Stand-in for the game that loads the mod: a small in-memory engine with a server and a client
// world in one process. No graphics, audio or network: it records what would be drawn and heard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace StandInGame;

public record Heard(AssetLocation Location, double X, double Y, double Z, float Pitch);

public record Drawn(MeshRef Mesh, float[] ModelMatrix);

class Asset : IAsset
{
    public string Text;
    public T ToObject<T>() => JsonConvert.DeserializeObject<T>(Text);
}

public class Player : IPlayer, IPlayerInventoryManager
{
    public string PlayerUID { get; init; }
    public int ClientId { get; init; }
    public EntityPlayer Entity { get; init; }
    public BlockSelection CurrentBlockSelection { get; set; }
    public IPlayerInventoryManager InventoryManager => this;
    public int Slots = 4;
    public List<ItemStack> Items = new();

    /// <summary>
    /// Each stack takes a whole slot here, up to Slots of them, and is never merged into a held
    /// stack of the same kind; the game's inventory first fills matching stacks before using an
    /// empty slot.
    /// </summary>
    public bool TryGiveItemstack(ItemStack itemstack)
    {
        if (Items.Count >= Slots) return false;
        Items.Add(itemstack);
        return true;
    }
}

public class ClientPlayer : Player, IClientPlayer
{
    public List<EnumHandInteract> Animations = new();
    public void TriggerFpAnimation(EnumHandInteract anim) => Animations.Add(anim);
}

public class Sound : ILoadedSound
{
    public SoundParams Params;
    public World World;
    public float Pitch = 1, Volume = 1;
    public bool Stopped, Disposed;

    public void Start() => World.Sounds.Add(new Heard(Params.Location, Params.Position.X, Params.Position.Y, Params.Position.Z, Pitch));
    public void Stop() => Stopped = true;
    public void SetPitch(float val) => Pitch = val;
    public void SetVolume(float val) => Volume = val;
    public void Dispose() => Disposed = true;
}

public class CoreApi : ICoreAPI, IEventAPI, IAssetManager, ILogger
{
    public string Folder;
    public World world;
    public EnumAppSide Side { get; init; }
    public IWorldAccessor World => world;
    public IEventAPI Event => this;
    public IAssetManager Assets => this;
    public ILogger Logger => this;
    public Dictionary<string, object> ObjectCache { get; } = new();
    public Dictionary<string, Type> BlockClasses = new(), EntityClasses = new(), BehaviorClasses = new();
    public List<(string Name, IAttribute Data)> Events = new();

    public void RegisterBlockClass(string className, Type blockType) => BlockClasses[className] = blockType;
    public void RegisterBlockEntityClass(string className, Type blockentityType) => EntityClasses[className] = blockentityType;
    public void RegisterBlockBehaviorClass(string className, Type blockBehaviorType) => BehaviorClasses[className] = blockBehaviorType;
    public void PushEvent(string eventName, IAttribute data = null) => Events.Add((eventName, data));

    public IAsset TryGet(AssetLocation location)
    {
        string file = Path.Combine(Folder, "assets", location.Domain, location.Path);
        return File.Exists(file) ? new Asset { Text = File.ReadAllText(file) } : null;
    }
}

public class ServerApi : CoreApi, ICoreServerAPI { }

public class ClientApi : CoreApi, ICoreClientAPI, IClientEventAPI, IRenderAPI, IStandardShaderProgram, ITesselatorAPI, IBlockTextureAtlasAPI
{
    public List<(IRenderer Renderer, EnumRenderStage Stage)> Renderers = new();
    public List<Drawn> Drawn = new();
    float[] modelMatrix;

    IClientWorldAccessor ICoreClientAPI.World => (ClientWorld)world;
    IClientEventAPI ICoreClientAPI.Event => this;
    public IRenderAPI Render => this;
    public ITesselatorAPI Tesselator => this;
    public IBlockTextureAtlasAPI BlockTextureAtlas => this;
    public List<LoadedTexture> AtlasTextures { get; } = new() { new LoadedTexture { TextureId = 1 } };

    public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => Renderers.Add((renderer, renderStage));
    public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.Remove((renderer, renderStage));

    public MeshRef UploadMesh(MeshData data) => new MeshRef { Data = data };
    /// <summary>
    /// These GL calls and the shader's texture, view and projection setters do nothing in this
    /// stub, unlike the game, where they change the render state the GPU draws with; only the model
    /// matrix is kept.
    /// </summary>
    public void GlDisableCullFace() { }
    public void GlToggleBlend(bool blend) { }
    public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ) => this;
    /// <summary>
    /// An identity matrix that never moves with the camera, unlike the game's, which follows the
    /// player's view.
    /// </summary>
    public float[] CameraMatrixOriginf { get; } = new Matrixf().Identity().Values;
    public float[] CurrentProjectionMatrix => CameraMatrixOriginf;
    public void RenderMesh(MeshRef meshRef) => Drawn.Add(new Drawn(meshRef, (float[])modelMatrix.Clone()));
    public int Tex2D { set { } }
    public float[] ViewMatrix { set { } }
    public float[] ProjectionMatrix { set { } }
    public float[] ModelMatrix { set => modelMatrix = value; }
    public void Stop() { }

    // The corners of each element and its children, in block units.
    public void TesselateShape(CollectibleObject textureSourceCollectible, Shape shape, out MeshData modeldata)
    {
        List<float> xyz = new();
        void Add(ShapeElement[] elements)
        {
            foreach (ShapeElement e in elements ?? new ShapeElement[0])
            {
                for (int corner = 0; corner < 8; corner++)
                    for (int axis = 0; axis < 3; axis++) xyz.Add((float)((corner >> axis & 1) == 0 ? e.From[axis] : e.To[axis]) / 16);
                Add(e.Children);
            }
        }
        Add(shape.Elements);
        modeldata = new MeshData(xyz.ToArray());
    }
}

public class World : IWorldAccessor, IBlockAccessor, ILandClaimAPI
{
    class TickListener { public BlockEntity Owner; public Action<float> OnTick; public int Interval, Since; }

    public CoreApi api;
    public List<Block> Blocks = new() { new Block { Code = new AssetLocation("air") } };
    public Dictionary<BlockPos, Block> Placed = new();
    public Dictionary<BlockPos, BlockEntity> BlockEntities = new();
    public List<Player> Players = new();
    public List<Entity> Entities = new();
    // Land claims: each position's owner uid, shared by both worlds.
    public Dictionary<BlockPos, string> ClaimedBy = new();
    public List<Heard> Sounds = new();
    public List<(ItemStack Stack, Vec3d Pos)> Spawned = new();
    // On the server, the client world that it keeps in step.
    public World Client;
    List<TickListener> listeners = new();

    public ICoreAPI Api => api;
    public EnumAppSide Side => api.Side;
    public IBlockAccessor BlockAccessor => this;
    public ILandClaimAPI Claims => this;
    public long ElapsedMilliseconds { get; set; }
    public IPlayer[] AllPlayers => Players.ToArray();
    public IPlayer PlayerByUid(string playerUid) => Players.FirstOrDefault(p => p.PlayerUID == playerUid);
    public Block GetBlock(AssetLocation code) => Blocks.FirstOrDefault(b => b.Code.Equals(code));
    public Block GetBlock(BlockPos pos) => Placed.GetValueOrDefault(pos, Blocks[0]);
    public BlockEntity GetBlockEntity(BlockPos pos) => BlockEntities.GetValueOrDefault(pos);
    /// <summary>
    /// Access is refused only where the position's recorded owner differs from the player, and the
    /// access flag is ignored; in the game the flag tells use apart from building when claims are
    /// checked.
    /// </summary>
    public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag) => ClaimedBy.GetValueOrDefault(pos, player.PlayerUID) == player.PlayerUID;

    /// <summary>
    /// Every sound is recorded at pitch 1, and the randomizePitch flag, range, volume and player
    /// are ignored; in the game randomizePitch set to true varies the pitch on each play.
    /// </summary>
    public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
        => Sounds.Add(new Heard(location, posx, posy, posz, 1));

    public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position)
    {
        Spawned.Add((itemstack, position));
        return new Entity { Code = itemstack.Collectible.Code, Pos = position };
    }

    public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null)
        => Entities.Where(e => Math.Abs(e.Pos.X - position.X) <= horRange && Math.Abs(e.Pos.Z - position.Z) <= horRange
            && Math.Abs(e.Pos.Y - position.Y) <= vertRange && (matches == null || matches(e))).ToArray();

    public void SetBlock(int blockId, BlockPos pos) => SetBlock(blockId, pos, null);

    // Puts the block in place, then ends the old block entity and starts the new one.
    public void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack)
    {
        Block block = Blocks[blockId];
        if (blockId == 0) Placed.Remove(pos); else Placed[pos] = block;
        if (BlockEntities.Remove(pos, out BlockEntity old)) old.OnBlockRemoved();
        if (block.EntityClass != null && api.EntityClasses.TryGetValue(block.EntityClass, out Type type))
        {
            BlockEntity be = BlockEntities[pos] = (BlockEntity)Activator.CreateInstance(type);
            be.Api = api; be.Pos = pos; be.Block = block;
            be.Initialize(api);
        }
        // The server's change reaches the client world at once, inside the same call; in the game
        // the client learns of it later over the network.
        Client?.SetBlock(blockId, pos, byItemstack);
    }

    // No neighbour in the stand-in reacts to a change.
    public void TriggerNeighbourBlockUpdate(BlockPos pos) { }

    /// <summary>
    /// On the server this does nothing, and the client override re-tesselates at once; in the game,
    /// marking a block dirty has its chunk tesselated again later.
    /// </summary>
    public virtual void MarkBlockDirty(BlockPos pos) { }

    public void SendToClient(BlockEntity be)
    {
        if (Client?.GetBlockEntity(be.Pos) is not BlockEntity clientBe) return;
        TreeAttribute tree = new();
        be.ToTreeAttributes(tree);
        clientBe.FromTreeAttributes(tree, Client);
    }

    public long AddTickListener(BlockEntity owner, Action<float> onTick, int interval)
    {
        listeners.Add(new TickListener { Owner = owner, OnTick = onTick, Interval = interval });
        return listeners.Count;
    }

    public void RemoveTickListeners(BlockEntity owner) => listeners.RemoveAll(l => l.Owner == owner);

    public void Tick(int ms)
    {
        ElapsedMilliseconds += ms;
        foreach (TickListener l in listeners.ToArray())
        {
            if ((l.Since += ms) < l.Interval || !listeners.Contains(l)) continue;
            l.OnTick(l.Since / 1000f);
            l.Since = 0;
        }
    }
}

public class ClientWorld : World, IClientWorldAccessor
{
    // Each position's chunk meshes, as its block entity's OnTesselation last gave them.
    public Dictionary<BlockPos, MeshPool> Meshes = new();
    public List<Sound> LoadedSounds = new();

    public IClientPlayer Player => (ClientPlayer)Players[0];

    public ILoadedSound LoadSound(SoundParams param)
    {
        Sound sound = new Sound { Params = param, World = this };
        LoadedSounds.Add(sound);
        return sound;
    }

    public override void MarkBlockDirty(BlockPos pos)
    {
        MeshPool pool = Meshes[pos] = new();
        GetBlockEntity(pos)?.OnTesselation(pool, (ClientApi)api);
    }
}

public class MeshPool : List<MeshData>, ITerrainMeshPool
{
    public void AddMeshData(MeshData data) => Add(data);
}

// The game's part: loads a mod folder, runs both worlds, and does what players do.
public class Game
{
    public const int StepMs = 20;
    public ServerApi ServerApi = new() { Side = EnumAppSide.Server };
    public ClientApi ClientApi = new() { Side = EnumAppSide.Client };
    public World Server;
    public ClientWorld Client;
    Dictionary<string, (BlockPos Pos, int Box, float Seconds)> holding = new();

    World[] Worlds => new[] { Client, Server };

    // Runs each mod system's Start on both sides, then reads the lang files and blocktypes.
    public static Game Load(string folder)
    {
        ModInfo info = JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(Path.Combine(folder, "modinfo.json")));
        Assembly mod = Assembly.LoadFrom(Path.Combine(folder, info.Name + ".dll"));
        Game game = new();
        game.Server = game.ServerApi.world = new World { api = game.ServerApi };
        game.ClientApi.world = game.Server.Client = game.Client = new ClientWorld { api = game.ClientApi, ClaimedBy = game.Server.ClaimedBy };
        foreach (World world in game.Worlds)
        {
            world.api.Folder = folder;
            foreach (Type type in mod.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem))))
                ((ModSystem)Activator.CreateInstance(type)).Start(world.api);
        }
        foreach (string file in Directory.GetFiles(Path.Combine(folder, "assets"), "en.json", SearchOption.AllDirectories))
        {
            string domain = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(file)));
            foreach (var text in JObject.Parse(File.ReadAllText(file))) Lang.Texts[domain + ":" + text.Key] = (string)text.Value;
        }
        foreach (string file in Directory.GetFiles(Path.Combine(folder, "assets", info.ModID, "blocktypes"), "*.json").Order())
            foreach (World world in game.Worlds) LoadBlocktype(world, info.ModID, JObject.Parse(File.ReadAllText(file)));
        return game;
    }

    // One block for each combination of the variant groups' states.
    static void LoadBlocktype(World world, string domain, JObject json)
    {
        IEnumerable<(string Group, string State)[]> variants = new[] { new (string, string)[0] };
        foreach (JToken group in json["variantgroups"] ?? new JArray())
            variants = variants.SelectMany(v => group["states"].Select(s => v.Append(((string)group["code"], (string)s)).ToArray())).ToArray();
        foreach (var variant in variants)
        {
            Block block = (Block)Activator.CreateInstance(json["class"] == null ? typeof(Block) : world.api.BlockClasses[(string)json["class"]]);
            block.Code = new AssetLocation(domain, json["code"] + string.Concat(variant.Select(v => "-" + v.State)));
            block.BlockId = world.Blocks.Count;
            block.EntityClass = (string)json["entityClass"];
            block.Attributes = json["attributes"] == null ? null : new JsonObject(json["attributes"]);
            foreach (var (group, state) in variant) block.Variant[group] = state;
            // The game's own behaviors, which the mod does not register, are left out.
            block.BlockBehaviors = (json["behaviors"] ?? new JArray()).Where(b => world.api.BehaviorClasses.ContainsKey((string)b["name"])).Select(b =>
            {
                BlockBehavior behavior = (BlockBehavior)Activator.CreateInstance(world.api.BehaviorClasses[(string)b["name"]], block);
                behavior.Initialize(new JsonObject(b["properties"]));
                return behavior;
            }).ToArray();
            world.Blocks.Add(block);
        }
    }

    public (Player Server, ClientPlayer Client) AddPlayer(string uid, int clientId, Vec3d pos)
    {
        EntityPlayer entity = new() { Code = new AssetLocation("player"), Pos = pos, CameraPos = pos.AddCopy(0, 1.6, 0), EntityId = clientId };
        Player server = new() { PlayerUID = uid, ClientId = clientId, Entity = entity };
        ClientPlayer client = new() { PlayerUID = uid, ClientId = clientId, Entity = entity };
        Server.Players.Add(server); Server.Entities.Add(entity);
        Client.Players.Add(client); Client.Entities.Add(entity);
        return (server, client);
    }

    // Aims the player at box `box` of the block at pos and calls the block, in the client
    // world first, then in the server's (or only in the one given); returns the last answer.
    bool Call(string uid, BlockPos pos, int box, Func<Block, World, IPlayer, BlockSelection, bool> call, World only = null)
    {
        bool result = false;
        foreach (World world in only != null ? new[] { only } : Worlds)
        {
            Player player = (Player)world.PlayerByUid(uid);
            player.CurrentBlockSelection = new BlockSelection { Position = pos, Block = world.GetBlock(pos), SelectionBoxIndex = box };
            result = call(player.CurrentBlockSelection.Block, world, player, player.CurrentBlockSelection);
        }
        return result;
    }

    // Places the held stack at pos.
    public bool Place(string uid, ItemStack stack, BlockPos pos)
    {
        string failure = null;
        return Call(uid, pos, 0, (block, world, player, sel) => stack.Block.TryPlaceBlock(world, player, stack, sel, ref failure), Server);
    }

    // Right-click on box `box` at pos. While it answers true the player holds the button.
    public bool Interact(string uid, BlockPos pos, int box = 0)
    {
        bool handled = Call(uid, pos, box, (block, world, player, sel) => block.OnBlockInteractStart(world, player, sel));
        if (handled) holding[uid] = (pos, box, 0); else holding.Remove(uid);
        return handled;
    }

    // The player lets go of the button, or with a reason the held interaction is cancelled.
    public void Release(string uid, EnumItemUseCancelReason? cancelled = null)
    {
        if (holding.Remove(uid, out var held))
            Call(uid, held.Pos, held.Box, (block, world, player, sel) =>
            {
                if (cancelled != null) return block.OnBlockInteractCancel(held.Seconds, world, player, sel, cancelled.Value);
                block.OnBlockInteractStop(held.Seconds, world, player, sel);
                return true;
            });
    }

    // Runs the game on: each step, the held interactions go on until a side stops them,
    // both worlds call their tick listeners, and the client draws a frame.
    public void Advance(float seconds)
    {
        for (int ms = 0; ms < (int)Math.Round(seconds * 1000); ms += StepMs)
        {
            foreach (var (uid, before) in holding.ToArray())
            {
                var held = holding[uid] = before with { Seconds = before.Seconds + StepMs / 1000f };
                bool goOn = true;
                Call(uid, held.Pos, held.Box, (block, world, player, sel) => goOn &= block.OnBlockInteractStep(held.Seconds, world, player, sel));
                if (!goOn) Release(uid);
            }
            Server.Tick(StepMs);
            Client.Tick(StepMs);
            foreach (var (renderer, stage) in ClientApi.Renderers.ToArray()) renderer.OnRenderFrame(StepMs / 1000f, stage);
        }
    }

    // The player breaks the block at pos: its drops are spawned there and it is removed.
    public ItemStack[] Break(string uid, BlockPos pos)
    {
        ItemStack[] drops = Server.GetBlock(pos).GetDrops(Server, pos, Server.PlayerByUid(uid));
        foreach (ItemStack drop in drops) Server.SpawnItemEntity(drop, pos.ToVec3d().AddCopy(0.5, 0.5, 0.5));
        Server.SetBlock(0, pos);
        return drops;
    }

    // The hints the client shows for the block at pos, through Lang.
    public string[] Help(string uid, BlockPos pos)
    {
        WorldInteraction[] help = null;
        Call(uid, pos, 0, (block, world, player, sel) => (help = block.GetPlacedBlockInteractionHelp(world, sel, player)) != null, Client);
        return help.Select(w => (w.HotKeyCode == null ? "" : w.HotKeyCode + " + ") + w.MouseButton + ": " + Lang.Get(w.ActionLangCode)).ToArray();
    }

    // The game's crucible pouring units of molten metal into the liquid-metal sink at pos;
    // returns what stays in the crucible.
    public int Pour(BlockPos pos, ItemStack metal, int units, float temp = 1100)
    {
        if (Server.GetBlockEntity(pos) is not ILiquidMetalSink sink || !sink.CanReceiveAny || !sink.CanReceive(metal)) return units;
        sink.BeginFill(pos.ToVec3d().AddCopy(0.5, 1, 0.5));
        sink.ReceiveLiquidMetal(metal, ref units, temp);
        sink.OnPourOver();
        return units;
    }
}
