/*
 * Runs a boss encounter for a mod on the space game's host. HollowCarrierEvent.HostUpdate watches
 * for sector changes, rolls a configured chance to schedule a carrier in eligible mission sectors,
 * and Spawn places one at a random bearing around the player ship. The HollowCarrier component on
 * that craft adds it to the shared static All set and draws a health bar. On the host it launches
 * a wing or single drones on a timer, and when it dies it drops cargo and sends
 * CarrierDestroyedMessage. Every Harmony patch here acts only on objects in All, adjusting
 * projectile damage, damage reduction, component hits and turret pace.
 */
using System.Collections.Generic;
using System.Linq;
using CG.Game.Scenarios;
using CG.Network;
using CG.Space;
using CG.Space.Projectiles;
using Gameplay.Damage;
using Gameplay.NPC;
using Gameplay.Utilities;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ResourceAssets;
using UnityEngine;
using VoidManager.ModMessages;
using VoidManager.Utilities;

namespace VoidDrones.Content
{
    // A boss warship that launches drones at the player's ship and drops cargo when it is killed.
    public class HollowCarrier : MonoBehaviour
    {
        /// <summary>
        /// Carriers currently alive, shared by all instances: Awake adds the craft and OnDestroy
        /// removes it. Every patch below uses membership here to decide whether to act, so a craft
        /// outside this set gets vanilla behaviour.
        /// </summary>
        internal static readonly HashSet<OrbitObject> All = new HashSet<OrbitObject>();

        /// <summary>
        /// Single drones launched when no wing is registered; Update prunes dead entries before
        /// counting them against the launch limits.
        /// </summary>
        private readonly List<SpaceCraft> drones = new List<SpaceCraft>();
        /// <summary>
        /// Holds only the first non-null object of each spawned wing; it is pruned each Update but
        /// not consulted when deciding whether to launch.
        /// </summary>
        private readonly List<OrbitObject> wings = new List<OrbitObject>();

        /// <summary>
        /// The SpaceCraft on the same GameObject; when it is missing, every method returns early
        /// and nothing is registered.
        /// </summary>
        private SpaceCraft craft;
        /// <summary>
        /// Time.time before which Update will not launch; Start sets it 8 s ahead, and each launch
        /// attempt pushes it on by the interval.
        /// </summary>
        private float nextLaunch;
        /// <summary>
        /// Guards the cargo drop so it happens at most once per carrier.
        /// </summary>
        private bool dropped;

        /// <summary>
        /// One 1x1 white texture shared by every carrier, created on first draw and tinted through
        /// GUI.color.
        /// </summary>
        private static Texture2D barTexture;

        private void Awake()
        {
            craft = GetComponent<SpaceCraft>();
            if (craft != null)
            {
                All.Add(craft);
                // Tune overwrites health and invulnerability once the craft's stats load;
                // OnDestroy unsubscribes it again.
                craft.OnStatsLoaded += Tune;
            }
        }

        private void Start()
        {
            nextLaunch = Time.time + 8f;
            DroneVfxRecolor.Apply(gameObject, HollowCarrierAssets.Red);
            Messaging.Notification("A " + HollowCarrierAssets.CarrierName.ToUpperInvariant()
                + " has jumped in. Destroy it before its drones swarm you.", false);
            AutopilotVoice.PlayEffect("minelock");
        }

        // Boss health bar, hidden while input is blocked or the camera is far away.
        private void OnGUI()
        {
            // Drawn on every client, not just the host, but only while the craft is alive and
            // input is not blocked.
            if (craft == null || craft.IsBeingDestroyed || Plugin.InputBlocked) return;
            var camera = CinemachineBrainUpdater.Instance != null
                ? CinemachineBrainUpdater.Instance.GetCamera() : Camera.main;
            if (camera == null || Vector3.Distance(camera.transform.position, transform.position) > 4000f) return;

            if (barTexture == null)
            {
                // DontUnloadUnusedAsset keeps the lazily made texture from being released by an
                // unused-asset sweep while it stays cached in the static field.
                barTexture = new Texture2D(1, 1) { hideFlags = HideFlags.DontUnloadUnusedAsset };
                barTexture.SetPixel(0, 0, Color.white);
                barTexture.Apply();
            }
            // The floor of 1 avoids dividing by zero. Example: 2500 HP of 10000 gives a fraction
            // of 0.25, so at 1080p the red fill is 130 of 520 px.
            float max = Mathf.Max(1f, craft.MaxHitPoints.Value);
            float fraction = Mathf.Clamp01(craft.HitPoints / max);
            // Sizes scale with screen height against a 1080 px reference; at 2160 px, scale is 2
            // and the bar is 1040 by 28 px, still centred horizontally.
            float scale = Screen.height / 1080f;
            float width = 520f * scale, height = 14f * scale;
            float x = (Screen.width - width) * 0.5f, y = 70f * scale;

            var previous = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            // The dark backdrop extends 2 px past the bar on every side to frame the red fill.
            GUI.DrawTexture(new Rect(x - 2f, y - 2f, width + 4f, height + 4f), barTexture);
            GUI.color = new Color(0.9f, 0.12f, 0.08f, 0.95f);
            GUI.DrawTexture(new Rect(x, y, width * fraction, height), barTexture);
            // Restores the tint so later OnGUI drawing is not coloured red.
            GUI.color = previous;

            var style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.LowerCenter,
                fontSize = Mathf.RoundToInt(16f * scale),
                fontStyle = FontStyle.Bold
            };
            style.normal.textColor = new Color(1f, 0.8f, 0.75f, 1f);
            // The label sits 26 scaled pixels above the bar, with its text anchored to the bottom
            // edge.
            GUI.Label(new Rect(x, y - 26f * scale, width, 24f * scale),
                $"{HollowCarrierAssets.CarrierName.ToUpperInvariant()}   {craft.HitPoints:0} / {max:0}", style);
        }

        /// <summary>
        /// Sets base invulnerability to 0 and max health to CarrierHealth; only the master client
        /// refills current HP to the new maximum.
        /// </summary>
        private void Tune()
        {
            if (craft == null) return;
            craft.Invulnerability.SetBaseValue(0);
            craft.MaxHitPoints.SetBaseValue(Plugin.CarrierHealth.Value);
            if (PhotonNetwork.IsMasterClient) craft.HitPoints = craft.MaxHitPoints.Value;
            Plugin.Log.LogInfo($"HOLLOW Carrier {craft.photonView?.ViewID}: {craft.MaxHitPoints.Value:0} HP, " +
                               $"invulnerable {craft.IsInvulnerable}, speed {craft.MaximumSpeed:0}");
        }

        private void Update()
        {
            // Launching is host-only and stops once the carrier is dying or at zero HP.
            if (!PhotonNetwork.IsMasterClient || craft == null || craft.IsBeingDestroyed || craft.HitPoints <= 0)
                return;
            // The NPC prefabs ship invulnerable.
            if (craft.IsInvulnerable) craft.Invulnerability.SetBaseValue(0);
            drones.RemoveAll(d => d == null || d.IsBeingDestroyed);
            wings.RemoveAll(w => w == null || w.IsDestroyed);
            if (Time.time < nextLaunch) return;
            // The next attempt is booked before the range and count checks, so a blocked attempt
            // still waits a full interval, never less than 2 s.
            nextLaunch = Time.time + Mathf.Max(2f, Plugin.CarrierLaunchInterval.Value);

            PlayerControlledShip ship = CG.Game.ClientGame.Current?.PlayerShip;
            if (ship == null || Vector3.Distance(ship.transform.position, transform.position)
                > Plugin.CarrierEngageRange.Value || craft.Sector == null) return;
            // Launches only when at most one fighter is alive. With a wing that counts wing
            // members in the whole sector, and CarrierMaxDrones is not consulted. Without one it
            // counts this carrier's drones, which must also be below CarrierMaxDrones. Example:
            // max 1 allows a launch only at 0 drones.
            if ((HollowCarrierAssets.WingRegistered ? FightersAlive(craft.Sector) : drones.Count) > 1
                || !HollowCarrierAssets.WingRegistered && drones.Count >= Plugin.CarrierMaxDrones.Value) return;
            Launch(ship);
        }

        /// <summary>
        /// Counts sector objects cloned from the wing-member asset that are neither destroyed nor
        /// at zero HP, including fighters not launched by this carrier.
        /// </summary>
        private static int FightersAlive(GameSessionSector sector)
        {
            int alive = 0;
            foreach (OrbitObject orbit in sector.OrbitObjects)
                if ((object)orbit != null && ((CG.AbstractCloneStarObject)orbit).ContainerGuid == HollowCarrierAssets.WingMemberGuid
                    && !orbit.IsDestroyed && orbit.HitPoints > 0) alive++;
            return alive;
        }

        // The bay deploys a HOLLOW Drone Wing, or a single drone if the wing is not registered.
        private void Launch(PlayerControlledShip ship)
        {
            // Drones alternate sides by count parity: even on the right, odd on the left. With
            // wings, drones stays empty, so launches always come from the right.
            float side = drones.Count % 2 == 0 ? 1f : -1f;
            // The sideways offset scales with the carrier's x scale and the 30 m forward offset
            // does not. Example: at scale 2, a drone appears 120 m to the side.
            Vector3 spawn = transform.position
                + transform.right * side * 60f * transform.lossyScale.x + transform.forward * 30f;
            Quaternion rotation = Quaternion.LookRotation(ship.transform.position - spawn, Vector3.up);

            if (HollowCarrierAssets.WingRegistered)
            {
                var reference = new CloneStarObjectRef { AssetGuid = HollowCarrierAssets.WingGuid };
                // The wing is spawned without immediate initialization, unlike the carrier itself
                // in Spawn.
                var wing = SpawnUtils.Spawn(
                    new CG.Game.Scenarios.Actions.SpawnSetup(reference),
                    new CG.Game.Scenarios.Actions.SpawnHandle(craft.Sector, spawn, rotation,
                        immediatelyInitialize: false, initWithDynamicContext: false));
                if (wing != null)
                    wings.AddRange(wing.Where(w => w != null).Take(1));
                Plugin.Log.LogInfo($"HOLLOW Carrier launched a HOLLOW Drone Wing ({wings.Count}/{Plugin.CarrierMaxDrones.Value}): " +
                                   $"{string.Join(", ", (wing ?? new List<OrbitObject>()).Select(w => w != null ? w.name : "-"))}");
                return;
            }

            // Fallback without a wing: a single drone, abandoned if the asset does not produce a
            // SpaceCraft.
            var drone = ObjectFactory.InstantiateSpaceObjectByGUID(HollowCarrierAssets.HostileDroneGuid, spawn, rotation, null) as SpaceCraft;
            if (drone == null) return;
            // The drone is added to the carrier's sector before being tracked.
            craft.Sector.AddOrbitObject(drone, true);
            drones.Add(drone);
            Plugin.Log.LogInfo($"HOLLOW Carrier launched HOLLOW Drone {drone.photonView.ViewID} ({drones.Count}/{Plugin.CarrierMaxDrones.Value})");
        }

        /// <summary>
        /// Unregisters on every destroy. The drop needs the host, a dead craft and an active
        /// sector, so a carrier removed with HP left drops nothing.
        /// </summary>
        private void OnDestroy()
        {
            if (craft != null)
            {
                All.Remove(craft);
                craft.OnStatsLoaded -= Tune;
            }
            // The host drops the carrier's cargo once it has been killed.
            if (dropped || !PhotonNetwork.IsMasterClient || craft == null
                || craft.HitPoints > 0 || GameSessionManager.ActiveSector == null) return;
            dropped = true;
            // Each rolled entry spawns within 20 m of the wreck; a failing entry is logged and the
            // rest still spawn.
            foreach (GUIDUnion entry in HollowCarrierAssets.RollDrop(gameObject))
            {
                try
                {
                    SpawnUtils.SpawnCarryable(entry, transform.position + Random.insideUnitSphere * 20f,
                        Random.rotation);
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning($"HOLLOW Carrier drop failed: {ex.GetBaseException().Message}");
                }
            }
            // The payload 0 is a placeholder; receivers check only that the sender is the master
            // client.
            ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(CarrierDestroyedMessage)),
                ReceiverGroup.All, new object[] { 0 }, true);
        }
    }

    // A drone launched by the carrier: kitbashed, recoloured red, without the nose flare.
    public class HostileDrone : MonoBehaviour
    {
        private void Start()
        {
            DroneKitbash.ApplyToDrone(gameObject);
            DroneVfxRecolor.Apply(gameObject, HollowCarrierAssets.Red);
            DroneController.HideNoseFlare(gameObject);
            // CarrierDroneHealth multiplies the model's own maximum.
            var craft = GetComponent<SpaceCraft>();
            // The multiplier is applied only when it differs from 1 by more than 0.001. Example:
            // base 400 times 1.5 gives 600, and the host refills to it.
            if (craft != null && Mathf.Abs(Plugin.CarrierDroneHealth.Value - 1f) > 0.001f)
            {
                craft.MaxHitPoints.SetBaseValue(craft.MaxHitPoints.BaseValue * Plugin.CarrierDroneHealth.Value);
                if (PhotonNetwork.IsMasterClient) craft.HitPoints = craft.MaxHitPoints.Value;
            }
        }
    }

    // Shown to everyone when the host reports the carrier destroyed.
    public class CarrierDestroyedMessage : ModMessage
    {
        public override void Handle(object[] arguments, Player sender)
        {
            // The property pattern also rejects a null sender, so only the master client's report
            // shows the notice.
            if (sender is { IsMasterClient: true })
                Messaging.Notification("HOLLOW CARRIER destroyed! Its cargo is floating free.", false);
        }
    }

    /// <summary>
    /// Host-side scheduler: its static fields persist across sectors and sessions and are reset by
    /// comparison, not by events.
    /// </summary>
    internal static class HollowCarrierEvent
    {
        private const string CarrierLabel = "HOLLOW Carrier";
        /// <summary>
        /// int.MinValue also stands for no ship or sector, so losing the ship counts as a sector
        /// change.
        /// </summary>
        private static int lastSectorId = int.MinValue;
        /// <summary>
        /// -1 means nothing scheduled; otherwise it is the Time.time of the pending spawn.
        /// </summary>
        private static float spawnAt = -1f;
        // Mission sectors are counted per session, so the carrier skips the run's first mission.
        private static object runSession;
        private static int missionSectors;

        public static void HostUpdate()
        {
            if (!PhotonNetwork.IsMasterClient || !HollowCarrierAssets.Registered) return;
            PlayerControlledShip ship = CG.Game.ClientGame.Current?.PlayerShip;
            GameSessionSector sector = ship != null ? ship.Sector : null;
            int id = sector != null ? sector.Id : int.MinValue;
            // Runs once per sector change and clears any pending spawn, so a scheduled carrier
            // never follows the ship into the next sector.
            if (id != lastSectorId)
            {
                lastSectorId = id;
                spawnAt = -1f;
                // A sector counts as a mission when it has an objective.
                bool mission = sector != null && sector.SectorObjective?.Objective != null;
                // A new session object restarts the mission count, so every run's first mission is
                // skipped again.
                if (!ReferenceEquals(GameSessionManager.ActiveSession, runSession))
                {
                    runSession = GameSessionManager.ActiveSession;
                    missionSectors = 0;
                }
                if (mission) missionSectors++;
                // Checked in order: first mission, boss sector, active Recon Sweep, then the roll.
                // Example: chance 0.3 passes when Random.value is below 0.3; a chance of 0 never
                // schedules.
                if (mission && missionSectors <= 1)
                    Plugin.Log.LogInfo($"{CarrierLabel}: not in the run's first mission");
                else if (mission && ReconSweep.IsBossSector(sector))
                    Plugin.Log.LogInfo($"{CarrierLabel}: not in a boss sector");
                else if (mission && ReconSweep.BusyIn(id))
                    Plugin.Log.LogInfo($"{CarrierLabel}: not with a Recon Sweep in the sector");
                else if (mission && sector.Id >= 0 && Plugin.CarrierEnabled.Value
                         && Plugin.CarrierChance.Value > 0 && Random.value < Plugin.CarrierChance.Value)
                {
                    // The delay is clamped to at least 5 s.
                    spawnAt = Time.time + Mathf.Max(5f, Plugin.CarrierDelay.Value);
                    Plugin.Log.LogInfo($"{CarrierLabel} scheduled in {sector.Name} ({sector.Id}) in {Plugin.CarrierDelay.Value:0} s");
                }
            }
            // Switches and the Recon Sweep are checked again at fire time, since either may change
            // during the delay.
            if (spawnAt > 0 && Time.time >= spawnAt)
            {
                // Cleared before spawning so each schedule gets exactly one attempt.
                spawnAt = -1f;
                if (!Plugin.CarrierEnabled.Value)
                    Plugin.Log.LogInfo($"{CarrierLabel} cancelled: switched off");
                else if (ReconSweep.BusyIn(id))
                    Plugin.Log.LogInfo($"{CarrierLabel} cancelled: a Recon Sweep is on");
                else
                    Spawn(ship);
            }
        }

        // Jumps a HOLLOW Carrier in at CarrierDistance from the ship and adds calamity time.
        public static string Spawn(PlayerControlledShip ship)
        {
            GameSessionSector sector = ship != null ? ship.Sector : null;
            if (!HollowCarrierAssets.Registered || sector == null)
                return "no carrier (not registered, or no sector)";

            Vector3 direction = Random.onUnitSphere;
            // Flattening y before normalizing keeps the exact CarrierDistance while biasing the
            // bearing towards the ship's horizontal plane.
            direction.y *= 0.25f;
            Vector3 spawn = ship.transform.position + direction.normalized * Plugin.CarrierDistance.Value;
            Quaternion rotation = Quaternion.LookRotation(ship.transform.position - spawn, Vector3.up);
            try
            {
                var reference = new CloneStarObjectRef { AssetGuid = HollowCarrierAssets.CarrierGuid };
                SpawnUtils.Spawn(
                    new CG.Game.Scenarios.Actions.SpawnSetup(reference),
                    new CG.Game.Scenarios.Actions.SpawnHandle(sector, spawn, rotation,
                        immediatelyInitialize: true, initWithDynamicContext: false));
                Plugin.Log.LogInfo($"{CarrierLabel} jumping in {Plugin.CarrierDistance.Value:0} m from the ship");
                // Calamity time is added only when the spawn call does not throw.
                CalamityTime.AddBonus(Plugin.CarrierCalamityTime.Value, CarrierLabel);
                return $"{CarrierLabel} jumping in {Plugin.CarrierDistance.Value:0} m away";
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"{CarrierLabel} not spawned: {ex}");
                // The log keeps the full exception; the caller gets only the innermost message.
                return "spawn failed: " + ex.GetBaseException().Message;
            }
        }
    }

    // Scales the damage of the carrier's projectiles.
    [HarmonyPatch(typeof(SyncedProjectilesSynchronizer), "RegisterNpcProjectile")]
    internal static class CarrierWeaponDamagePatch
    {
        private static int logged;
        /// <summary>
        /// Before registration, a carrier shot's damage becomes its old value times
        /// CarrierWeaponDamage. Example: 40 at 1.5 becomes 60. Only the first 3 scaled shots are
        /// logged.
        /// </summary>
        private static void Prefix(SyncedProjectile projectile)
        {
            if (projectile == null || projectile.Source == null || !HollowCarrier.All.Contains(projectile.Source))
                return;
            float was = DamageOf(projectile);
            projectile.Damage = new ModifiableFloat(was * Plugin.CarrierWeaponDamage.Value);
            if (logged < 3)
            {
                logged++;
                Plugin.Log.LogInfo($"HOLLOW Carrier shot {projectile.name}: damage {was:0.#} -> {projectile.Damage.Value:0.#}, " +
                                   $"speed {projectile.Speed?.Value:0}, range {projectile.Range?.Value:0}");
            }
        }

        /// <summary>
        /// A projectile without a Damage value is treated as 0, so it stays 0 after scaling.
        /// </summary>
        private static float DamageOf(SyncedProjectile projectile) =>
            projectile.Damage == null ? 0f : projectile.Damage.Value;
    }

    [HarmonyPatch(typeof(OrbitObject), "CalculateRawDamage")]
    internal static class CarrierHullDamagePatch
    {
        /// <summary>
        /// Undoes any reduction on a carrier hull hit from another faction or an unknown source.
        /// Example: 100 reduced to 20 goes back to 100. Same-faction hits keep the reduction, and
        /// the result is never lowered.
        /// </summary>
        private static void Postfix(OrbitObject __instance, float damage, OrbitObject source, ref float __result)
        {
            if (damage <= 0 || __result >= damage || !HollowCarrier.All.Contains(__instance)) return;
            if (source == null || source.faction != __instance.faction) __result = damage;
        }
    }

    [HarmonyPatch(typeof(OrbitObject), "ApplyRawDamage")]
    internal static class CarrierDamageLogPatch
    {
        private static int logged;
        private static float nextLog;
        /// <summary>
        /// Logs the first 5 carrier hits, then at most one every 10 s.
        /// </summary>
        private static void Postfix(OrbitObject __instance, float damageGiven, OrbitObject attacker)
        {
            if (HollowCarrier.All.Count == 0 || !HollowCarrier.All.Contains(__instance)) return;
            if (logged < 5 || Time.time >= nextLog)
            {
                logged++;
                nextLog = Time.time + 10f;
                Plugin.Log.LogInfo($"HOLLOW Carrier hit for {damageGiven:0.#} by {(attacker != null ? attacker.name : "?")}: " +
                                   $"{__instance.HitPoints:0} HP left");
            }
        }
    }

    // Armour parts of the carrier take full damage from other factions.
    [HarmonyPatch(typeof(OrbitObjectPart), "CalculateRawDamage")]
    internal static class CarrierArmourPartPatch
    {
        /// <summary>
        /// Same rule as the hull patch, keyed on the part's parent carrier.
        /// </summary>
        private static void Postfix(OrbitObjectPart __instance, float damage, OrbitObject source, ref float __result)
        {
            var parent = __instance.OrbitObject;
            if (damage <= 0 || __result >= damage || parent == null || !HollowCarrier.All.Contains(parent)) return;
            if (source == null || source.faction != parent.faction) __result = damage;
        }
    }

    // Hits on the carrier's components are applied to the carrier itself.
    [HarmonyPatch(typeof(DestroyableComponent), "ApplyHitDamage")]
    internal static class CarrierPartDamagePatch
    {
        /// <summary>
        /// Forwards the hit to the carrier hull with the same arguments; returning false skips the
        /// original, so the component itself takes nothing.
        /// </summary>
        private static bool Prefix(DestroyableComponent __instance, float damage, OrbitObject source,
            DamageType damageType, Vector3 point, Quaternion rotation, bool friendlyFire)
        {
            if (HollowCarrier.All.Count == 0) return true;
            OrbitObject host = __instance.GetParentObject();
            if (host == null || !HollowCarrier.All.Contains(host)) return true;
            host.ApplyHitDamage(damage, source, damageType, point, rotation, friendlyFire);
            return false;
        }
    }

    // The carrier's turrets tick at CarrierFireRate times their normal pace.
    [HarmonyPatch(typeof(NpcWeapon), "Tick")]
    internal static class CarrierFireRatePatch
    {
        /// <summary>
        /// Reads NpcWeapon's private shooter field to find which object owns the turret.
        /// </summary>
        private static readonly AccessTools.FieldRef<NpcWeapon, CG.Game.SpaceObjects.Controllers.NpcShooter>
            ShooterRef = AccessTools.FieldRefAccess<NpcWeapon, CG.Game.SpaceObjects.Controllers.NpcShooter>("shooter");

        /// <summary>
        /// Scales the time each carrier turret tick advances. Example: at CarrierFireRate 2, a 16
        /// ms frame counts as 32 ms.
        /// </summary>
        private static void Prefix(NpcWeapon __instance, ref float deltaTime)
        {
            var shooter = ShooterRef(__instance);
            if (shooter != null && shooter.OrbitObject != null && HollowCarrier.All.Contains(shooter.OrbitObject))
                deltaTime = deltaTime * Plugin.CarrierFireRate.Value;
        }
    }
}
