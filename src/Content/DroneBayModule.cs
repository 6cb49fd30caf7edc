using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Cinemachine;
using Gameplay.CompositeWeapons;
using Gameplay.Perks;
using ResourceAssets;
using UnityEngine;
using UnityEngine.InputSystem;
using VoidManager.Utilities;

namespace VoidDrones.Content
{
    /// <summary>
    /// Sits on every drone controller core (DroneBayAssets adds it to the core templates): the
    /// bay's weapon, the controller variant it was built as, and who holds its seat. From the seat
    /// the local player picks a weapon, launches, pilots and recalls the bay's drone.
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

        /// <summary>The weapon picked in the seat, fitted when the seat is left and kept until a swap goes
        /// through; null while none waits.</summary>
        public ControllerVariant PendingWeapon;

        /// <summary>True while the local player holds the bay's takeover chair.</summary>
        public bool SeatedLocally =>
            Weapon != null && Weapon.TakeoverChair != null && !Weapon.TakeoverChair.IsAvailable && Weapon.TakeoverChair.photonView.AmOwner;

        /// <summary>True while the local player holds the chair of any bay.</summary>
        public static bool LocalPlayerSeated => Live.Any(bay => bay != null && bay.SeatedLocally);

        /// <summary>Whether the local player sat in the seat last frame.</summary>
        private bool wasSeated;

        /// <summary>The drone the local player flies from this seat; null while none.</summary>
        private DroneController piloted;

        private DroneTintKeeper tint;

        /// <summary>The source of the modifiers the bay puts on its weapon while it serves a drone.</summary>
        private static readonly ServingSource Serving = new ServingSource();

        /// <summary>The damage, fire rate and accuracy factors on the weapon now; null while it serves no drone.</summary>
        private float[] servedFactors;

        private void Awake() => Live.Add(this);

        private void OnDestroy()
        {
            Live.Remove(this);
            if (wasSeated) EndPiloting();
        }

        /// <summary>
        /// Every client gives the controller its look, a Support controller its plate shelf, and the
        /// controller monitor.
        /// </summary>
        private void Start()
        {
            DroneTypeDef type = Variant?.Type;
            if (type != null) ControllerStyle.Apply(gameObject, type);
            DroneKitbash.ApplyToController(gameObject);
            if (type != null && type.Type == DroneType.Support)
            {
                Plugin.Log.LogInfo("Support plate shelf: " + DroneSupport.AddPlateShelf(gameObject));
                DroneSupport.OpenShelf(this);
            }
            tint = GetComponent<DroneTintKeeper>();
            if (GetComponent<DroneControllerMonitor>() == null) gameObject.AddComponent<DroneControllerMonitor>();
        }

        private void Update()
        {
            if (Weapon == null) return;
            DroneController.ByBay.TryGetValue(Weapon.photonView.ViewID, out DroneController drone);
            // The lights and barrels follow the drone on every client.
            if (tint != null) tint.Brightness = DroneLink.LightFactor(Weapon.photonView.ViewID, drone);
            RetargetBarrels(drone != null ? drone.transform : null);
            ServeDrone(drone);

            bool seated = SeatedLocally;
            if (seated && !wasSeated) FirstUseHints.Show(Hint.Controller);
            else if (!seated && wasSeated) LeaveSeat();
            wasSeated = seated;
            if (!seated) return;

            bool input = !Plugin.InputBlocked;
            if (drone == null)
            {
                // A drone that ended is gone already, so the flight's screens are put back here.
                if (!ReferenceEquals(piloted, null)) EndPiloting();
                // The pre-launch menu: a pick waits until the seat is left.
                ControllerVariant pick = DroneWeaponMenu.Update(this);
                if (pick != null) PendingWeapon = pick;
                if (Plugin.HideHudWithoutDrone.Value) DroneHudFrame.SetHidden(TurretHud.Find(), true);
                if ((input && Pressed(Plugin.LaunchKey.Value)) | DroneWeaponMenu.TakeLaunchClick()) DroneLauncher.RequestToggle(this);
            }
            else
            {
                if (piloted != drone) StartPiloting(drone);
                Fly(drone, input);
            }
            HiveMindJump.SeatedUpdate();
        }

        private void StartPiloting(DroneController drone)
        {
            piloted = drone;
            DroneWeaponMenu.Hide(this);
            DroneHudFrame.SetHidden(TurretHud.Find(), false);
            DroneLauncher.RequestPilot(this, true);
            drone.LocallyPiloted = true;
            DroneLinkOverlay.Established(Variant);
            if (!drone.UpgradeSummaryShown)
            {
                drone.UpgradeSummaryShown = true;
                string summary = drone.UpgradeSummary();
                if (summary.Length > 0) Messaging.Notification("Void Launch Bay: " + summary, false);
            }
            FirstUseHints.Show(Hint.Flight);
            DroneChaseCamera.Activate(Weapon.GetComponentInChildren<CinemachineVirtualCamera>(true), drone);
            if (Plugin.CockpitHud.Value) DroneCockpitHud.Show(drone);
            DroneStaticEffect.SetActive(true);
            DroneAudio.Retarget(Weapon, drone.Muzzle);
            if (Plugin.ListenFromDrone.Value) DroneAudio.ListenerOverride = drone.transform;
        }

        /// <summary>One frame of flying: the view, the screens and the drone's own keys.</summary>
        private void Fly(DroneController drone, bool input)
        {
            if (input && Pressed(Plugin.CameraToggleKey.Value)) DroneChaseCamera.ToggleView();
            bool rear = input && Keyboard.current != null && Keyboard.current[Plugin.RearViewKey.Value].isPressed;
            DroneChaseCamera.SetRearView(rear);
            DroneRangeOverlay.HudHidden = DroneChaseCamera.RearView;
            DroneChaseCamera.UpdateShake(drone.Boosting ? Plugin.BoostShake.Value : 0f);
            if (Plugin.CockpitHud.Value) DroneCockpitHud.UpdateSway(drone);
            DroneHudFrame.AimReticle(TurretHud.Find(), drone, DroneChaseCamera.FirstPerson);
            DroneRangeOverlay.Show(drone);
            if (!input) return;
            if (Pressed(Plugin.LaunchKey.Value)) DroneLauncher.RequestToggle(this);
            if (Pressed(Plugin.MineDropKey.Value)) DroneEquipment.Use(this, drone);
            if (Pressed(Plugin.SpotKey.Value)) DroneSpotting.Spot(drone);
            if (Pressed(Plugin.CallKey.Value)) DroneSpotting.CallHiveMind(drone);
        }

        /// <summary>Hands the drone back and puts every screen, camera, overlay, static and sound back.</summary>
        private void EndPiloting()
        {
            if (piloted != null)
            {
                // A bay being removed may have lost its weapon already.
                if (Weapon != null) DroneLauncher.RequestPilot(this, false);
                piloted.LocallyPiloted = false;
            }
            piloted = null;
            DroneChaseCamera.Deactivate();
            DroneCockpitHud.Hide();
            DroneCockpitHud.UpdateSway(null);
            DroneHudFrame.AimReticle(null, null, false);
            DroneRangeOverlay.Hide();
            DroneRangeOverlay.HudHidden = false;
            DroneStaticEffect.SetActive(false);
            if (Weapon != null) DroneAudio.Retarget(Weapon, null);
            DroneAudio.ListenerOverride = null;
        }

        private void LeaveSeat()
        {
            EndPiloting();
            DroneLinkOverlay.Hide();
            DroneWeaponMenu.Hide(this);
            DroneHudFrame.SetHidden(TurretHud.Find(), false);
            if (PendingWeapon != null && PendingWeapon != Variant) DroneWeaponSwap.Request(this, PendingWeapon);
        }

        /// <summary>
        /// While the weapon serves a drone its stats carry the Balance multipliers, and the Swarm
        /// Resonance damage bonus while that relic is fitted; they come off when the drone is gone
        /// and are put on again when a factor changes.
        /// </summary>
        private void ServeDrone(DroneController drone)
        {
            float[] factors = drone == null ? null : new[] { RecipeMultiplier(0) * DroneRelics.DamageFactor, RecipeMultiplier(1), RecipeMultiplier(2) };
            if (factors == null ? servedFactors == null : servedFactors != null && factors.SequenceEqual(servedFactors)) return;
            servedFactors = factors;
            if (factors == null)
            {
                Weapon.Stats.RemoveModifier(Serving);
                return;
            }
            StatMod Multiply(StatType stat, float factor) =>
                new StatMod { Type = stat, Mod = new StatModifier { Value = factor - 1f, Type = ModifierType.Multiplicative, InformationSource = "Void Drones" } };
            Weapon.Stats.ApplyModifiers(new List<StatMod>
            {
                Multiply(StatType.Damage, factors[0]), Multiply(StatType.FireRate, factors[1]), Multiply(StatType.Accuracy, factors[2]),
            }, Serving, true);
        }

        /// <summary>Empty marker; only its identity matters to the stat system.</summary>
        private sealed class ServingSource : IModifierSource
        {
        }

        private static bool Pressed(Key key) => Keyboard.current != null && Keyboard.current[key].wasPressedThisFrame;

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
                : stats + $"; {DroneWeaponMenu.StripMk(variant.WeaponName)} Mk{variant.Tier + 1}, balance damage x{bay.RecipeMultiplier(0):0.##}, "
                  + $"fire rate x{bay.RecipeMultiplier(1):0.##}, accuracy x{bay.RecipeMultiplier(2):0.##}";
        }
    }
}
