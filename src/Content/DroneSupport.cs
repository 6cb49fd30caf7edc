/*
 * Runs the Support drone's healing beam, its hull-breach welding, repair-plate and shield-device
 * deliveries, and the plate shelf fitted to a drone bay. Each tick of a Support ray goes through
 * HealTick, which raycasts and passes the first hit to Repair. Repair either queues heal in
 * PendingHeal, which Update flushes to the host about every 0.2 s, or advances a weld timer whose
 * end asks the host to mend the breach; the host checks in FliesSupport that the sender flies a
 * Support drone before acting. HostSendPlate picks a breach, takes a plate off the bay's shelf,
 * marks the breach index in PlatesIncoming and starts a DeviceFlight, whose arrival on the host
 * spawns a plate into the breach socket. Update must run every frame: it creates the Driver object
 * that CheckPlate's coroutine runs on. The beam helpers recolour, hide and darken the ray's
 * visuals, keyed by Unity instance IDs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using VoidManager;
using VoidManager.ModMessages;
using CG;
using CG.Client.Ship.Interactions;
using CG.Game;
using CG.Network;
using CG.Objects;
using CG.Space;
using CG.Ship.Hull;
using CG.Ship.Repair;
using Gameplay.Carryables;
using Gameplay.CompositeWeapons;
using Gameplay.Utilities;
using ResourceAssets;

namespace VoidDrones.Content
{
    // The Support drone. Its composite weapon fires a beam like a ray cannon, but the ray heals:
    // it mends the drone it hits (never its own) and welds the ship's hull breaches. A major breach
    // needs a repair plate first, which the drone can send from the plate shelf beside its bay.
    // Heals and repairs are applied by the host.
    internal static class DroneSupport
    {
        /// <summary>
        /// Full-strength green, used for a recoloured beam's nozzle light and for the flight light
        /// and trail of delivered devices.
        /// </summary>
        internal static readonly Color Green = new Color(0.25f, 1f, 0.4f, 1f);

        /// <summary>
        /// Reads HullBreach's private majorPlateSocket field. It serves live breaches on the player
        /// ship and also the breaches in ship assets when AddPlateShelf searches for a socket to
        /// copy.
        /// </summary>
        private static readonly AccessTools.FieldRef<HullBreach, CarryablesSocketActor>
            PlateSocketRef = AccessTools.FieldRefAccess<HullBreach, CarryablesSocketActor>("majorPlateSocket");
        /// <summary>
        /// Indices into Breaches that a plate is currently flying toward. PlateTarget skips them so
        /// two plates are not sent to one breach. Entries are removed when the plate arrives or
        /// when its flight gives up.
        /// </summary>
        static readonly HashSet<int> PlatesIncoming = new HashSet<int>();

        // The game's hull repair plate, found once by the HullBreachRepairPlateAnimator it carries.
        private static GUIDUnion plateGuid;
        /// <summary>
        /// Set on the first lookup, so the asset scan in PlateGuid runs once even when it finds no
        /// plate.
        /// </summary>
        private static bool plateSearched;
        private static GameObject platePrefab;

        /// <summary>
        /// Weapon instance ID to its DroneBayModule, or to null when the weapon has none. This
        /// spares IsSupport a GetComponent call on every beam tick.
        /// </summary>
        private static readonly Dictionary<int, DroneBayModule> BayOfWeapon = new Dictionary<int, DroneBayModule>();
        /// <summary>
        /// Time of each ray's previous HealTick, keyed by the ray's instance ID, used to work out
        /// how much heal or weld a tick is worth.
        /// </summary>
        private static readonly Dictionary<int, float> LastTick = new Dictionary<int, float>();
        /// <summary>
        /// Shared buffer for RaycastNonAlloc. A single tick considers at most 24 colliders.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[24];
        /// <summary>
        /// Orders hits by ascending distance from the ray origin.
        /// </summary>
        private static readonly Comparison<RaycastHit> ByDistance = (a, b) => a.distance.CompareTo(b.distance);

        /// <summary>
        /// Cached hull damage controller and the ship it was found on. Hull() refreshes both
        /// together.
        /// </summary>
        private static CG.Ship.Repair.HullDamageController hull;
        private static PlayerControlledShip hullShip;
        /// <summary>
        /// Heal owed to each target drone, keyed by its PhotonView ID, gathered since the last
        /// FlushHeal.
        /// </summary>
        private static readonly Dictionary<int, float> PendingHeal = new Dictionary<int, float>();
        /// <summary>
        /// Unscaled time before which FlushHeal sends nothing.
        /// </summary>
        private static float nextHealSend;
        /// <summary>
        /// Index of the breach whose weld is in progress, or -1 when no weld is running.
        /// </summary>
        private static int weldBreach = -1;
        /// <summary>
        /// Seconds of beam time put into the current weld.
        /// </summary>
        private static float weldTime;
        /// <summary>
        /// When the beam last touched the breach being welded. A gap over 0.5 s restarts the weld.
        /// </summary>
        private static float weldLastSeen;
        /// <summary>
        /// Instance IDs of beam objects already recoloured, so each beam gets its material copies
        /// only once.
        /// </summary>
        private static readonly HashSet<int> Recoloured = new HashSet<int>();

        /// <summary>
        /// Returns the player ship's hull damage controller, searching inactive children too. It
        /// searches again only when the player ship has changed, or when no controller is cached
        /// while a ship exists.
        /// </summary>
        public static CG.Ship.Repair.HullDamageController Hull()
        {
            PlayerControlledShip ship = ClientGame.Current?.PlayerShip;
            // && binds tighter than ||, so this reads: the ship changed, or (nothing is cached and
            // there is a ship).
            if (ship != hullShip || hull == null && ship != null)
            {
                hullShip = ship;
                hull = ship != null ? ship.GetComponentInChildren<CG.Ship.Repair.HullDamageController>(true) : null;
            }
            return hull;
        }

        /// <summary>
        /// Never null: without a hull it is a fresh empty list. A breach's position in this list is
        /// its index in weld requests, plate messages and PlatesIncoming.
        /// </summary>
        public static List<HullBreach> Breaches => Hull()?.Breaches ?? new List<HullBreach>();

        /// <summary>
        /// Null when the breach is null or its plate-socket actor is missing.
        /// </summary>
        public static CarryablesSocket PlateSocket(HullBreach breach)
        {
            CarryablesSocketActor actor = breach != null ? PlateSocketRef(breach) : null;
            return actor != null ? actor.Socket : null;
        }

        /// <summary>
        /// True only when the breach has a plate socket and that socket holds a payload.
        /// </summary>
        public static bool HasPlate(HullBreach breach)
        {
            CarryablesSocket socket = PlateSocket(breach);
            return socket != null && socket.Payload != null;
        }

        // The nearest MAJOR breach able to take a plate right now (none plated, none already owed one).
        public static HullBreach PlateTarget(Vector3 from, out string error)
        {
            // Every major breach is scanned. The plated or already-owed ones only set anyMajor,
            // which picks between the two error texts.
            List<HullBreach> breaches = Breaches;
            HullBreach best = null;
            float bestDistance = float.MaxValue;
            bool anyMajor = false;
            for (int i = 0; i < breaches.Count; i++)
            {
                HullBreach breach = breaches[i];
                // Only major breaches take plates, so minor and mended ones are skipped before
                // anyMajor is set.
                if (breach == null || breach.State.condition != BreachCondition.Major) continue;
                anyMajor = true;
                // i is the breach's index in Breaches, the same key HostSendPlate adds to
                // PlatesIncoming.
                if (HasPlate(breach) || PlatesIncoming.Contains(i)) continue;
                float d = Vector3.Distance(from, breach.transform.position);
                if (d < bestDistance) { bestDistance = d; best = breach; }
            }
            // error is empty on success. Example: two major breaches, one plated and one with a
            // plate in flight, give "EVERY MAJOR ... ALREADY HAS A REPAIR PLATE"; only minor
            // breaches give "THERE AREN'T ANY MAJOR HULL BREACHES".
            error = best != null ? "" : anyMajor ? "EVERY MAJOR HULL BREACH ALREADY HAS A REPAIR PLATE"
                                                : "THERE AREN'T ANY MAJOR HULL BREACHES";
            return best;
        }

        /// <summary>
        /// Index of the closest unmended breach within Plugin.BreachRadius of the point, or -1. The
        /// radius shrinks to each closer candidate, so the last breach kept is the nearest one.
        /// Example: radius 5 and breaches at 4 m then 2 m give radius 4 (index of the first), then
        /// radius 2 (index of the second).
        /// </summary>
        private static int NearestBreach(Vector3 point)
        {
            int best = -1;
            float radius = Plugin.BreachRadius.Value;
            List<HullBreach> breaches = Breaches;
            for (int i = 0; i < breaches.Count; i++)
            {
                HullBreach breach = breaches[i];
                if (breach == null || breach.State.condition == BreachCondition.Mended) continue;
                float distance = Vector3.Distance(point, breach.transform.position);
                // A breach exactly at the radius does not count.
                if (distance >= radius) continue;
                radius = distance;
                best = i;
            }
            return best;
        }

        public static bool IsSupport(CompositeWeaponModule weapon)
        {
            if (weapon == null) return false;
            int id = weapon.GetInstanceID();
            // Parsed as a cache miss, or (a cached null while the cache holds more than 64
            // entries). Either case looks the bay up on the weapon again and stores the result.
            if (!BayOfWeapon.TryGetValue(id, out DroneBayModule bay) || bay == null && BayOfWeapon.Count > 64)
            {
                bay = weapon.GetComponent<DroneBayModule>();
                BayOfWeapon[id] = bay;
            }
            // A missing bay or a null Variant both give false.
            return bay != null && bay.Variant?.Type.Type == DroneType.Support;
        }

        /// <summary>
        /// Drives a Support ray for one tick. It returns false for any weapon that is not Support,
        /// leaving that ray alone. For Support rays it always returns true, after reporting the
        /// beam length through OnRayShoot and, on the owning client, repairing what was hit.
        /// </summary>
        public static bool HealTick(RayProjectile ray)
        {
            var weapon = ray.SourceWeapon;
            if (!IsSupport(weapon)) return false;

            int rayId = ray.GetInstanceID();
            float now = Time.time;
            // dt is the seconds since this ray's last tick, clamped to 0..0.25. The first tick
            // gives 0, so no heal or weld is applied then. Example: last tick at 10.0 s and now
            // 10.6 s gives 0.25.
            float dt = LastTick.TryGetValue(rayId, out float last) ? Mathf.Clamp(now - last, 0f, 0.25f) : 0f;
            LastTick[rayId] = now;

            // The drone flown from this weapon's bay, found by the weapon's PhotonView ID. It may
            // be null, in which case nothing is repaired.
            DroneController.ByBay.TryGetValue(weapon.photonView.ViewID, out DroneController self);

            // The first thing in the way; our own drone is skipped, so it never heals itself.
            Vector3 origin = ray.transform.position;
            Vector3 direction = ray.transform.forward;
            float length = ray.Range;
            // Non-trigger colliders on the configured layers plus the fixed extra mask, out to the
            // ray's range.
            int count = Physics.RaycastNonAlloc(origin, direction, Hits, length,
                Plugin.CollisionLayerMask.Value | 13312,
                QueryTriggerInteraction.Ignore);
            // The RaycastNonAlloc results are not ordered, so the first count entries are sorted
            // by distance before the nearest hit is picked.
            Array.Sort(Hits, 0, count, Comparer<RaycastHit>.Create(ByDistance));

            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = Hits[i];
                if (hit.collider == null) continue;
                // Colliders under the firing drone are passed over, so the beam goes through its
                // own craft.
                if (self != null && hit.collider.transform.IsChildOf(self.transform)) continue;
                // Only the first remaining hit counts. The beam reports the hit distance with
                // true.
                ray.OnRayShoot?.Invoke(hit.distance, true);
                // Only the client that owns the ray applies effects, and only with a known drone
                // and a positive dt. Other clients just draw the beam.
                if (ray.LocalOwned && self != null && dt > 0f) Repair(weapon, self, hit, dt);
                return true;
            }
            // Nothing was hit, so the full range is reported with false.
            ray.OnRayShoot?.Invoke(length, false);
            return true;
        }

        // What the beam hit: another drone is healed, the player ship's nearest open breach is welded.
        static void Repair(CompositeWeaponModule weapon, DroneController self, RaycastHit hit, float dt)
        {
            PlayerControlledShip player = ClientGame.Current?.PlayerShip;
            DroneController drone = hit.collider.GetComponentInParent<DroneController>();

            // Another drone: queue a heal, scaled by the bay's recipe multiplier.
            if (drone != null && drone != self && drone.Craft != null && !drone.Craft.IsBeingDestroyed)
            {
                // The heal is measured against the target's maximum hit points. A drone already at
                // full health only gets the "HULL FULL" status.
                float max = drone.Craft.MaxHitPoints.Value;
                if (drone.Craft.HitPoints < max)
                {
                    var bay = weapon.GetComponent<DroneBayModule>();
                    // The bay's recipe multiplier scales the heal, floored at 0.1; without a bay
                    // the scale is 1.
                    float refit = bay != null ? Mathf.Max(0.1f, bay.RecipeMultiplier(0)) : 1f;
                    int viewID = drone.View.ViewID;
                    // Heal per tick is max × HealRate × refit × dt, added to any amount already
                    // owed this flush window. Example: max 1000, HealRate 0.1, refit 1, dt 0.02
                    // queues 2 HP.
                    PendingHeal[viewID] = (PendingHeal.TryGetValue(viewID, out float queued) ? queued : 0f)
                                          + max * Plugin.HealRate.Value * refit * dt;
                    // Shows current health as a whole percent. It is the value before the queued
                    // heal lands.
                    DroneFeed.Status($"<color=#3DDC5A><b>REPAIRING DRONE</b></color>  {Mathf.Clamp01(drone.Craft.HitPoints / max):P0}");
                    return;
                }
                DroneFeed.Status("<color=#3DDC5A>DRONE HULL FULL</color>");
                return;
            }

            // Only colliders under the player ship's root go on to welding. Hits on anything else
            // do nothing.
            if (player == null || hit.collider.transform.root != player.transform.root) return;

            // The breach nearest the beam's hit point is chosen, not the one nearest the drone.
            int breach = NearestBreach(hit.point);
            if (breach < 0)
            {
                DroneFeed.Status("<color=#9AA4AE>NO BREACH HERE</color>");
                return;
            }
            HullBreach entry = Breaches[breach];

            // Nothing welds a major breach until it has its plate; minor ones weld unplated.
            bool major = entry.State.condition == BreachCondition.Major;
            if (major && !HasPlate(entry))
            {
                // Dropping the weld here means its progress starts from zero once the breach is
                // plated.
                weldBreach = -1;
                DroneFeed.Status(
                    $"<color=#FF6A4D><b>MAJOR BREACH</b></color>  NEEDS A REPAIR PLATE  <size=75%>[{Plugin.MineDropKey.Value}]</size>");
                return;
            }

            // Welding one breach at a time; switching breach starts the bar again.
            float now = Time.time;
            // The weld restarts when the beam moves to another breach index or has been off this
            // one for more than 0.5 s. Otherwise dt keeps adding up. Example: WeldTime 3 and ticks
            // of 0.02 s finish after 150 ticks.
            if (breach != weldBreach || now - weldLastSeen > 0.5f) { weldBreach = breach; weldTime = 0f; }
            weldLastSeen = now;
            weldTime += dt;
            // Floored at 0.1 s, so a zero or negative setting cannot divide by zero.
            float duration = Mathf.Max(0.1f, Plugin.WeldTime.Value);
            DroneFeed.Status($"<color=#3DDC5A><b>WELDING {(major ? "MAJOR" : "MINOR")} BREACH</b></color>  {Mathf.Clamp01(weldTime / duration):P0}");

            // Until the duration is reached only the status shows. On completion the weld resets,
            // a sound plays, and the host is asked to mend the breach by index.
            if (weldTime < duration) return;
            weldBreach = -1;
            DroneFeed.Show($"<color=#3DDC5A><b>BREACH REPAIRED</b></color>");
            AutopilotVoice.PlayEffect("menuselect");
            RequestBreachRepair(breach);
        }

        /// <summary>
        /// Sends the queued heals at most once every 0.2 s of unscaled time. The host applies them
        /// directly as from itself; a client sends one SupportHealMessage per target drone to the
        /// master client.
        /// </summary>
        private static void FlushHeal()
        {
            if (PendingHeal.Count == 0 || Time.unscaledTime < nextHealSend) return;
            nextHealSend = Time.unscaledTime + 0.2f;
            foreach (var pending in PendingHeal)
            {
                if (PhotonNetwork.IsMasterClient) HostHeal(pending.Key, pending.Value, PhotonNetwork.LocalPlayer);
                else ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(SupportHealMessage)),
                    PhotonNetwork.MasterClient, new object[] { pending.Key, pending.Value }, false);
            }
            // Cleared after sending, so each flush carries only the heal gathered since the
            // previous one.
            PendingHeal.Clear();
        }

        // Whether this player is flying a Support drone; only such a player may heal or repair.
        static bool FliesSupport(Player player)
        {
            // Matches the owner of any Support drone's PhotonView to the player by actor number. A
            // null player never passes.
            if (player == null) return false;
            foreach (DroneController drone in DroneController.ByBay.Values)
                if (drone != null && drone.Type == DroneType.Support && drone.View != null
                    && drone.View.Owner != null && drone.View.Owner.ActorNumber == player.ActorNumber)
                    return true;
            return false;
        }

        // The host applies the heal, so every client sees one value. Each burst is capped.
        internal static void HostHeal(int droneViewId, float amount, Player sender)
        {
            // Only the master client acts. Zero or negative amounts and senders not flying a
            // Support drone are dropped.
            if (!PhotonNetwork.IsMasterClient || amount <= 0f || !FliesSupport(sender)) return;
            DroneController drone = PhotonView.Find(droneViewId)?.GetComponent<DroneController>();
            if (drone == null || drone.Craft == null || drone.Craft.IsBeingDestroyed) return;
            float max = drone.Craft.MaxHitPoints.Value;
            // Caps one burst at 3 × max × HealRate, then caps health at max. Example: max 1000 and
            // HealRate 0.1 cap a burst at 300 HP; a drone at 900 ends at 1000.
            amount = Mathf.Min(amount, max * Plugin.HealRate.Value * 3f);
            drone.Craft.HitPoints = Mathf.Min(max, drone.Craft.HitPoints + amount);
        }

        /// <summary>
        /// The host mends directly. A client sends only the breach index, which the host looks up
        /// in its own Breaches list.
        /// </summary>
        private static void RequestBreachRepair(int index)
        {
            if (PhotonNetwork.IsMasterClient) HostRepairBreach(index, PhotonNetwork.LocalPlayer);
            else ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(SupportBreachMessage)),
                PhotonNetwork.MasterClient, new object[] { index }, true);
        }

        /// <summary>
        /// Rechecks everything on the host: the sender must fly a Support drone, the index must be
        /// in range, the breach must be open, and a major breach must already hold its plate, the
        /// same rule Repair applies.
        /// </summary>
        internal static void HostRepairBreach(int index, Player sender)
        {
            List<HullBreach> breaches = Breaches;
            if (!PhotonNetwork.IsMasterClient || !FliesSupport(sender)) return;
            if (index < 0 || index >= breaches.Count) return;
            HullBreach breach = breaches[index];
            if (breach == null || breach.State.condition == BreachCondition.Mended
                || (breach.State.condition == BreachCondition.Major && !HasPlate(breach))) return;
            Plugin.Log.LogInfo($"{sender?.NickName}'s Support drone repaired {breach.State.condition} hull breach {index}");

            // Through the game's own network path where there is one.
            HullBreachPun pun = breach.GetComponent<HullBreachPun>();
            // Uses the breach's HullBreachPun repair when the component is present; otherwise the
            // condition is set to Mended directly.
            if (pun != null) pun.RepairBreachInternal();
            else breach.SetCondition(BreachCondition.Mended);
        }

        /// <summary>
        /// Recolours a beam once per instance. Each renderer material is replaced by a renamed copy
        /// whose colours are shifted onto the Support palette, so the source materials keep their
        /// colours. Line gradients and particle start colours are also shifted, along with the
        /// stretch visualisers' mesh colours and nozzle light.
        /// </summary>
        public static void RecolourBeam(GameObject beam)
        {
            if (beam == null || !Recoloured.Add(beam.GetInstanceID())) return;
            DronePalette palette = DroneTypeDef.Get(DroneType.Support).Palette;

            int materials = 0;
            foreach (Renderer renderer in beam.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers that carry a VisualEffect are skipped here.
                if (renderer.GetComponent<UnityEngine.VFX.VisualEffect>() != null) continue;
                Material[] mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    var instance = new Material(mats[i]) { name = mats[i].name + "_VoidDronesHeal" };
                    HueShiftMaterial(instance, palette);
                    mats[i] = instance;
                    materials++;
                }
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back.
                renderer.sharedMaterials = mats;
            }
            foreach (LineRenderer line in beam.GetComponentsInChildren<LineRenderer>(true))
                line.colorGradient = HueShift(line.colorGradient, palette);
            foreach (ParticleSystem particles in beam.GetComponentsInChildren<ParticleSystem>(true))
            {
                // main is a view onto the particle system, and startColor is a value type, so it
                // is read, changed and written back.
                var main = particles.main;
                var start = main.startColor;
                start.color = palette.HueShift(start.color);
                start.colorMin = palette.HueShift(start.colorMin);
                start.colorMax = palette.HueShift(start.colorMax);
                if (start.gradient != null) start.gradient = HueShift(start.gradient, palette);
                main.startColor = start;
            }

            DroneVfxRecolor.Apply(beam, palette);

            // The stretch visualisers' charge-sensitive mesh colours and nozzle light go green too.
            foreach (var stretch in beam.GetComponentsInChildren<RayProjectileStretchVisualiser>(true))
            {
                // The stretch visualiser's colour and light fields are private, so they are
                // reached through Traverse.
                var stretchTraverse = Traverse.Create(stretch);
                foreach (var fieldName in new[] { "chargeSensitiveMeshColorOrigin", "chargeSensitiveMeshColorTarget" })
                {
                    Color c = stretchTraverse.Field<Color>(fieldName).Value;
                    stretchTraverse.Field<Color>(fieldName).Value = Greener(c, palette);
                }
                var nozzleLight = stretchTraverse.Field<Light>("nozzleLight").Value;
                if (nozzleLight != null) nozzleLight.color = Green;
            }

            Plugin.Log.LogInfo($"Healing beam recoloured: {materials} materials on {beam.name}");
        }

        /// <summary>
        /// Keeps the colour's brightness and alpha, takes the palette's hue, and raises saturation
        /// to at least 0.75. Unlike HueShiftMaterial, greys are tinted too. Example: a grey with
        /// value 0.8 becomes the palette hue at saturation 0.75 and value 0.8.
        /// </summary>
        private static Color Greener(Color colour, DronePalette palette)
        {
            Color.RGBToHSV(colour, out float hue, out float saturation, out float value);
            Color green = Color.HSVToRGB(palette.Hue, Mathf.Max(saturation, 0.75f), value);
            green.a = colour.a;
            return green;
        }

        /// <summary>
        /// Ends the shot, then hides what the stretch visualisers would otherwise leave showing. It
        /// also stops every child particle system and clears its live particles.
        /// </summary>
        public static void BeamOff(WeaponProjectile projectile)
        {
            if (projectile == null) return;
            projectile.SourceShootEnd();
            // Hide what the stretch visualisers leave lit, and stop the particles.
            foreach (var visualiser in projectile.GetComponentsInChildren<RayProjectileStretchVisualiser>(true))
            {
                Traverse t = Traverse.Create(visualiser);
                LineRenderer line = t.Field<LineRenderer>("lineRenderer").Value;
                if (line != null) line.gameObject.SetActive(false);
                Transform hit = t.Field<Transform>("hitPointTransform").Value;
                if (hit != null) hit.gameObject.SetActive(false);
                Light nozzle = t.Field<Light>("nozzleLight").Value;
                if (nozzle != null) nozzle.enabled = false;
            }
            foreach (var ps in projectile.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        // While hidden, the beam's enabled renderers, VisualEffects and lights are switched off and
        // remembered; showing it again turns exactly those back on.
        static readonly Dictionary<int, List<Behaviour>> HiddenBehaviours = new Dictionary<int, List<Behaviour>>();
        static readonly Dictionary<int, List<Renderer>> HiddenRenderers = new Dictionary<int, List<Renderer>>();
        static readonly Dictionary<int, RayProjectileStretchVisualiser[]> Visualisers =
            new Dictionary<int, RayProjectileStretchVisualiser[]>();
        static readonly AccessTools.FieldRef<RayProjectileStretchVisualiser, bool>
            ActiveRef = AccessTools.FieldRefAccess<RayProjectileStretchVisualiser, bool>("_isActive");
        static readonly AccessTools.FieldRef<RayProjectileStretchVisualiser, LineRenderer>
            LineRef = AccessTools.FieldRefAccess<RayProjectileStretchVisualiser, LineRenderer>("lineRenderer");
        static readonly AccessTools.FieldRef<RayProjectileStretchVisualiser, Transform>
            HitRef = AccessTools.FieldRefAccess<RayProjectileStretchVisualiser, Transform>("hitPointTransform");
        static readonly Dictionary<int, float> ActiveAt = new Dictionary<int, float>();

        /// <summary>
        /// Hiding records only the renderers, VisualEffects and lights that are enabled at that
        /// moment. Showing re-enables just those, so parts that were off before stay off.
        /// </summary>
        public static void SetBeamVisible(WeaponProjectile beam, bool visible)
        {
            int id = beam.GetInstanceID();
            // `hidden` means this method hid the beam earlier. Hiding twice or showing a beam that
            // isn't hidden does nothing.
            bool hidden = HiddenRenderers.ContainsKey(id);
            if (!visible && !hidden)
            {
                // Inactive children are searched too, so parts under disabled objects are also
                // caught if their component is enabled.
                var renderers = beam.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).ToList();
                var behaviours = beam.GetComponentsInChildren<UnityEngine.VFX.VisualEffect>(true).Where(v => v.enabled).Cast<Behaviour>()
                      .Concat(beam.GetComponentsInChildren<Light>(true).Where(l => l.enabled)).ToList();
                foreach (Renderer r in renderers) r.enabled = false;
                foreach (Behaviour b in behaviours) b.enabled = false;
                HiddenRenderers[id] = renderers;
                HiddenBehaviours[id] = behaviours;
            }
            else if (visible && hidden)
            {
                // Null checks skip components destroyed while the beam was hidden.
                foreach (Renderer r in HiddenRenderers[id]) if (r != null) r.enabled = true;
                foreach (Behaviour b in HiddenBehaviours[id]) if (b != null) b.enabled = true;
                HiddenRenderers.Remove(id);
                HiddenBehaviours.Remove(id);
            }
        }

        // Whether a stretch visualiser is active or was within the last 0.6 s, so the beam stays lit
        // between shots.
        public static bool RecentlyFiring(WeaponProjectile beam)
        {
            int id = beam.GetInstanceID();
            if (!Visualisers.TryGetValue(id, out RayProjectileStretchVisualiser[] visualisers))
            {
                visualisers = beam.GetComponentsInChildren<RayProjectileStretchVisualiser>(true);
                Visualisers[id] = visualisers;
            }
            foreach (RayProjectileStretchVisualiser visualiser in visualisers)
                if (visualiser != null && (VisualiserActive(visualiser)
                                           || Time.time - LastActive(visualiser) < 0.6f))
                    return true;
            // A beam without stretch visualisers counts as firing.
            return visualisers.Length == 0;
        }

        /// <summary>
        /// Hides a visualiser's line and hit point once it has been inactive for more than 0.6 s.
        /// Active visualisers, and lines already hidden, are left as they are.
        /// </summary>
        public static void DarkWhenIdle(WeaponProjectile beam)
        {
            int id = beam.GetInstanceID();
            if (!Visualisers.TryGetValue(id, out RayProjectileStretchVisualiser[] visualisers))
            {
                visualisers = beam.GetComponentsInChildren<RayProjectileStretchVisualiser>(true);
                Visualisers[id] = visualisers;
            }
            foreach (RayProjectileStretchVisualiser visualiser in visualisers)
            {
                if (visualiser == null || VisualiserActive(visualiser)) continue;
                // The line and the hit point go dark once the visualiser has been idle for 0.6 s.
                LineRenderer line = LineOf(visualiser);
                if (line != null && line.gameObject.activeSelf && Time.time - LastActive(visualiser) > 0.6f)
                {
                    line.gameObject.SetActive(false);
                    Transform hit = HitOf(visualiser);
                    if (hit != null) hit.gameObject.SetActive(false);
                }
            }
        }

        private static bool VisualiserActive(RayProjectileStretchVisualiser visualiser)
        {
            // Reads the visualiser's private _isActive flag and, when it is set, records the
            // current time in ActiveAt.
            bool active = ActiveRef(visualiser);
            if (active) ActiveAt[visualiser.GetInstanceID()] = Time.time;
            return active;
        }

        /// <summary>
        /// A visualiser never seen active gives negative infinity, so any time difference counts as
        /// idle.
        /// </summary>
        private static float LastActive(RayProjectileStretchVisualiser visualiser) =>
            ActiveAt.TryGetValue(visualiser.GetInstanceID(), out float time) ? time : float.NegativeInfinity;

        private static LineRenderer LineOf(RayProjectileStretchVisualiser visualiser) => LineRef(visualiser);
        private static Transform HitOf(RayProjectileStretchVisualiser visualiser) => HitRef(visualiser);

        // Slides a material's colour properties onto the drone's hue; near-grey colours are left alone.
        internal static void HueShiftMaterial(Material material, DronePalette palette)
        {
            Shader shader = material.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color) continue;
                string property = shader.GetPropertyName(i);
                Color colour = material.GetColor(property);
                Color.RGBToHSV(colour, out float hue, out float saturation, out float value);
                // hue is read but not used; saturation alone decides whether the property is
                // shifted.
                if (saturation <= 0.15f) continue;
                material.SetColor(property, palette.HueShift(colour));
            }
        }

        /// <summary>
        /// colorKeys returns a copy, so the shifted keys go into a new Gradient with the original
        /// mode and alpha keys.
        /// </summary>
        private static Gradient HueShift(Gradient gradient, DronePalette palette)
        {
            GradientColorKey[] colours = gradient.colorKeys;
            for (int i = 0; i < colours.Length; i++) colours[i].color = palette.HueShift(colours[i].color);
            var shifted = new Gradient { mode = gradient.mode };
            shifted.SetKeys(colours, gradient.alphaKeys);
            return shifted;
        }

        // The plate shelf: copies of the game's own breach plate socket, added to a drone bay.
        public const int ShelfSlots = 2;

        /// <summary>
        /// A metal-named material from the bay core, used on the plate racks LayFlat builds. Each
        /// AddPlateShelf call overwrites it.
        /// </summary>
        private static Material ShelfMaterial;
        /// <summary>
        /// Prefix of each shelf socket's name; ShelfActors finds shelf sockets by it and OpenShelf
        /// orders them by name.
        /// </summary>
        public const string ShelfName = "VoidDrones_PlateShelf_";
        private static Material plateIconMaterial;
        /// <summary>
        /// Plate bounds per socket anchor type, filled by PlateBounds.
        /// </summary>
        private static readonly Dictionary<string, Bounds> PlateBoundsByAnchor = new Dictionary<string, Bounds>();
        /// <summary>
        /// Shelf sockets per bay instance ID.
        /// </summary>
        private static readonly Dictionary<int, CarryablesSocketActor[]> ShelfCache = new Dictionary<int, CarryablesSocketActor[]>();

        // Adds the shelf sockets to a bay's core, beside its first carryables socket. Returns a line for the log.
        public static string AddPlateShelf(GameObject core)
        {
            GameObject template = null;
            foreach (CloneStarObjectDef def in ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef>.Instance.AssetDescriptions)
            {
                PlayerControlledShip ship = def?.Asset as PlayerControlledShip;
                if (ship is null) continue;
                foreach (HullBreach breach in ship.GetComponentsInChildren<HullBreach>(true))
                {
                    CarryablesSocketActor actor = PlateSocketRef(breach);
                    if (actor != null) { template = actor.gameObject; break; }
                }
                if (template != null) break;
            }
            if (template == null) return "no hull breach plate socket found in the game data; plates stay free";

            CarryablesSocket anchor = core.GetComponentsInChildren<CarryablesSocket>(true).FirstOrDefault();
            Transform beside = anchor != null ? anchor.transform : core.transform;
            Quaternion yaw = Quaternion.Euler(0f, Plugin.PlateShelfYaw.Value, 0f);
            Material material = core.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial)
                .FirstOrDefault(m => m != null && m.name.IndexOf("Metal", StringComparison.OrdinalIgnoreCase) >= 0);
            // Falls back to the first mesh material when no material name contains "Metal".
            if (material is null) material = core.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;

            for (int i = 0; i < ShelfSlots; i++)
            {
                // Copies go under the anchor's parent, keeping their local transform, so the
                // positions below are in that parent's space.
                GameObject shelf = UnityEngine.Object.Instantiate(template, beside.parent != null ? beside.parent : core.transform, false);
                shelf.name = ShelfName + i;
                // Photon view IDs copied from the template are set to 0 on every copy.
                foreach (PhotonView view in shelf.GetComponentsInChildren<PhotonView>(true)) view.ViewID = 0;
                shelf.transform.localRotation = beside.localRotation * yaw;
                // Moves the slot forward along the anchor by PlateShelfForward and sideways by its
                // offset turned by the yaw. Example: spacing 0.6 puts slot 0 at x −0.3 and slot 1
                // at x +0.3 before the yaw.
                shelf.transform.localPosition = beside.localPosition + beside.localRotation
                    * (Vector3.forward * Plugin.PlateShelfForward.Value + yaw * new Vector3(Plugin.PlateShelfSpacing.Value * (i - 0.5f), 0f, 0f));
                shelf.SetActive(true);
            }
            ShelfMaterial = material;
            return $"{ShelfSlots} plate sockets from {template.name}, beside {(anchor != null ? anchor.name : "the core")}";
        }

        // Places the shelf sockets beside the bay's seat and opens them for plates.
        public static void OpenShelf(DroneBayModule bay)
        {
            // The weapon's takeover chair is the seat. Without it the sockets keep the places
            // AddPlateShelf gave them.
            Transform seat = bay.Weapon != null && bay.Weapon.TakeoverChair != null ? bay.Weapon.TakeoverChair.transform : null;
            int slot = 0;
            // Ordered by name so the ..._0 socket gets slot 0 and the offsets match AddPlateShelf.
            foreach (CarryablesSocketActor actor in ShelfActors(bay).OrderBy(a => a.name))
            {
                if (seat != null)
                {
                    // Here the slot offset runs along the seat's forward axis, in world space,
                    // added to the configured right, up and forward offsets.
                    float offset = Plugin.PlateShelfSpacing.Value * (slot - 0.5f);
                    Vector3 spot = seat.position + seat.right * Plugin.ShelfRight.Value + seat.up * Plugin.ShelfUp.Value
                                   + seat.forward * (Plugin.ShelfForward.Value + offset);
                    actor.transform.rotation = seat.rotation * Quaternion.Euler(0f, Plugin.PlateShelfYaw.Value, 0f);
                    actor.transform.position = spot;
                    // LayFlat then corrects the rotation and moves the socket so its rack sits on
                    // this spot.
                    LayFlat(actor, seat.up, spot);
                }
                slot++;
            }
            if (seat == null) Plugin.Log.LogWarning("Support plate shelf: no seat found to place it by");

            // Each shelf socket is opened for input and output and its collider enabled, whether
            // or not a seat was found.
            foreach (CarryablesSocketActor actor in ShelfActors(bay))
            {
                CarryablesSocket socket = actor.Socket;
                if (socket == null) continue;
                socket.IsInput = true;
                socket.IsOutput = true;
                socket.SetState(SocketState.Open);
                actor.ToggleSocketCollider(true);
            }
        }

        // Turns a socket so its plate lies flat on `up`, with a thin rack and a plate icon under it,
        // and moves the rack's underside onto `spot`.
        private static void LayFlat(CarryablesSocketActor actor, Vector3 up, Vector3 spot)
        {
            CarryablesSocket socket = actor.Socket;
            Transform store = socket != null ? socket.CarryableStoreTransform : null;
            // Without a store transform or known plate bounds, the socket keeps the pose set in
            // OpenShelf.
            if (store == null || !PlateBounds(socket, out Bounds plate)) return;

            // The thin axis is the plate's smallest extent, with ties going to x, then y. Example:
            // size (0.05, 1.2, 0.9) gives 0.
            int thin = plate.size.x <= plate.size.y && plate.size.x <= plate.size.z ? 0 : plate.size.y <= plate.size.z ? 1 : 2;
            // Which side of the store pivot the plate's centre lies on along the thin axis; that
            // direction becomes the plate's "up".
            float side = plate.center[thin] >= 0f ? 1f : -1f;
            Vector3 normal = Vector3.zero;
            normal[thin] = side;
            Vector3 worldNormal = store.TransformDirection(normal);
            // Turns the whole socket so that direction, in world space, points along up.
            actor.transform.rotation = Quaternion.FromToRotation(worldNormal, up) * actor.transform.rotation;

            Vector3 rackCentre = plate.center;
            // The rack is 0.05 thick and centred 0.025 past the plate's face on the pivot side, so
            // one rack face lies on the plate's face.
            rackCentre[thin] = (side > 0f ? plate.min[thin] : plate.max[thin]) - side * 0.025f;
            // The rack is 0.08 larger than the plate on every axis (0.04 per side), and the thin
            // axis is then set to 0.05.
            Vector3 rackSize = plate.size + new Vector3(0.08f, 0.08f, 0.08f);
            rackSize[thin] = 0.05f;

            // An existing rack is reused, so calling OpenShelf again does not stack racks.
            Transform rack = store.Find("VoidDrones_PlateRack");
            if (rack == null)
            {
                rack = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
                // The cube's collider is destroyed, leaving the rack purely visual.
                UnityEngine.Object.Destroy(rack.GetComponent<Collider>());
                rack.name = "VoidDrones_PlateRack";
                rack.SetParent(store, false);
                if (ShelfMaterial != null) rack.GetComponent<MeshRenderer>().sharedMaterial = ShelfMaterial;
                Transform icon = new GameObject("VoidDrones_PlateIcon").transform;
                icon.SetParent(rack, false);
                icon.gameObject.AddComponent<MeshFilter>().sharedMesh = HiveMindVisuals.Quad;
                MeshRenderer iconRenderer = icon.gameObject.AddComponent<MeshRenderer>();
                iconRenderer.sharedMaterial = PlateIconMaterial(actor.gameObject);
                iconRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            rack.localPosition = rackCentre;
            rack.localRotation = Quaternion.identity;
            rack.localScale = rackSize;

            Transform label = rack.Find("VoidDrones_PlateIcon");
            if (label != null)
            {
                Vector3 onFace = Vector3.zero;
                // The rack is a unit cube, so 0.51 puts the icon just outside the rack face toward
                // the plate.
                onFace[thin] = side * 0.51f;
                label.localPosition = onFace;
                label.localRotation = Quaternion.LookRotation(-normal, thin == 1 ? Vector3.forward : Vector3.up);
                // The icon spans 70% of the rack's shorter in-plane side.
                float across = Mathf.Min(rackSize[(thin + 1) % 3], rackSize[(thin + 2) % 3]) * 0.7f;
                label.localScale = LabelScale(label.localRotation, rackSize, across);
            }

            // The point at half a unit against the normal is the rack face away from the plate.
            // The socket is shifted so that face lands on spot.
            Vector3 underside = rack.TransformPoint(Vector3.zero - normal * 0.5f);
            actor.transform.position += spot - underside;
        }

        // The icon's local scale that undoes the rack's non-uniform scale, so it shows `across` wide.
        private static Vector3 LabelScale(Quaternion rotation, Vector3 rackSize, float across)
        {
            int Dominant(Vector3 v)
            {
                // Ties go to x, then y.
                if (Mathf.Abs(v.x) >= Mathf.Abs(v.y) && Mathf.Abs(v.x) >= Mathf.Abs(v.z)) return 0;
                return Mathf.Abs(v.y) >= Mathf.Abs(v.z) ? 1 : 2;
            }
            int right = Dominant(rotation * Vector3.right);
            int upward = Dominant(rotation * Vector3.up);
            // Sizes are floored at 0.001 so a degenerate rack cannot divide by zero.
            return new Vector3(across / Mathf.Max(0.001f, rackSize[right]), across / Mathf.Max(0.001f, rackSize[upward]), 1f);
        }

        private static Material PlateIconMaterial(GameObject module)
        {
            // Built once and shared by every icon: HDRP unlit with the repair-plate icon, a green
            // tint, transparent surface and an alpha cutoff at 0.4.
            if (plateIconMaterial == null)
            {
                Texture icon = IconFactory.EquipmentIcon(Equipment.RepairPlate).texture;
                plateIconMaterial = new Material(Shader.Find("HDRP/Unlit"))
                {
                    name = "VoidDrones_PlateIcon",
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };
                plateIconMaterial.SetTexture("_UnlitColorMap", icon);
                plateIconMaterial.SetColor("_UnlitColor", new Color(0.4f, 1f, 0.5f, 1f));
                plateIconMaterial.SetFloat("_SurfaceType", 1f);
                plateIconMaterial.SetFloat("_AlphaCutoffEnable", 1f);
                plateIconMaterial.SetFloat("_AlphaCutoff", 0.4f);
                plateIconMaterial.EnableKeyword("_ALPHATEST_ON");
                try
                {
                    // A failed validation is only logged, and the material is still used.
                    UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(plateIconMaterial);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Plate icon material not validated: " + e.Message);
                }
            }
            return plateIconMaterial;
        }

        // The plate's bounds in the frame of the socket's anchor pivot, cached per anchor type.
        private static bool PlateBounds(CarryablesSocket socket, out Bounds bounds)
        {
            // The socket's private anchor type as a string, or "" when unreadable. It keys the
            // bounds cache.
            string anchor = Traverse.Create(socket).Field("_anchorType").GetValue()?.ToString() ?? "";
            if (PlateBoundsByAnchor.TryGetValue(anchor, out bounds)) return true;

            GameObject prefab = PlatePrefab;
            CarryableObject carryable = prefab != null ? prefab.GetComponent<CarryableObject>() : null;
            if (carryable == null) return false;
            // "Base" and "Center" use the carryable's matching pivot when it exists; anything else
            // uses the prefab root.
            Transform pivot = anchor == "Base" && carryable.BasePivot != null ? carryable.BasePivot
                : anchor == "Center" && carryable.CenterPivot != null ? carryable.CenterPivot
                : prefab.transform;

            bool any = false;
            // Only active renderers are used, and LOD1 and LOD2 meshes are skipped, so the bounds
            // come from the top detail level.
            foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(false))
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null
                    || renderer.name.Contains("LOD1") || renderer.name.Contains("LOD2")) continue;
                Bounds mesh = filter.sharedMesh.bounds;
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, covering all eight corners.
                // Example: i = 5 (binary 101) gives (+x, −y, +z).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = mesh.center + Vector3.Scale(mesh.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Each corner goes from mesh space to world space, then into the pivot's
                    // space.
                    Vector3 point = pivot.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                    if (!any) { bounds = new Bounds(point, Vector3.zero); any = true; }
                    else bounds.Encapsulate(point);
                }
            }
            // Only a successful measurement is cached, so a failed one is tried again on the next
            // call.
            if (any)
            {
                PlateBoundsByAnchor[anchor] = bounds;
                Plugin.Log.LogInfo($"Repair plate shape for the shelf (anchor {anchor}): size {bounds.size}, centre {bounds.center}");
            }
            return any;
        }

        /// <summary>
        /// Shelf sockets under the bay, found by name. The list is rebuilt when nothing is cached
        /// or a cached actor has been destroyed. Past 64 bays the whole cache is cleared before
        /// storing.
        /// </summary>
        public static CarryablesSocketActor[] ShelfActors(DroneBayModule bay)
        {
            if (bay == null) return Array.Empty<CarryablesSocketActor>();
            int id = bay.GetInstanceID();
            if (!ShelfCache.TryGetValue(id, out CarryablesSocketActor[] actors) || Array.Exists(actors, a => a == null))
            {
                actors = bay.GetComponentsInChildren<CarryablesSocketActor>(true)
                    .Where(a => a.name.StartsWith(ShelfName)).ToArray();
                if (ShelfCache.Count > 64) ShelfCache.Clear();
                ShelfCache[id] = actors;
            }
            return actors;
        }

        // The plates on a bay's shelf, or -1 when the bay has no shelf.
        public static int PlatesOnShelf(DroneBayModule bay)
        {
            CarryablesSocketActor[] actors = ShelfActors(bay);
            if (actors.Length == 0) return -1;
            int plates = 0;
            foreach (CarryablesSocketActor actor in actors)
                if (actor.Socket != null && actor.Socket.Payload != null) plates++;
            return plates;
        }

        /// <summary>
        /// Takes the first plate on the shelf: releases it from its socket, destroys it if still
        /// valid, and returns true. An empty shelf returns false.
        /// </summary>
        private static bool TakePlate(DroneBayModule bay)
        {
            foreach (CarryablesSocketActor actor in ShelfActors(bay))
            {
                CarryablesSocket socket = actor.Socket;
                CarryableObject plate = socket != null ? socket.Payload : null;
                if (plate == null) continue;
                socket.ReleaseCarryable();
                if (plate.Valid()) ObjectFactory.DestroyCloneStarObject(plate);
                return true;
            }
            return false;
        }

        private static GUIDUnion PlateGuid
        {
            get
            {
                // After the first search, the stored result is returned, even when nothing was
                // found.
                if (plateSearched) return plateGuid;
                plateSearched = true;
                foreach (CarryableDef def in ResourceAssetContainer<CarryableContainer, CarryableObject, CarryableDef>.Instance.AssetDescriptions)
                {
                    CarryableObject carryable = null;
                    try
                    {
                        // Reading an asset may throw; such entries are skipped.
                        carryable = def?.Asset;
                    }
                    catch
                    {
                    }
                    // The plate is the first carryable asset holding a
                    // HullBreachRepairPlateAnimator anywhere under it. Its GUID and prefab are
                    // stored together.
                    if (carryable != null && carryable.GetComponentInChildren<HullBreachRepairPlateAnimator>(true) != null)
                    {
                        plateGuid = def.AssetGuid;
                        platePrefab = carryable.gameObject;
                        Plugin.Log.LogInfo($"Hull repair plate: {carryable.name} ({plateGuid})");
                        break;
                    }
                }
                if (platePrefab == null) Plugin.Log.LogWarning("Hull repair plate not found in the game data");
                return plateGuid;
            }
        }

        public static GameObject PlatePrefab
        {
            get
            {
                // Reading PlateGuid runs the one-time search that also fills platePrefab.
                _ = PlateGuid;
                return platePrefab;
            }
        }

        // Sends a repair plate from the drone to the nearest major breach that needs one,
        // taking it off the bay's shelf when the bay has one.
        internal static bool HostSendPlate(DroneController drone)
        {
            // The target is chosen before the shelf is touched, so no plate is used up when there
            // is nothing to plate.
            HullBreach target = PlateTarget(drone.SimulatedPosition, out string error);
            if (target == null || PlatePrefab == null)
            {
                Plugin.Log.LogInfo("Repair plate not sent: " + (target == null ? error : "no plate prefab"));
                return false;
            }
            DroneBayModule bay = PhotonView.Find(drone.BayViewId)?.GetComponent<DroneBayModule>();
            // A bay with a shelf must give up a plate. A bay without a shelf, or a missing bay
            // (−1), sends one anyway.
            if (PlatesOnShelf(bay) >= 0 && !TakePlate(bay))
            {
                Plugin.Log.LogInfo("Repair plate not sent: the controller's shelf is empty");
                return false;
            }
            // The breach is marked incoming before launch so the next PlateTarget passes it over.
            int index = Breaches.IndexOf(target);
            Vector3 start = drone.Muzzle.position;
            PlatesIncoming.Add(index);
            // Other clients get kind code 2, the start position as three floats, the breach index
            // and the sender drone's view ID.
            ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(SupportDeviceMessage)), ReceiverGroup.Others,
                new object[] { 2, new[] { start.x, start.y, start.z }, index, drone.View.ViewID }, true);
            // The local flight runs with host set to true, so its arrival calls HostPlateArrived
            // here.
            Launch(Equipment.RepairPlate, start, index, drone.View.ViewID, true);
            return true;
        }

        private static void HostPlateArrived(int index)
        {
            // The index is released first, so the breach can be targeted again whatever happens
            // next.
            PlatesIncoming.Remove(index);
            List<HullBreach> breaches = Breaches;
            if (index < 0 || index >= breaches.Count) return;
            HullBreach breach = breaches[index];
            CarryablesSocket socket = PlateSocket(breach);
            // No plate is spawned when the breach is gone, has healed or dropped below major,
            // already holds a plate, or no plate prefab is known.
            if (breach == null || socket == null || breach.State.condition != BreachCondition.Major
                || socket.Payload != null || PlatePrefab == null) return;
            CarryableObject plate = ObjectFactory.InstantiateSpaceObjectByGUID(PlateGuid,
                socket.transform.position, socket.transform.rotation, null) as CarryableObject;
            if (plate == null) return;
            socket.TryInsertCarryable(plate);
            // Runs on the Driver object Update creates.
            Driver.Instance.StartCoroutine(CheckPlate(socket, plate, index));
        }

        // A plate that did not end up in its socket is removed again.
        private static IEnumerator CheckPlate(CarryablesSocket socket, CarryableObject plate, int index)
        {
            // After 1.5 s, a plate that still exists but is not the socket's payload is destroyed.
            // One that went in is only logged.
            yield return new WaitForSeconds(1.5f);
            if (plate != null && socket != null && socket.Payload != plate && !plate.IsDestroyed)
            {
                Plugin.Log.LogWarning($"Repair plate didn't go into breach {index}; removed");
                ObjectFactory.DestroyCloneStarObject(plate);
            }
            else if (plate != null)
            {
                Plugin.Log.LogInfo($"Repair plate fitted to major hull breach {index}");
            }
        }

        // The other drone closest to the camera's aim, within 10 degrees and 2500 m.
        public static DroneController AimedDrone(DroneController self)
        {
            // Uses the Cinemachine camera when its updater exists, otherwise Camera.main.
            Camera cam = CinemachineBrainUpdater.Instance != null ? CinemachineBrainUpdater.Instance.GetCamera() : Camera.main;
            if (cam == null) return null;
            DroneController best = null;
            // Starting at 10 degrees leaves out anything wider. The smallest angle wins, not the
            // shortest distance.
            float bestAngle = 10f;
            foreach (DroneController drone in DroneController.ByBay.Values)
            {
                if (drone == null || drone == self || drone.Craft == null || drone.Craft.IsBeingDestroyed) continue;
                Vector3 offset = drone.transform.position - cam.transform.position;
                if (offset.magnitude > 2500f) continue;
                float angle = Vector3.Angle(cam.transform.forward, offset);
                if (angle < bestAngle) { bestAngle = angle; best = drone; }
            }
            return best;
        }

        internal static bool HostSendShield(DroneController drone, int targetViewId)
        {
            // Fails on a missing drone, a drone without a DroneController, or the sender itself.
            DroneController target = PhotonView.Find(targetViewId)?.GetComponent<DroneController>();
            if (target == null || target == drone) return false;
            Vector3 start = drone.Muzzle.position;
            // Kind code 3, with the target drone's view ID in the slot a plate message uses for
            // the breach index.
            ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(SupportDeviceMessage)), ReceiverGroup.Others,
                new object[] { 3, new[] { start.x, start.y, start.z }, targetViewId, drone.View.ViewID }, true);
            Launch(Equipment.ShieldDevice, start, targetViewId, drone.View.ViewID, true);
            return true;
        }

        /// <summary>
        /// Flight speed in metres per second. With the 12 s limit in DeviceFlight, a device covers
        /// at most 1680 m.
        /// </summary>
        private const float DeviceSpeed = 140f;

        /// <summary>
        /// Target is a breach index for a plate and a drone view ID for a shield. Only a flight
        /// started with host true delivers anything on arrival.
        /// </summary>
        internal static void Launch(Equipment kind, Vector3 start, int target, int fromDroneViewId, bool host)
        {
            var flight = new GameObject(kind == Equipment.RepairPlate
                ? "VoidDrones_RepairPlateFlight" : "VoidDrones_ShieldDeviceFlight") { transform = { position = start } };
            DeviceFlight device = flight.AddComponent<DeviceFlight>();
            device.Kind = kind; device.Target = target; device.Host = host;
            BuildDeviceModel(flight.transform, kind);

            // Only the sender's pilot gets the feed line.
            DroneController mine = DroneController.LocalPiloted;
            // Only the pilot of the sending drone sees the launch line.
            if (mine != null && mine.View.ViewID == fromDroneViewId)
                DroneFeed.Show(kind == Equipment.RepairPlate
                    ? "<color=#3DDC5A><b>REPAIR PLATE</b></color>  ON ITS WAY TO THE NEAREST MAJOR BREACH"
                    : "<color=#3DDC5A><b>SHIELD DEVICE</b></color>  LAUNCHED");
        }

        /// <summary>
        /// The model is a 3 m copy of the plate, or a 2.5 m green-tinted copy of the beam mine. The
        /// mine is used only when the Support template is known, and a missing source gives no
        /// model. A point light is always added, and a trail when its material exists.
        /// </summary>
        private static void BuildDeviceModel(Transform parent, Equipment kind)
        {
            // A plate flight shows the repair plate; a shield flight shows the beam mine, tinted green.
            GameObject source = kind == Equipment.RepairPlate ? PlatePrefab
                : DroneAssets.TemplateOf(DroneType.Support) != null ? MinePrefab() : null;
            if (source != null) VisualCopy(source, parent, kind == Equipment.RepairPlate ? 3f : 2.5f, tint: kind == Equipment.ShieldDevice);
            var flare = new GameObject("Light").AddComponent<Light>();
            flare.transform.SetParent(parent, false);
            flare.type = LightType.Point;
            flare.color = Green;
            flare.range = 30f;
            flare.intensity = 40000f;
            // A green trail, where the trail material is available.
            if (DroneAssets.TrailMaterial != null)
            {
                var trail = parent.gameObject.AddComponent<TrailRenderer>();
                trail.sharedMaterial = DroneAssets.TrailMaterial;
                trail.time = 0.6f;
                trail.startWidth = 1.2f;
                trail.endWidth = 0f;
                var g = new Gradient();
                // The trail starts at triple-bright green and fades to plain green while its alpha
                // goes from 1 to 0.
                g.SetKeys(new[] { new GradientColorKey(Green * 3f, 0f), new GradientColorKey(Green, 1f) },
                          new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                trail.colorGradient = g;
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        static GameObject MinePrefab()
        {
            // Null when the beam-mine asset is missing or has no asset.
            if (ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef>.Instance
                    .TryGetByGuid(DroneMineAssets.BeamMineGuid, out CloneStarObjectDef def)
                && def.Asset != null)
                return def.Asset.gameObject;
            return null;
        }

        // A copy of a source object's visible meshes (their own local transforms, with
        // colliders, LODs and shadow meshes left out) under a parent, centred on its own
        // pivot and scaled so its longest side is `size` metres. `tint` slides the materials
        // onto the drone's hue first.
        internal static void VisualCopy(GameObject source, Transform parent, float size, bool tint)
        {
            var container = new GameObject("Model").transform;
            container.SetParent(parent, false);
            var root = source.transform;

            bool any = false;
            Bounds local = new Bounds();
            DronePalette palette = DroneTypeDef.Get(DroneType.Support).Palette;
            // Each source material is copied and tinted once per call, and repeats share the copy.
            var shifted = new Dictionary<Material, Material>();

            foreach (var r in source.GetComponentsInChildren<MeshRenderer>(false))
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || !r.enabled) continue;
                string name = r.name;
                if (name.Contains("LOD1") || name.Contains("LOD2") || name.Contains("Collider") || name.Contains("Shadow")) continue;

                var copy = new GameObject(name).transform;
                copy.SetParent(container, false);
                // Position, rotation and the per-axis ratio of lossy scales are all measured
                // relative to the source root.
                copy.localPosition = root.InverseTransformPoint(r.transform.position);
                copy.localRotation = Quaternion.Inverse(root.rotation) * r.transform.rotation;
                Vector3 ls = r.transform.lossyScale, rs = root.lossyScale;
                copy.localScale = new Vector3(ls.x / rs.x, ls.y / rs.y, ls.z / rs.z);

                copy.gameObject.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var mr = copy.gameObject.AddComponent<MeshRenderer>();
                Material[] mats = r.sharedMaterials;
                if (tint)
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] == null) continue;
                        if (!shifted.TryGetValue(mats[i], out Material m))
                        {
                            m = new Material(mats[i]);
                            HueShiftMaterial(m, palette);
                            shifted[mats[i]] = m;
                        }
                        mats[i] = m;
                    }
                mr.sharedMaterials = mats;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                // This mesh's extent in the container's space.
                Bounds b = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Each corner is mapped through the copy's local scale, rotation and position
                    // into container space.
                    Vector3 p = copy.localPosition + copy.localRotation * Vector3.Scale(corner, copy.localScale);
                    if (!any) { local = new Bounds(p, Vector3.zero); any = true; }
                    else local.Encapsulate(p);
                }
            }
            // With no usable mesh the container stays empty and unscaled.
            if (!any) return;

            float longest = Mathf.Max(local.size.x, local.size.y, local.size.z);
            // Example: a longest side of 1.5 m with size 3 gives factor 2. A model under 0.01 m is
            // left at scale 1.
            float factor = longest > 0.01f ? size / longest : 1f;
            // Centre on the parent, then scale about that.
            foreach (Transform child in container) child.localPosition -= local.center;
            container.localScale = Vector3.one * factor;
        }

        // Hull-breach markers: a "+" with the breach's state and distance over every open breach
        // while the local pilot flies a Support drone and the HUD is shown.
        private static readonly List<TMPro.TMP_Text> Markers = new List<TMPro.TMP_Text>();
        private static GameObject markerRoot;
        /// <summary>
        /// Markers show only while the local pilot flies Support, input isn't blocked, the HUD
        /// isn't hidden and a camera exists. Otherwise used stays 0 and every marker is hidden at
        /// the end.
        /// </summary>
        private static void UpdateMarkers()
        {
            DroneController local = DroneController.LocalPiloted;
            bool showMarkers = local != null && local.Type == DroneType.Support
                             && !Plugin.InputBlocked && !DroneRangeOverlay.HudHidden;
            Camera cam = showMarkers ? CinemachineBrainUpdater.Instance != null
                         ? CinemachineBrainUpdater.Instance.GetCamera() : Camera.main : null;
            List<HullBreach> breaches = showMarkers && cam != null ? Breaches : null;
            int used = 0;
            if (breaches != null)
            {
                if (markerRoot == null)
                {
                    markerRoot = new GameObject("VoidDrones_BreachMarkers");
                    // The marker canvas is created once and survives scene loads.
                    UnityEngine.Object.DontDestroyOnLoad(markerRoot);
                    Canvas canvas = markerRoot.AddComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    canvas.sortingOrder = 54;
                }
                for (int i = 0; i < breaches.Count; i++)
                {
                    HullBreach breach = breaches[i];
                    if (breach == null || breach.State.condition == BreachCondition.Mended) continue;
                    Vector3 screen = cam.WorldToScreenPoint(breach.transform.position);
                    // Breaches behind the camera are skipped.
                    if (screen.z <= 0f) continue;
                    // Minor breaches and plated major ones are yellow; an unplated major one is orange-red.
                    TMPro.TMP_Text marker;
                    if (used >= Markers.Count)
                    {
                        var text = new GameObject("Marker", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
                        text.rectTransform.SetParent(markerRoot.transform, false);
                        text.rectTransform.sizeDelta = new Vector2(300f, 60f);
                        text.alignment = TMPro.TextAlignmentOptions.Center;
                        text.fontSize = 16f;
                        text.richText = true;
                        text.raycastTarget = false;
                        Markers.Add(text);
                    }
                    // The next pooled marker is taken, so markers are reassigned to breaches in
                    // list order each frame.
                    marker = Markers[used++];
                    // The drone menu's font, once it has been captured.
                    if (DroneWeaponMenu.Font != null && marker.font != DroneWeaponMenu.Font) marker.font = DroneWeaponMenu.Font;
                    string label = breach.State.condition != BreachCondition.Major ? "<color=#FFC21A>MINOR BREACH</color>"
                                 : HasPlate(breach) ? "<color=#FFC21A>MAJOR BREACH</color> <size=80%>PLATED</size>"
                                 : "<color=#FF6A4D>MAJOR BREACH</color> <size=80%>NEEDS A PLATE</size>";
                    // Distance from the camera to the breach.
                    float toBreach = Vector3.Distance(cam.transform.position, breach.transform.position);
                    // A large "+", the state label, and the whole-metre distance from the camera.
                    marker.text = $"<size=140%><b>+</b></size>\n{label}\n<size=80%><color=#9AA4AE>{toBreach:0} m</color></size>";
                    marker.rectTransform.position = new Vector3(screen.x, screen.y, 0f);
                    marker.gameObject.SetActive(true);
                }
            }
            // Markers past the ones used this frame are switched off.
            for (int i = used; i < Markers.Count; i++)
                if (Markers[i].gameObject.activeSelf) Markers[i].gameObject.SetActive(false);
        }

        internal static void Prewarm()
        {
            // Looking the plate up now spares the first plate flight the search.
            _ = PlatePrefab;
            // Also prewarms the shield device.
            DroneShield.Prewarm();
        }

        public static void Update()
        {
            // Creates the persistent Driver once, so coroutines such as CheckPlate have an object
            // to run on.
            if (Driver.Instance == null)
            {
                var gameObject = new GameObject("VoidDrones_SupportDriver");
                UnityEngine.Object.DontDestroyOnLoad(gameObject);
                Driver.Instance = gameObject.AddComponent<Driver>();
            }
            // Order each frame: flush queued heals, then redraw breach markers, then the host's
            // shield tick.
            FlushHeal();
            UpdateMarkers();
            DroneShield.HostTick();
        }

        // A plate or shield device flying to its target; on the host its arrival fits the plate
        // or applies the shield.
        private class DeviceFlight : MonoBehaviour
        {
            /// <summary>
            /// What is flying, where to, and whether arrival applies the effect on this client.
            /// </summary>
            public Equipment Kind;
            public int Target;
            public bool Host;
            private float started;

            private void Start() => started = Time.time;

            /// <summary>
            /// Each frame the device moves toward Goal at DeviceSpeed. It gives up when the goal is
            /// gone or after 12 s; a host plate flight then releases its breach from
            /// PlatesIncoming. Arrival counts within max(step, 8 m) for a shield and max(step, 1 m)
            /// for a plate. Example: at 60 fps the step is about 2.33 m, so a plate arrives within
            /// 2.33 m.
            /// </summary>
            private void Update()
            {
                Vector3? goal = Goal();
                if (goal == null || Time.time - started > 12f)
                {
                    if (Host && Kind == Equipment.RepairPlate) PlatesIncoming.Remove(Target);
                    Destroy(gameObject);
                    return;
                }
                Vector3 to = goal.Value - transform.position;
                float step = DeviceSpeed * Time.deltaTime;
                transform.Rotate(0f, 0f, 360f * Time.deltaTime, Space.Self);
                if (to.magnitude <= Mathf.Max(step, Kind == Equipment.ShieldDevice ? 8f : 1f))
                {
                    if (Host)
                    {
                        // A plate fits into its breach; a shield goes to the target drone, which
                        // may be null by then.
                        if (Kind == Equipment.RepairPlate) HostPlateArrived(Target);
                        else DroneShield.HostApply(PhotonView.Find(Target)?.GetComponent<DroneController>());
                    }
                    Destroy(gameObject);
                    return;
                }
                transform.position += to.normalized * step;
                // Faces the direction of travel with a roll of Time.time × 360 degrees, one full
                // turn per second.
                transform.rotation = Quaternion.LookRotation(to) * Quaternion.Euler(0f, 0f, Time.time * 360f);
            }

            // Where the device is headed: the breach or the target drone. Null once there is
            // nothing to deliver to.
            private Vector3? Goal()
            {
                // A plate heads for its breach index in Breaches, which must still be in range and
                // non-null. A shield heads for a drone that still exists and isn't being
                // destroyed.
                if (Kind == Equipment.RepairPlate)
                {
                    List<HullBreach> breaches = Breaches;
                    return Target >= 0 && Target < breaches.Count && breaches[Target] != null
                        ? (Vector3?)breaches[Target].transform.position : null;
                }
                DroneController drone = PhotonView.Find(Target)?.GetComponent<DroneController>();
                return drone != null && drone.Craft != null && !drone.Craft.IsBeingDestroyed
                    ? (Vector3?)drone.transform.position : null;
            }
        }

        /// <summary>
        /// Empty MonoBehaviour that serves as the coroutine host; Update creates it and sets
        /// Instance.
        /// </summary>
        internal class Driver : MonoBehaviour
        {
            public static Driver Instance;
        }
    }
}
