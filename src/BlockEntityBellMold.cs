using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace SoundOfConfession
{
    /// <summary>
    /// A mold that the game's crucible pours one metal into; once it holds its required units,
    /// it can be broken open to leave a bell of that metal.
    /// </summary>
    public class BlockEntityBellMold : BlockEntity, ILiquidMetalSink
    {
        // The metal poured in, the last part of the poured stack's code such as "copper"; null
        // while empty.
        internal string metal;
        private int units;

        private int RequiredUnits => Block.Attributes["requiredUnits"].AsInt();

        public bool IsFull => units >= RequiredUnits;

        public bool CanReceiveAny => !IsFull;

        /// <summary>
        /// The bell this mold casts from the metal: the mold's own size and side.
        /// </summary>
        internal AssetLocation BellCode(string metal)
        {
            return new AssetLocation("confession:bell-" + metal + "-" + Block.Variant["size"] + "-" + Block.Variant["side"]);
        }

        public bool CanReceive(ItemStack key)
        {
            string poured = key.Collectible.LastCodePart();
            return (metal == null || metal == poured) && Api.World.GetBlock(BellCode(poured)) != null;
        }

        public void BeginFill(Vec3d hitPosition)
        {
        }

        public void ReceiveLiquidMetal(ItemStack key, ref int transferedAmount, float temp)
        {
            int taken = Math.Min(transferedAmount, RequiredUnits - units);
            metal = key.Collectible.LastCodePart();
            units += taken;
            transferedAmount -= taken;
            MarkDirty();
        }

        public void OnPourOver()
        {
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            metal = (tree["metal"] as StringAttribute)?.value;
            units = (tree["units"] as IntAttribute)?.value ?? 0;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree["metal"] = new StringAttribute(metal);
            tree["units"] = new IntAttribute(units);
        }
    }
}
