// The start: plays the game's part on the stand-in engine (stubs/), as a player would, and prints
// what the game would show.
using System;
using System.Linq;
using StandInGame;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

Game game = Game.Load(AppContext.BaseDirectory);
World server = game.Server;
var (alice, aliceClient) = game.AddPlayer("alice", 1, new Vec3d(5.5, 1, 8.5));
game.AddPlayer("bob", 2, new Vec3d(20.5, 1, 20.5));
ItemStack Stack(string code) => new(server.GetBlock(new AssetLocation(code)));
// Skip(1) leaves out the first registered block; the rest are grouped by class name, entity class
// and the names of their behavior classes run together, and each group prints as its count and
// that key.
Console.WriteLine("1. Blocks: " + string.Join(", ", server.Blocks.Skip(1).GroupBy(b => b.GetType().Name + " " + b.EntityClass
    + string.Concat(b.BlockBehaviors.Select(bh => bh.GetType().Name))).Select(g => g.Count() + " " + g.Key)));

// Counts the server sounds already reported, so that each Show lists only the sounds played since
// the call before it and says "silent" when there are none.
int heard = 0;
string Show(BlockPos pos)
{
    string sounds = string.Join(", ", server.Sounds.Skip(heard).Select(h => h.Location));
    heard = server.Sounds.Count;
    return server.GetBlock(pos).Code + ", " + (sounds == "" ? "silent" : sounds);
}

BlockPos book = new(5, 1, 5), other = new(4, 1, 5);
game.Place("alice", Stack("confession:book-0-north"), book);
Console.WriteLine("2. Placed: " + Show(book));
// Ctrl stays held for every interaction until it is released further down.
alice.Entity.Controls.CtrlKey = true;
// Two Ctrl + right-clicks on selection box 0, then three on box 1, each printing what Interact
// returned and the block and sounds that followed.
foreach (int box in new[] { 0, 0, 1, 1, 1 })
    Console.WriteLine((box == 0 ? "3. Ctrl + right-click, box 0: " : "4. Ctrl + right-click, box 1: ") + game.Interact("alice", book, box) + ", " + Show(book));
game.Place("alice", Stack("confession:book-10-north"), other);
// Called only to use up the placement sounds, so the next Show reports just the interaction's
// sounds.
Show(other);
Console.WriteLine("3. From page 10: " + game.Interact("alice", other, 0) + ", " + Show(other) + "; animations " + aliceClient.Animations.Count);
Console.WriteLine("6. Hints: " + string.Join("; ", game.Help("alice", book)));
alice.Entity.Controls.CtrlKey = false;
game.Interact("alice", book, 0);
// Single() throws unless the inventory holds exactly one stack and exactly one event was pushed,
// so this line also checks both counts.
Console.WriteLine("5. Picked up: " + Show(book) + "; inventory " + alice.Items.Single().Collectible.Code + "; event " + game.ServerApi.Events.Single().Name);
// With the first book already in the only slot, picking up the second has no room, and the one
// spawned stack is read back below.
alice.Slots = 1;
game.Interact("alice", other, 0);
var (stack, at) = server.Spawned.Single();
Console.WriteLine("   inventory full: " + Show(other) + "; dropped " + stack.Collectible.Code + " at " + at.X + "," + at.Y + "," + at.Z);
server.ClaimedBy[book] = "bob";
game.Place("alice", Stack("confession:book-0-north"), book);
Show(book);
Console.WriteLine("   on bob's land: " + game.Interact("alice", book, 0) + ", " + Show(book));
Console.WriteLine("6. Broken, drops " + game.Break("alice", book).Length + ": " + Show(book));

BlockPos bell = new(5, 1, 3);
game.Place("alice", Stack("confession:bell-copper-large-north"), bell);
Entity drifter = new() { Code = new AssetLocation("drifter-normal"), Pos = new Vec3d(8, 1, 3) };
server.Entities.Add(drifter);
int Meshes() => game.Client.Meshes[bell].Count;
int sounds = game.Client.Sounds.Count;
Console.Write("7. Bell at rest: " + Meshes() + " chunk meshes; held 6 s: ");
game.Interact("alice", bell);
// BellSimulation's 2 s period puts a swing end every second, at 0.5 s, 1.5 s and on to 5.5 s. Each
// one is a strike only once power has reached minStrikingPower.
game.Advance(6);
Console.WriteLine(Meshes() + " chunk mesh, " + game.ClientApi.Drawn.Count + " meshes drawn by the frames");
game.Release("alice");
game.Advance(4);
Console.WriteLine("8. Released, 4 s on: " + Meshes() + " chunk meshes, " + game.ClientApi.Drawn.Count + " drawn in all");
// Strikes are labelled A when their pitch equals that of the first loaded sound, otherwise B.
float pitchA = game.Client.LoadedSounds[0].Pitch;
Console.WriteLine("9. Strikes heard: " + string.Join(" ", game.Client.Sounds.Skip(sounds).Select(s => (s.Pitch == pitchA ? "A@" : "B@") + s.Pitch))
    + "; drifter's health " + drifter.Health);
// Block id 0 replaces the bell, which is what tears down its renderers and sounds.
server.SetBlock(0, bell);
Console.WriteLine("10. Removed: renderers " + game.ClientApi.Renderers.Count + ", sounds disposed " + game.Client.LoadedSounds.All(s => s.Disposed));

BlockPos mold = new(7, 1, 3);
server.SetBlock(server.GetBlock(new AssetLocation("confession:bellmold-large-north")).BlockId, mold);
// An empty mold is not full, so BlockBellMold's interaction returns false and nothing is opened.
Console.Write("11. Open the empty mold: " + game.Interact("alice", mold) + "; poured");
foreach (string metal in new[] { "copper", "tinbronze", "copper", "copper" })
{
    // ReceiveLiquidMetal keeps at most RequiredUnits minus the units already held, and the rest is
    // what Pour reports as left.
    int left = game.Pour(mold, new ItemStack(new Item { Code = new AssetLocation("game:ingot-" + metal) }), 200);
    TreeAttribute tree = new();
    server.GetBlockEntity(mold).ToTreeAttributes(tree);
    Console.Write(" " + metal + " 200: " + left + " left, " + (tree["units"] as IntAttribute).value + " units;");
}
// A full mold becomes the bell named by BellCode, for example confession:bell-copper-large-north
// for copper in a large, north-facing mold.
Console.WriteLine(" opened: " + game.Interact("alice", mold) + ", " + server.GetBlock(mold).Code);
