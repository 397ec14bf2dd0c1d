/*
 * Runs a bell block that swings and rings while at least one player holds it ringing. Ringers are
 * kept as player UIDs with start times, and their count switches a BellSimulation on or off
 * through updateRingingState. The server sends the ringer set to clients as client ids through the
 * tree attributes, and each client rebuilds its own map from them. Every 100 ms, while the bell
 * strikes, the server damages nearby entities whose code path contains "drifter", and the client
 * plays one of two sounds. Meshes and attachment points are read from shape assets and cached per
 * block code, and mesh scaling reads bellSimulation, so Initialize must run before tesselation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace SoundOfConfession
{
    public class BlockEntityBell : BlockEntity
    {
        /// <summary>
        /// Player UID mapped to the world elapsed milliseconds at which that player started
        /// ringing; only current ringers have entries.
        /// </summary>
        private Dictionary<string, long> playersRinging = new();
        /// <summary>
        /// On the client this comes from the server's id list, which may hold ids with no matching
        /// player, so it can differ from playersRinging.Count.
        /// </summary>
        private int quantityPlayersRinging;


        BellRenderer renderer;

        BellSimulation bellSimulation;

        ILoadedSound bellSoundA;
        ILoadedSound bellSoundB;

        public string Orientation => Block.LastCodePart();
        /// <summary>
        /// Mesh yaw from the last part of the block code: north 0, west π/2, south π, east 3π/2,
        /// and any other value 0.
        /// </summary>
        public float AngleYRad
        {
            get
            {
                float angleRad = 0;
                switch (Block.LastCodePart())
                {
                    case "north":
                        angleRad = 0f;
                        break;
                    case "west":
                        angleRad = GameMath.PIHALF;
                        break;
                    case "south":
                        angleRad = GameMath.PI;
                        break;
                    case "east":
                        angleRad = GameMath.PI + GameMath.PIHALF;
                        break;
                    default:
                        angleRad = 0f;
                        break;
                }
                return angleRad;
            }
        }

        /// <summary>
        /// Second and third code parts from the end, counted the same way as Orientation.
        /// </summary>
        public string BellSize => Block.LastCodePart(1);

        public string Material => Block.LastCodePart(2);

        /// <summary>
        /// Powered state from the previous updateRingingState call, so the simulation is only told
        /// when the state changes.
        /// </summary>
        bool beforePowered;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            // Registered on both sides; Every100ms branches on the side.
            RegisterGameTickListener(Every100ms, 100);

            // Handed to the simulation so a change it reports re-tesselates this block.
            void onChanged() => Api.World.BlockAccessor.MarkBlockDirty(Pos);

            if (Block.Attributes != null)
            {
                // Each setting falls back to its own default when the attribute is absent.
                bellSimulation = new BellSimulation(
                     onChanged
                    , bellScaleFactor: Block.Attributes["bellScaleFactor"].AsFloat(1)
                    , maxAngle: Block.Attributes["maxAngle"].AsFloat(45f)
                    , rampUpTime: Block.Attributes["rampUpTime"].AsFloat(1f)
                    , rampDownTime: Block.Attributes["rampDownTime"].AsFloat(1f)
                    , minStrikingPower: Block.Attributes["minStrikingPower"].AsFloat(0.5f)
                );
            }
            else
            {
                // Blocks without attributes get fixed settings, which differ from the
                // per-attribute defaults above.
                bellSimulation = new BellSimulation(onChanged, 1, 60, 5, 10, 0.7f);
            }

            if (api.Side == EnumAppSide.Client)
            {
                // Sounds are loaded once per instance and reused for every strike.
                if (bellSoundA == null && bellSoundB == null)
                {
                    // Placed at the block's horizontal centre, a quarter block up; DisposeOnFinish
                    // is false so the same sound can be started again on later strikes.
                    bellSoundA = ((IClientWorldAccessor)api.World).LoadSound(new SoundParams()
                    {
                        Location = new AssetLocation("confession", Block.Attributes != null ? Block.Attributes["bellSoundA"].AsString() : "sounds/block/bell-large.ogg"),
                        ShouldLoop = false,
                        Position = Pos.ToVec3f().Add(0.5f, 0.25f, 0.5f),
                        DisposeOnFinish = false,
                        Volume = 1,
                        Range = Block.Attributes["enemyDamageRadius"].AsFloat(0),
                        ReferenceDistance = 16,
                        SoundType = EnumSoundType.AmbientGlitchunaffected,
                    });

                    bellSoundB = ((IClientWorldAccessor)api.World).LoadSound(new SoundParams()
                    {
                        Location = new AssetLocation("confession", Block.Attributes != null ? Block.Attributes["bellSoundA"].AsString() : "sounds/block/bell-large.ogg"),
                        ShouldLoop = false,
                        Position = Pos.ToVec3f().Add(0.5f, 0.25f, 0.5f),
                        DisposeOnFinish = false,
                        Volume = 1,
                        Range = Block.Attributes["enemyDamageRadius"].AsFloat(0),
                        ReferenceDistance = 16,
                        SoundType = EnumSoundType.AmbientGlitchunaffected,
                    });

                    if (Block.Attributes != null)
                    {
                        bellSoundA.SetPitch(Block.Attributes["bellSoundPitch"].AsFloat(1));
                        // The second sound is pitched 1% lower, so a pitch of 1 gives 0.99 and the
                        // two swing directions sound slightly different.
                        bellSoundB.SetPitch(Block.Attributes["bellSoundPitch"].AsFloat(1) * 0.99f);
                    }
                }

                // The renderer gets clones, so it works on its own copies and not on the meshes
                // held in the object cache.
                renderer = new BellRenderer(
                    api as ICoreClientAPI,
                    Pos,
                    bellSimulation,
                    GetOrCreateMesh("bell").Clone(),
                    GetOrCreateMesh("clapper").Clone(),
                    GetOrCreateMesh("rotor").Clone(),
                    GetOrLoadAttachmentPoint("RotorAxis"),
                    AngleYRad
                );
                (api as ICoreClientAPI).Event.RegisterRenderer(renderer, EnumRenderStage.Opaque, "bell");
            }
            // Forces a re-tesselation now that the simulation exists, since OnTesselation reads
            // its standing-still state.
            Api.World.BlockAccessor.MarkBlockDirty(Pos);
        }

        public void SetPlayerRinging(IPlayer player, bool playerRinging)
        {
            // A player who starts again gets a new start time; removing a UID that is not present
            // changes nothing.
            if (playerRinging) playersRinging[player.PlayerUID] = Api.World.ElapsedMilliseconds;
            else playersRinging.Remove(player.PlayerUID);

            quantityPlayersRinging = playersRinging.Count;
            updateRingingState();
        }


        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);

            // Only the client rebuilds the map; on the server playersRinging is filled by
            // SetPlayerRinging calls.
            if (worldForResolving.Side == EnumAppSide.Client)
            {
                // The server sends client ids rather than player UIDs. Entries whose id or player
                // is gone are dropped, and matched ids are removed from the list, so any ids left
                // are new ringers. Players already listed keep their original start time.
                List<int> clientIds = new List<int>((tree["clientIdsRinging"] as IntArrayAttribute).value);
                // Taken before the loop below removes matched ids, so it also counts ids whose
                // player cannot be found.
                quantityPlayersRinging = clientIds.Count;

                // Iterates over a copy of the keys because entries are removed inside the loop.
                foreach (var key in playersRinging.Keys.ToArray())
                {
                    var plr = Api.World.PlayerByUid(key);
                    if (plr == null || !clientIds.Contains(plr.ClientId)) playersRinging.Remove(key);
                    else clientIds.Remove(plr.ClientId);
                }

                for (int i = 0; i < clientIds.Count; i++)
                {
                    // An id with no matching player adds no entry but still counts toward
                    // quantityPlayersRinging.
                    var newplr = worldForResolving.AllPlayers.FirstOrDefault(p => p.ClientId == clientIds[i]);
                    if (newplr != null)
                    {
                        playersRinging.Add(newplr.PlayerUID, worldForResolving.ElapsedMilliseconds);
                    }
                }

                updateRingingState();
            }
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);

            // A UID that no longer resolves to a player is left out, so the client never receives
            // it.
            List<int> clientIds = new List<int>();

            foreach (var val in playersRinging)
            {
                var plr = Api.World.PlayerByUid(val.Key);
                if (plr != null) clientIds.Add(plr.ClientId);
            }

            tree["clientIdsRinging"] = new IntArrayAttribute(clientIds.ToArray());
        }

        private void updateRingingState()
        {
            // Does nothing while Api is unset; beforePowered then keeps its old value.
            if (Api?.World == null)
            {
                return;
            }

            // For example, going from 0 to 1 ringer turns it on, 1 to 2 changes nothing, and 1 to
            // 0 turns it off.
            bool nowPowered = quantityPlayersRinging > 0;

            if (nowPowered != beforePowered)
            {
                Api.World.BlockAccessor.MarkBlockDirty(Pos);
                if (Api.Side == EnumAppSide.Server)
                {
                    // On the server this also sends the tree attributes, and with them the ringer
                    // ids, to clients.
                    MarkDirty();
                }
                bellSimulation.SetPoweredState(nowPowered);
            }

            beforePowered = nowPowered;
        }


        private void Every100ms(float dt)
        {
            if (Api.Side == EnumAppSide.Client)
            {
                if (bellSimulation.IsStriking())
                {
                    // A negative angle plays the first sound; zero or positive plays the second.
                    if (bellSimulation.bellAngle < 0)
                    {
                        bellSoundA?.Start(); bellSoundA?.SetVolume(1);
                    }
                    else
                    {
                        bellSoundB?.Start(); bellSoundB?.SetVolume(1);
                    }
                }
            }
            else
            {
                if (bellSimulation.IsStriking())
                {
                    // The same radius is used horizontally and vertically, and damage is applied
                    // on every 100 ms tick for as long as the simulation reports a strike.
                    foreach (var entity in Api.World.GetEntitiesAround(Pos.ToVec3d(), Block.Attributes["EnemyDamageRadius"].AsFloat(0), Block.Attributes["EnemyDamageRadius"].AsFloat(0), foundEntity => { return foundEntity.Code.Path.Contains("drifter"); }))
                    {
                        entity.ReceiveDamage(new DamageSource()
                        {
                            Source = EnumDamageSource.Machine,
                            SourceBlock = Block,
                            Type = EnumDamageType.Fire,
                            SourcePos = Pos.ToVec3d(),
                        }, Block.Attributes["EnemyDamage"].AsFloat(0));
                    }
                }
                // The simulation only advances on the server, and the block entity is marked dirty
                // on each tick while the bell moves.
                if (!bellSimulation.isStandingStill)
                {
                    bellSimulation.IncrementSimulationTime(dt);
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// Returns null when the block at Pos is air or has no attributes; the cache key is the
        /// block code plus the name, so every bell with the same code shares the result.
        /// </summary>
        internal Vec3f GetOrLoadAttachmentPoint(string name)
        {
            Block block = Api.World.BlockAccessor.GetBlock(Pos);
            if (block.BlockId == 0 || block.Attributes == null) return null;

            if (Api.ObjectCache.TryGetValue(Block.Code + name, out object point))
            {
                return (Vec3f)point;
            }

            Vec3f vec = LoadAttachmentPoint(name);
            Api.ObjectCache[Block.Code + name] = vec;
            return vec;
        }

        /// <summary>
        /// RotorAxis and BellAttachmentFrame are read from the frame shape and BellAttachmentBell
        /// from the bell shape; any other name gives null.
        /// </summary>
        private Vec3f LoadAttachmentPoint(string name)
        {
            string path;
            switch (name)
            {
                case "RotorAxis":
                case "BellAttachmentFrame":
                    path = Block.Attributes["shapes"]["frame"].AsString();
                    break;
                case "BellAttachmentBell":
                    path = Block.Attributes["shapes"]["bell"].AsString();
                    break;
                default:
                    return null;
            }

            Shape shape = Api.Assets.TryGet(new AssetLocation("confession", path + ".json")).ToObject<Shape>();
            // References are resolved before the elements are searched.
            shape.ResolveReferences(Api.Logger, "");

            // Only the shape's top-level elements are searched, and the first point whose code
            // matches is returned.
            foreach (var elem in shape.Elements)
            {
                if (elem.AttachmentPoints != null)
                {
                    foreach (var pnt in elem.AttachmentPoints)
                    {
                        if (pnt.Code == name)
                        {
                            return new Vec3f((float)pnt.PosX, (float)pnt.PosY, (float)pnt.PosZ);
                        }
                    }
                }
            }

            // When no point matches, a zero vector is returned, and the caller caches it like any
            // other result.
            return new Vec3f();
        }

        /// <summary>
        /// Uses the same object cache and key form as the attachment points, and casts Api to the
        /// client API, so it only runs on the client.
        /// </summary>
        internal MeshData GetOrCreateMesh(string name)
        {
            if (Api.ObjectCache.TryGetValue(Block.Code + name, out object point))
            {
                return (MeshData)point;
            }
            else
            {
                Shape shape = Api.Assets.TryGet(new AssetLocation("confession", Block.Attributes["shapes"][name].AsString() + ".json")).ToObject<Shape>();
                ((ICoreClientAPI)Api).Tesselator.TesselateShape(
                    Block,
                    shape,
                    out MeshData mesh
                );
                // Bell and clapper are scaled by the simulation scale about the bell's attachment
                // point, then shifted so that point lands on the frame's. For example, a bell
                // point of (8,4,8) and a frame point of (8,12,8) give a shift of (0,0.5,0) blocks.
                if (name == "bell" || name == "clapper")
                {
                    mesh.Scale(
                        GetOrLoadAttachmentPoint("BellAttachmentBell") / 16f,
                        bellSimulation.scale,
                        bellSimulation.scale,
                        bellSimulation.scale
                    )
                    .Translate(
                        (GetOrLoadAttachmentPoint("BellAttachmentFrame") - GetOrLoadAttachmentPoint("BellAttachmentBell")) / 16f
                    );
                }
                Api.ObjectCache[Block.Code + name] = mesh;
                return mesh;
            }
        }

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
        {
            if (Block == null)
            {
                return false;
            }

            // The frame is always added, turned about the bottom centre of the block by AngleYRad.
            mesher.AddMeshData(GetOrCreateMesh("frame")
                .Clone()
                .Rotate(new Vec3f(0.5f, 0.0f, 0.5f), 0.0f, AngleYRad, 0.0f));

            // While the bell moves, only the frame is tesselated here.
            if (bellSimulation.isStandingStill)
            {
                mesher.AddMeshData(GetOrCreateMesh("rotor")
                    .Clone()
                    .Rotate(new Vec3f(0.5f, 0.0f, 0.5f), 0.0f, AngleYRad, 0.0f));

                mesher.AddMeshData(GetOrCreateMesh("bell")
                    .Clone()
                    .Rotate(new Vec3f(0.5f, 0.0f, 0.5f), 0.0f, AngleYRad, 0.0f));

                mesher.AddMeshData(GetOrCreateMesh("clapper")
                    .Clone()
                    .Rotate(new Vec3f(0.5f, 0.0f, 0.5f), 0.0f, AngleYRad, 0.0f));
            }

            return true;
        }

        // Unloading frees the renderer and sounds; a reload makes them anew.
        public override void OnBlockUnloaded()
        {
            OnBlockRemoved();
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();


            // Set to null so a second call, such as unload followed by removal, does not dispose
            // the renderer again.
            renderer?.Dispose();
            renderer = null;


            if (bellSoundA != null)
            {
                // Stopped before it is disposed so no playback is cut off mid-dispose.
                bellSoundA.Stop();
                bellSoundA.Dispose();
            }
            if (bellSoundB != null)
            {
                bellSoundB.Stop();
                bellSoundB.Dispose();
            }
        }
    }
}
