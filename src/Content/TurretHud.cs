using CG.Client.Player.HUD;
using UnityEngine;

namespace VoidDrones.Content
{
    /// <summary>The game's turret HUD screen, whose font the mod's screens borrow.</summary>
    internal static class TurretHud
    {
        /// <summary>The live turret HUD screen, hidden or not, or null while none is built.</summary>
        public static HUD_WeaponControlScreen Find() => Object.FindObjectOfType<HUD_WeaponControlScreen>(true);
    }
}
