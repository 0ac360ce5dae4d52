/*
 * Keeps sending the player to room "gbj" through the helper's teleport, on every frame they stay
 * inside this trigger, unless the mod save's finale golden flag is set or the save file is exempt.
 */
using Microsoft.Xna.Framework;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Celeste.Mod.ZalrotraHelper;

namespace Celeste.Mod.BrisaniaDSides
{
    [CustomEntity("BrisaniaDSides/AntiDebugTrigger")]
    public class AntiDebugTrigger : Trigger
    {
        public AntiDebugTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
        }
        public override void OnStay(Player player) {
            base.OnStay(player);
            Level level = Scene as Level;
            // The exemption needs the save file's name to match "DevTester" exactly, case
            // included.
            bool developSaveFile = SaveData.Instance.Name == "DevTester";
            if (!BrisaniaDSides.DSidesSaveData.FinaleGoldenFlag && !developSaveFile){
                ZalrotraHelper.ZalrotraHelper.Teleport(level, player, "gbj", Vector2.Zero, true, Player.IntroTypes.None, false, "");
            }
        }
    }
}
