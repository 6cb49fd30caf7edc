using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Gameplay.CompositeWeapons;
using UnityEngine;

namespace VoidDrones.Content
{
    /// <summary>
    /// Sits on every drone controller core (DroneBayAssets adds it to the core templates): the
    /// bay's weapon, the controller variant it was built as, and who holds its seat.
    /// </summary>
    internal class DroneBayModule : MonoBehaviour
    {
        /// <summary>Bays that have woken, for the static seat test.</summary>
        private static readonly HashSet<DroneBayModule> Live = new HashSet<DroneBayModule>();

        private CompositeWeaponModule weapon;

        /// <summary>Rest rotations of the barrels, kept while they are turned to a target.</summary>
        private readonly Dictionary<Transform, Quaternion> barrelRest = new Dictionary<Transform, Quaternion>();

        /// <summary>The bay's weapon module, on the same core.</summary>
        public CompositeWeaponModule Weapon => weapon != null ? weapon : weapon = GetComponent<CompositeWeaponModule>();

        /// <summary>The controller variant the weapon's recipe builds; null for a recipe that isn't one
        /// of ours.</summary>
        public ControllerVariant Variant =>
            Weapon != null && Weapon.CompositeDataRef != null && DroneBayAssets.TryGetVariant(Weapon.CompositeDataRef.AssetGuid, out ControllerVariant variant)
                ? variant : null;

        /// <summary>The weapon picked in the seat, fitted when the seat is left; null while none waits.</summary>
        public ControllerVariant PendingWeapon;

        /// <summary>True while the local player holds the bay's takeover chair.</summary>
        public bool SeatedLocally =>
            Weapon != null && Weapon.TakeoverChair != null && !Weapon.TakeoverChair.IsAvailable && Weapon.TakeoverChair.photonView.AmOwner;

        /// <summary>True while the local player holds the chair of any bay.</summary>
        public static bool LocalPlayerSeated => Live.Any(bay => bay != null && bay.SeatedLocally);

        private void Awake() => Live.Add(this);

        private void OnDestroy() => Live.Remove(this);

        /// <summary>
        /// The Balance entries' multiplier for the bay's weapon: stat 0 is damage, 1 fire rate and 2
        /// accuracy. A weapon or stat without an entry gives 1.
        /// </summary>
        public float RecipeMultiplier(int stat)
        {
            string name = Variant?.WeaponName ?? "";
            bool Is(string weaponName) => name.IndexOf(weaponName, StringComparison.OrdinalIgnoreCase) >= 0;
            ConfigEntry<float>[] entries = Is("Absolver") ? new[] { Plugin.AbsolverDamage }
                : Is("Bestower") ? new[] { Plugin.BestowerDamage, Plugin.BestowerFireRate }
                : Is("Confessor") ? new[] { Plugin.ConfessorDamage, Plugin.ConfessorFireRate, Plugin.ConfessorAccuracy }
                : new ConfigEntry<float>[0];
            return stat >= 0 && stat < entries.Length ? entries[stat].Value : 1f;
        }

        /// <summary>
        /// Turns the bay's barrels to face a target (the drone they fire for); null turns them back to
        /// rest.
        /// </summary>
        public void RetargetBarrels(Transform target)
        {
            if (Weapon == null) return;
            foreach (WeaponBarrelBase barrel in Weapon.GetComponentsInChildren<WeaponBarrelBase>(true))
            {
                Transform pivot = barrel.transform;
                if (!barrelRest.ContainsKey(pivot)) barrelRest[pivot] = pivot.localRotation;
                // A target on the pivot itself gives no direction, so the barrel rests.
                Vector3 toTarget = target != null ? target.position - pivot.position : Vector3.zero;
                if (toTarget.sqrMagnitude > 0.01f) pivot.rotation = Quaternion.LookRotation(toTarget);
                else pivot.localRotation = barrelRest[pivot];
            }
        }

        /// <summary>A weapon's stat line for /drones weapons, with a bay's variant and Balance multipliers.</summary>
        public static string DescribeStats(CompositeWeaponModule weapon)
        {
            string stats = $"damage {weapon.Damage?.Value:0.#}, fire rate {weapon.FireRate?.Value:0.##}, range {weapon.Range?.Value:0}";
            DroneBayModule bay = weapon.GetComponent<DroneBayModule>();
            ControllerVariant variant = bay != null ? bay.Variant : null;
            return variant == null ? stats
                : stats + $"; {variant.WeaponName} Mk{variant.Tier + 1}, balance damage x{bay.RecipeMultiplier(0):0.##}, "
                  + $"fire rate x{bay.RecipeMultiplier(1):0.##}, accuracy x{bay.RecipeMultiplier(2):0.##}";
        }
    }
}
