/*
 * Lets a placed book block be paged through and picked up. Each page is its own block variant,
 * coded as base, page number and facing. Interacting replaces the block at the clicked position
 * with the next or previous page variant, or takes the book into the player's inventory. Sounds
 * come from the block's attributes, which are read in Initialize. Breaking the block yields
 * nothing, and placing it picks the variant that faces the player.
 */
using System;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;



namespace SoundOfConfession
{
    public class BlockBehaviorBook : BlockBehavior, IInteractable
    {
        /// <summary>
        /// Highest page number, default 10. Flipping forward from this page goes back to page 0.
        /// </summary>
        private int lastPage;
        /// <summary>
        /// Name of the variant group that holds the horizontal facing. It is read on interaction
        /// and rewritten on placement.
        /// </summary>
        private string variantCode = "facing";
        /// <summary>
        /// Resolved against the block's own domain, and each sound plays only when its location is
        /// non-null.
        /// </summary>
        private AssetLocation PageSound;
        private AssetLocation PickUpSound;

        /// <summary>
        /// Working value that is parsed afresh from the selected block's page variant at the start
        /// of every interaction and then stepped by one.
        /// </summary>
        private int currentPage;

        public BlockBehaviorBook(Block block) : base(block)
        {

        }

        public override void Initialize(JsonObject properties)
        {
            lastPage = properties["lastPage"].AsInt(10);
            PageSound = AssetLocation.Create(block.Attributes?["PageSound"].AsString(null), block.Code.Domain);
            PickUpSound = AssetLocation.Create(block.Attributes?["PickUpSound"].AsString(null), block.Code.Domain);
            base.Initialize(properties);
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling)
        {

            // Players without use access on the claim get false, and handling is left unchanged.
            if (!world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.Use))
            {
                return false;
            }
            // Stops the default handling once the interaction is taken over here.
            handling = EnumHandling.PreventDefault;

            return DoExchange(world, byPlayer, blockSel.Position);
        }

        private bool DoExchange(IWorldAccessor world, IPlayer byPlayer, BlockPos pos)
        {
            // Codes are read from the player's current selection, not from pos; for a selected
            // "book-3-east", baseCode is "book" and facing is "east".
            string baseCode = byPlayer.CurrentBlockSelection.Block.Code.FirstCodePart();
            string facing = byPlayer.CurrentBlockSelection.Block.Variant[variantCode];

            ItemStack stack = new ItemStack(byPlayer.CurrentBlockSelection.Block, 1);

            // Blocks without a page variant are not handled, and the method returns false.
            if (byPlayer.CurrentBlockSelection.Block.Variant["page"] != null)
            {
                currentPage = int.Parse(byPlayer.CurrentBlockSelection.Block.Variant["page"]);
            }
            else
            {
                return false;
            }

            // turn page next
            if (byPlayer.Entity.Controls.CtrlKey && byPlayer.CurrentBlockSelection.SelectionBoxIndex == 0)
            {
                // Worked case with lastPage 10: page 3 becomes "confession:book-4-east", while
                // page 10 takes the else branch and becomes "confession:book-0-east".
                if (currentPage != lastPage)
                {
                    currentPage++;
                    Block nextPage = world.GetBlock(new AssetLocation("confession:" + baseCode + "-" + currentPage + "-" + facing));
                    if (nextPage != null)
                    {
                        (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
                        // Swaps the block in place, keeping its facing, then notifies the
                        // neighbours of the change.
                        world.BlockAccessor.SetBlock(nextPage.BlockId, pos, stack);
                        world.BlockAccessor.TriggerNeighbourBlockUpdate(pos);
                    }
                    else
                    {
                        return false;
                    }

                }
                else
                {
                    Block nextPage = world.GetBlock(new AssetLocation("confession:" + baseCode + "-0-" + facing));
                    if (nextPage != null)
                    {
                        (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
                        world.BlockAccessor.SetBlock(nextPage.BlockId, pos, stack);
                        world.BlockAccessor.TriggerNeighbourBlockUpdate(pos);
                    }
                    else
                    {
                        return false;
                    }
                }
                if (PageSound != null)
                {
                    world.PlaySoundAt(new AssetLocation(PageSound), pos.X, pos.Y, pos.Z, byPlayer);
                }
                
            }

            // turn page back
            else if (byPlayer.Entity.Controls.CtrlKey && byPlayer.CurrentBlockSelection.SelectionBoxIndex == 1)
            {
                // Paging back stops at page 0 without wrapping and returns false with no sound.
                if (currentPage != 0)
                {
                    currentPage--;
                    Block nextPage = world.GetBlock(new AssetLocation("confession:" + baseCode + "-" + currentPage + "-" + facing));
                    if (nextPage != null)
                    {
                        world.BlockAccessor.SetBlock(nextPage.BlockId, pos, stack);
                        world.BlockAccessor.TriggerNeighbourBlockUpdate(pos);
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
                if (PageSound != null)
                {
                    world.PlaySoundAt(new AssetLocation(PageSound), pos.X, pos.Y, pos.Z, byPlayer);
                }
            }

            // get item out
            else if ((!byPlayer.Entity.Controls.CtrlKey && byPlayer.CurrentBlockSelection.SelectionBoxIndex == 1)
                || (!byPlayer.Entity.Controls.CtrlKey && byPlayer.CurrentBlockSelection.SelectionBoxIndex == 0))
            {
                if (byPlayer.CurrentBlockSelection.Block != null)
                {
                    // The handed-out stack is always the north-facing variant of the current page.
                    // The book therefore keeps its page, and TryPlaceBlock sets the facing again
                    // later.
                    stack = new ItemStack(world.GetBlock(new AssetLocation("confession:" + baseCode + "-" + currentPage + "-" + "north")), 1);
                    if (!byPlayer.InventoryManager.TryGiveItemstack(stack))
                    {
                        // If the inventory cannot take it, the book is dropped at the block's
                        // centre, 0.1 above its base.
                        world.SpawnItemEntity(stack, pos.ToVec3d().AddCopy(0.5, 0.1, 0.5));
                    }
                    TreeAttribute tree = new TreeAttribute();
                    tree["itemstack"] = new ItemstackAttribute(stack.Clone());
                    tree["byentityid"] = new LongAttribute(byPlayer.Entity.EntityId);

                    // Raises the same event as an item pickup, carrying a copy of the stack and
                    // the collecting entity's id.
                    world.Api.Event.PushEvent("onitemcollected", tree);
                    // Block id 0 empties the position.
                    world.BlockAccessor.SetBlock(0, pos);
                    world.BlockAccessor.TriggerNeighbourBlockUpdate(pos);

                    if (PickUpSound != null)
                    {
                        world.PlaySoundAt(new AssetLocation(PickUpSound), pos.X, pos.Y, pos.Z, byPlayer);
                    }

                }
            }
            return true;
            
        }


        /// <summary>
        /// Right-click with Ctrl flips a page, and a plain right-click picks the book up.
        /// </summary>
        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer, ref EnumHandling handled)
        {
            return new WorldInteraction[]{new() {
                ActionLangCode = "confession:blockhelp-book-flip-page",
                HotKeyCode = "ctrl",
                MouseButton = EnumMouseButton.Right,
                }
            ,
            new() {
                ActionLangCode = "confession:blockhelp-book-pickup",
                MouseButton = EnumMouseButton.Right,
            }

        };

        }
        public override ItemStack[] GetDrops(
            IWorldAccessor world,
            BlockPos pos,
            IPlayer byPlayer,
            ref float dropChanceMultiplier,
            ref EnumHandling handling
        )
        {
            // Breaking the block gives no drops and plays only a tool-break sound at the block's
            // centre, so the book itself is lost.
            handling = EnumHandling.PreventDefault;

            world.PlaySoundAt(new AssetLocation("sounds/effect/toolbreak"), pos.X + 0.5d, pos.Y + 0.5d, pos.Z + 0.5d, null, false, 12, 1);

            return new ItemStack[0];

        }
        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack,
            BlockSelection blockSel, ref EnumHandling handling, ref string failureCode)
        {
            handling = EnumHandling.PreventDefault;

            // The first entry is the horizontal facing suggested from the player and the clicked
            // face.
            BlockFacing[] facings = Block.SuggestedHVOrientation(byPlayer, blockSel);

            // Only the facing part of the code is replaced, so "book-4-north" can become
            // "book-4-east" and the page is kept.
            AssetLocation loc = block.CodeWithVariant(variantCode, facings[0].Code);
            Block rotatedBlock = world.BlockAccessor.GetBlock(loc);
            if (rotatedBlock == null)
            {
                // Placement fails loudly when the block has no variant for the suggested facing.
                throw new NullReferenceException(
                    "Unable to to find a rotated block with code "
                    + loc.ToString()
                    + ", you're maybe missing the side variant group of have a dash in your block code"
                );
            }

            // The rotated variant runs its own placement checks and placement, and failureCode is
            // set through that call.
            if (rotatedBlock.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode))
            {
                rotatedBlock.DoPlaceBlock(world, byPlayer, blockSel, itemstack);
                return true;
            }
            return false;
        }
    }
}
