using Vintagestory.API.Common;

namespace SoundOfConfession
{
    /// <summary>
    /// A bell mold; right-clicking a full one breaks it open and leaves the bell it cast in its place.
    /// </summary>
    public class BlockBellMold : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (!(world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityBellMold mold) || !mold.IsFull)
            {
                return false;
            }

            Block bell = world.GetBlock(mold.BellCode(mold.metal));
            world.BlockAccessor.SetBlock(bell.BlockId, blockSel.Position);
            return true;
        }
    }
}
