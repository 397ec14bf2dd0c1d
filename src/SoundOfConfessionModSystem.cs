/*
 * Registers the mod's block, block entity and block behavior classes under string names, so block
 * definitions can refer to them by those names. Start takes the common ICoreAPI, so the same
 * registrations are made on whichever side loads the mod.
 */
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.API.Util;

namespace SoundOfConfession
{
    public class SoundOfConfessionModSystem : ModSystem
    {
        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            api.RegisterBlockClass("BlockBell", typeof(BlockBell));
            api.RegisterBlockClass("BlockBellMold", typeof(BlockBellMold));
            api.RegisterBlockEntityClass("BlockEntityBell", typeof(BlockEntityBell));
            api.RegisterBlockEntityClass("BlockEntityBellMold", typeof(BlockEntityBellMold));
            api.RegisterBlockBehaviorClass("BlockBehaviorBook", typeof(BlockBehaviorBook));
        }
    }
}
