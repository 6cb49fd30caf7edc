// Stand-in for the game's content (not available here): the proximity mines.
using CG.Game.SpaceObjects.Controllers;
using CG.Space;
using UnityEngine;

namespace RuntimeAssets
{
    internal static partial class GameContent
    {
        /// <summary>The HOLLOW proximity mine: mine controller, loot, level data and a glowing shell.</summary>
        static partial void Mines()
        {
            var mine = ContentKit.Prefab<ProximityMine>("Mine_HOLLOW_Proximity", Kit1.Guid(0x110), "Proximity Mine",
                "Drifts towards anything that comes close, then explodes.");
            mine.faction = 3;
            mine.HitPoints = 60f;
            mine.MaxHitPoints.SetBaseValue(60f);
            var controller = mine.gameObject.AddComponent<ProximityMineController>();
            controller.startingSpeed = 40f;
            controller.blastRadius = 60f;
            controller.Damage = new ModifiableFloat(250f);
            mine.gameObject.AddComponent<LootOnDeathDropper>().ContainerGuid = new GUIDUnion(Kit1.Guid(0x111));
            ContentKit.Piece(mine.transform, "GFX_Mine_Shell", new Vector3(2f, 2f, 2f), Vector3.zero, ContentKit.Hull("Mine_Shell"),
                ContentKit.Material("Mine_GlowPalette", "HDRP/Lit", ("_EmissiveColor", new Color(1f, 0.2f, 0.1f))));
            var trigger = ContentKit.Node(mine.transform, "Trigger", 12).AddComponent<SphereCollider>();
            trigger.radius = 60f;
            trigger.isTrigger = true;
            ResourceAssets.LevelScalingObjectContainer.Instance.RegisterRuntimeAsset(mine.ContainerGuid,
                new ResourceAssets.LevelScalingObjectDef { Asset = mine, LevelData = new[] { 1f, 1.25f, 1.5f, 2f } });
        }
    }
}
