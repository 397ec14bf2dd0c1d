using Vintagestory.API.Common;

namespace SoundOfConfession
{
    /// <summary>
    /// A bell that players ring by holding right-click on it; each of them rings until they
    /// release or the interaction is cancelled.
    /// </summary>
    public class BlockBell : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            (world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityBell)?.SetPlayerRinging(byPlayer, true);
            return true;
        }

        public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            return true;
        }

        public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            (world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityBell)?.SetPlayerRinging(byPlayer, false);
        }

        public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason)
        {
            OnBlockInteractStop(secondsUsed, world, byPlayer, blockSel);
            return true;
        }
    }
}
