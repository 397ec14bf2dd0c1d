// The jobs of the mod, loaded through the stand-in engine as the example loads it.
using System;
using System.Linq;
using SoundOfConfession;
using StandInGame;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Xunit;

public class Tests
{
    /// <summary>
    /// Each test gets a new instance, so every test starts from a fresh load; the output folder
    /// must hold modinfo.json, the mod's dll and its assets.
    /// </summary>
    Game game = Game.Load(AppContext.BaseDirectory);
    Player alice, bob;
    BlockPos pos = new(5, 1, 5);

    public Tests()
    {
        // Alice stands at larger z than pos, to its south, and Bob at smaller z, to its north;
        // their client ids are 1 and 2, which Ringers reports.
        alice = game.AddPlayer("alice", 1, new Vec3d(5.5, 1, 8.5)).Server;
        bob = game.AddPlayer("bob", 2, new Vec3d(5.5, 1, 1.5)).Server;
    }

    Block Of(string code) => game.Server.GetBlock(new AssetLocation(code));
    void Set(string code) => game.Server.SetBlock(Of(code).BlockId, pos);
    string At() => game.Server.GetBlock(pos).Code.ToString();
    string[] Sounds() => game.Server.Sounds.Select(s => s.Location.ToString()).ToArray();
    int[] Ringers(World world)
    {
        TreeAttribute tree = new();
        world.GetBlockEntity(pos).ToTreeAttributes(tree);
        // Reads the ringers' client ids back through the block entity's saved tree, so the check
        // covers what is sent to the client, not just a field.
        return (tree["clientIdsRinging"] as IntArrayAttribute).value;
    }
    /// <summary>
    /// Counts the meshes the bell last gave the chunk at pos: 4 at rest and 1 while it swings, per
    /// the tests below.
    /// </summary>
    int ChunkMeshes() => game.Client.Meshes[pos].Count;

    [Fact]
    public void LoadingRegistersTheClassesTheBlocktypesUse()
    {
        Assert.IsType<BlockBell>(Of("confession:bell-tinbronze-large-west"));
        Assert.IsType<BlockBellMold>(Of("confession:bellmold-large-south"));
        Assert.IsType<BlockBehaviorBook>(Of("confession:book-10-east").BlockBehaviors.Single());
        Set("confession:bell-copper-large-north");
        Assert.IsType<BlockEntityBell>(game.Client.GetBlockEntity(pos));
        Set("confession:bellmold-large-north");
        Assert.IsType<BlockEntityBellMold>(game.Server.GetBlockEntity(pos));
    }

    [Fact]
    public void PlacingABookFacesThePlayer()
    {
        Assert.True(game.Place("alice", new ItemStack(Of("confession:book-0-north")), pos));
        // Alice stands to the south, so the north item is placed as the south variant, turned
        // towards her.
        Assert.Equal("confession:book-0-south", At());
    }

    [Fact]
    public void TurningForwardKeepsTheFacingAndWrapsFromTheLastPage()
    {
        Set("confession:book-9-east");
        alice.Entity.Controls.CtrlKey = true;
        Assert.True(game.Interact("alice", pos, 0));
        Assert.Equal("confession:book-10-east", At());
        game.Interact("alice", pos, 0);
        // From page 10, turning forward wraps to page 0; each turn plays one pageturn sound and
        // starts one first-person animation on the client.
        Assert.Equal("confession:book-0-east", At());
        Assert.Equal(new[] { "confession:sounds/block/pageturn", "confession:sounds/block/pageturn" }, Sounds());
        Assert.Equal(2, game.Client.Player is ClientPlayer p ? p.Animations.Count : 0);
    }

    [Fact]
    public void TurningBackStopsAtPageZero()
    {
        Set("confession:book-1-south");
        alice.Entity.Controls.CtrlKey = true;
        Assert.True(game.Interact("alice", pos, 1));
        Assert.Equal("confession:book-0-south", At());
        // Box 1 with ctrl turns back; at page 0 the interaction answers false, changes nothing and
        // makes no further sound.
        Assert.False(game.Interact("alice", pos, 1));
        Assert.Equal("confession:book-0-south", At());
        Assert.Single(Sounds());
    }

    [Fact]
    public void PickingUpGivesTheNorthBookDropsItWhenFullAndSparesClaimedLand()
    {
        Set("confession:book-4-west");
        game.Interact("alice", pos, 1);
        // Without ctrl the book is picked up, and the given stack is always the north variant at
        // its page, whatever the facing.
        Assert.Equal("confession:book-4-north", alice.Items.Single().Collectible.Code.ToString());
        Assert.Equal("onitemcollected", game.ServerApi.Events.Single().Name);
        Assert.Equal("game:air", At());
        Assert.Equal(new[] { "confession:sounds/block/bookpickup" }, Sounds());

        alice.Slots = 1;
        Set("confession:book-2-west");
        // With Slots set to 1 and one book already held, the give fails and the book is spawned in
        // the world instead.
        game.Interact("alice", pos, 0);
        var dropped = game.Server.Spawned.Single();
        Assert.Equal("confession:book-2-north", dropped.Stack.Collectible.Code.ToString());
        // The drop lands at the block's centre in x and z, 0.1 above its base: 5 + 0.5 and 1 +
        // 0.1.
        Assert.Equal((5.5, 1.1, 5.5), (dropped.Pos.X, dropped.Pos.Y, dropped.Pos.Z));

        Set("confession:book-0-north");
        game.Server.ClaimedBy[pos] = "bob";
        Assert.False(game.Interact("alice", pos, 0));
        Assert.Equal("confession:book-0-north", At());
        // On Bob's claim Alice is refused, the book stays and no third sound is added.
        Assert.Equal(2, Sounds().Length);
    }

    [Fact]
    public void BreakingABookDropsNothingAndShowsTheHints()
    {
        Set("confession:book-0-north");
        Assert.Equal(new[] { "ctrl + Right: Turn the page (left side back, right side forward)", "Right: Pick up the book" }, game.Help("alice", pos));
        Assert.Empty(game.Break("alice", pos));
        Assert.Equal(new[] { "game:sounds/effect/toolbreak" }, Sounds());
    }

    [Fact]
    public void RingingLastsWhileAnyRingerHoldsAndReachesTheClientByClientId()
    {
        Set("confession:bell-copper-large-north");
        game.Interact("alice", pos);
        game.Interact("bob", pos);
        game.Advance(0.5f);
        game.Release("alice");
        // Bob, client id 2, still holds after Alice lets go, so the bell keeps ringing and gives
        // the chunk one mesh.
        Assert.Equal(new[] { 2 }, Ringers(game.Server));
        Assert.Equal(1, ChunkMeshes());
        game.Release("bob", EnumItemUseCancelReason.MovedAway);
        Assert.Empty(Ringers(game.Server));

        // Rung on the server alone, the client learns the ringer from the server's tree.
        ((BlockEntityBell)game.Server.GetBlockEntity(pos)).SetPlayerRinging(bob, true);
        Assert.Equal(new[] { 2 }, Ringers(game.Client));
        // Drops Bob's client player, so the next advance runs with a ringing client id that has no
        // player in the client world; the test only needs that not to throw.
        game.Client.Players.RemoveAt(1);
        game.Advance(0.1f);
    }

    [Fact]
    public void TheSwingGrowsToMaxAngleThenDiesAwayToStandingStill()
    {
        int changed = 0;
        BellSimulation sim = new(() => changed++, 1, 45, 2, 3, 0.5f);
        sim.SetPoweredState(true);
        float widest = 0;
        // The for's update part runs after each step, so widest takes the angle reached by every
        // step; PI/4 is 45 degrees.
        for (int i = 0; i < 40; i++, widest = Math.Max(widest, Math.Abs(sim.bellAngle))) sim.IncrementSimulationTime(0.1f);
        Assert.Equal(GameMath.PI / 4, widest, 3);
        sim.SetPoweredState(false);
        for (int i = 0; i < 29; i++) sim.IncrementSimulationTime(0.1f);
        // 2.9 s after power is cut the bell still moves, and by 3.1 s it stands still at zero; the
        // callback ran twice over the whole run.
        Assert.False(sim.isStandingStill);
        sim.IncrementSimulationTime(0.2f);
        Assert.True(sim.isStandingStill);
        Assert.Equal((0f, 0f), (sim.bellAngle, sim.clapperAngle));
        Assert.Equal(2, changed);
    }

    [Fact]
    public void StrikesAlternateSidesOnlyAboveMinStrikingPower()
    {
        BellSimulation sim = new(() => { }, 1, 45, 10, 1, 0.5f);
        sim.SetPoweredState(true);
        string sides = "";
        for (int i = 0; i < 150; i++, sim.IncrementSimulationTime(0.1f))
            if (sim.IsStriking()) sides += sim.bellAngle < 0 ? "A" : "B";
        // Power passes 0.5 after 5 s; the swing ends every second from 0.5 s on, at 5.5 s above 0.
        Assert.Equal("BABABABABA", sides);
    }

    [Fact]
    public void StrikesSoundOnTheClientAndHurtDriftersInRange()
    {
        Set("confession:bell-copper-large-north");
        Entity near = new() { Code = new AssetLocation("drifter-normal"), Pos = new Vec3d(8, 1, 5) };
        Entity far = new() { Code = new AssetLocation("drifter-normal"), Pos = new Vec3d(20, 1, 5) };
        game.Server.Entities.AddRange(new[] { near, far });
        game.Interact("alice", pos);
        game.Advance(4);
        Assert.Equal(new[] { 0.99f, 1, 0.99f }, game.Client.Sounds.Select(s => s.Pitch));
        // The near drifter is 3 blocks from the bell and the far one 15; three strikes in 4 s
        // match the three pitches heard, each strike taking 2 from 20.
        Assert.Equal(20 - 3 * 2, near.Health);
        Assert.Equal(20, far.Health);
    }

    [Fact]
    public void AtRestTheChunkHoldsTheBellWhileSwingingTheRendererDrawsIt()
    {
        Set("confession:bell-copper-large-east");
        MeshPool rest = game.Client.Meshes[pos];
        Assert.Equal(4, rest.Count);
        // Turned to the east, the frame's beam runs along z; the bell hangs from the frame's point.
        Assert.Equal(1, rest[0].xyz.Where((v, i) => i % 3 == 2).Max(), 3);
        Assert.Equal(13 / 16f, rest[2].xyz.Where((v, i) => i % 3 == 1).Max(), 3);
        game.Advance(0.1f);
        Assert.Empty(game.ClientApi.Drawn);
        game.Interact("alice", pos);
        game.Advance(1);
        Assert.Equal(1, ChunkMeshes());
        var drawn = game.ClientApi.Drawn;
        // One second is 50 steps of 20 ms, and each frame draws three meshes; the first two share
        // a model matrix and the third moves on its own.
        Assert.Equal(3 * 50, drawn.Count);
        Assert.Equal(drawn[0].ModelMatrix, drawn[1].ModelMatrix);
        Assert.NotEqual(drawn[0].ModelMatrix, drawn[2].ModelMatrix);
        game.Release("alice");
        // Five seconds after release the bell has come to rest and hands the chunk its four meshes
        // again.
        game.Advance(5);
        Assert.Equal(4, ChunkMeshes());

        game.Server.SetBlock(0, pos);
        // Removing the block must unregister its renderer and dispose every sound it loaded;
        // unloading the block entity must unregister the renderer as well.
        Assert.Empty(game.ClientApi.Renderers);
        Assert.All(game.Client.LoadedSounds, s => Assert.True(s.Disposed));
        Set("confession:bell-copper-large-east");
        game.Client.GetBlockEntity(pos).OnBlockUnloaded();
        Assert.Empty(game.ClientApi.Renderers);
    }

    ItemStack Metal(string code) => new(new Item { Code = new AssetLocation(code) });

    [Fact]
    public void AFullMoldOfOneMetalBreaksOpenIntoItsBell()
    {
        Set("confession:bellmold-large-west");
        Assert.Equal(0, game.Pour(pos, Metal("game:ingot-copper"), 300));
        // The first 300 units of copper are all taken; tin bronze is refused while the mold holds
        // copper, and all 50 units come back.
        Assert.Equal(50, game.Pour(pos, Metal("game:ingot-tinbronze"), 50));
        Assert.False(game.Interact("alice", pos));
        Assert.Equal("confession:bellmold-large-west", At());
        // Only 200 more units fit, 500 in all, and then the full mold of one metal breaks open
        // into the copper bell, keeping the west facing.
        Assert.Equal(100, game.Pour(pos, Metal("game:ingot-copper"), 300));
        Assert.True(game.Interact("alice", pos));
        Assert.Equal("confession:bell-copper-large-west", At());
    }
}
