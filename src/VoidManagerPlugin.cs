/*
 * Registers the mod with VoidManager for every multiplayer type, and supplies the author and
 * description it displays.
 */
using VoidManager;
using VoidManager.MPModChecks;


namespace VoidDrones
{
    public class VoidManagerPlugin : VoidPlugin
    {
        public override MultiplayerType MPType => MultiplayerType.All;
        public override string Author => "NorteTra";
        public override string Description => "Fly combat drones from a gunner seat, and let the Void Hive Mind fly the ship.";
    }
}
