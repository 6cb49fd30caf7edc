/*
 * Takes over the game's explosion damage for objects that carry a DroneMine component and leaves
 * every other explosion to the game. For a mine, it first stops the DroneMineBeam burst sound. It
 * then walks the orbit objects in the mine's sector and tests each one with the game's private
 * blast-radius check, reached through reflection. Each target in range is damaged, with the mine's
 * world position and rotation as the hit origin.
 */
using System.Collections.Generic;
using System.Reflection;
using CG.Ship;
using CG.Ship.Modules.Weapons;
using CG.Space;
using HarmonyLib;
using VoidDrones.Content;

namespace VoidDrones.Patches
{
    [HarmonyPatch(typeof(ProjectileUtils), nameof(ProjectileUtils.DoExplosionDamage))]
    internal static class DroneMineExplosionPatch
    {
        /// <summary>
        /// Looked up once, by name. If the lookup fails, the prefix hands every explosion back to
        /// the game's own method.
        /// </summary>
        private static readonly MethodInfo IsInBlastRadius = AccessTools.Method(typeof(ProjectileUtils), "IsInBlastRadius");

        private static bool Prefix(OrbitObject sourceOrbitObject, float explosionDamage, float radius, Gameplay.Damage.DamageType damageType, OrbitObject? owner)
        {
            // If any of these is missing, the prefix returns true, so the original
            // DoExplosionDamage runs instead.
            if (sourceOrbitObject == null ||
                sourceOrbitObject.GetComponent<DroneMine>() == null ||
                sourceOrbitObject.Sector == null ||
                IsInBlastRadius == null)
                return true;

            sourceOrbitObject.GetComponent<DroneMineBeam>()?.StopBurstSound();
            // With no owner given, the damage is credited to the mine itself.
            if (owner == null)
                owner = sourceOrbitObject;

            List<OrbitObject> objects = sourceOrbitObject.Sector.OrbitObjects;
            // The loop runs from the end. If ApplyHitDamage removes an object from this list, the
            // indices still to be visited stay valid.
            for (int i = objects.Count - 1; i >= 0; i--)
            {
                OrbitObject target = objects[i];
                // Skips the mine itself, objects whose Faction is 1, environmental objects and
                // swarms.
                if (target == null || target == sourceOrbitObject ||
                    target.Faction == 1 ||
                    target is IEnvironmentalObject ||
                    target is Swarm)
                    continue;

                if (!(bool)IsInBlastRadius.Invoke(null, new object[] { sourceOrbitObject, target, radius }))
                    continue;

                target.ApplyHitDamage(
                    explosionDamage,
                    owner,
                    damageType,
                    sourceOrbitObject.WorldPosition,
                    sourceOrbitObject.WorldRotation,
                    false);
            }
            // Returning false skips the game's own damage pass, so no target is hit twice by one
            // blast.
            return false;
        }
    }
}
