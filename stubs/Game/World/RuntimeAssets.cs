// Stand-in for the game's assembly (not available here): the RuntimeAssets loading service.
using System.Collections;

namespace RuntimeAssets
{
    public class RuntimeAssetLoadingService
    {
        /// <summary>The game's loading coroutine: the game's own content comes in.</summary>
        public IEnumerator Initialize()
        {
            yield return null;
            GameContent.Load();
            yield return null;
        }
    }

    /// <summary>
    /// The plain game assets the plug-in looks up by name or GUID when it registers its content, each with just
    /// the parts the plug-in reads. One file each under Content/.
    /// </summary>
    internal static partial class GameContent
    {
        internal static void Load()
        {
            Turrets();
            Ships();
            Mines();
            Equipment();
            Enemies();
            Modules();
            Crates();
            PlayerShip();
            Perks();
            Mods();
            ContentKit.Paths();
        }

        static partial void Turrets();
        static partial void Ships();
        static partial void Mines();
        static partial void Equipment();
        static partial void Enemies();
        static partial void Modules();
        static partial void Mods();
        static partial void Crates();
        static partial void PlayerShip();
        static partial void Perks();
    }
}
