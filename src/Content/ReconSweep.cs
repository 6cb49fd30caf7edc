/*
 * Runs a host-driven side objective in which signal anomalies are placed around the player ship
 * and are scanned by keeping a drone close to them. ReconDriver calls HostUpdate every frame while
 * in a room. On the host, HostUpdate notices sector changes, rolls and schedules a sweep, and
 * StartSweep then mints an id, builds a Run with its Mission and sites, broadcasts a Sites message
 * and starts the mission. UpdateRun steps each unscanned site, either pushing it away from the
 * ship or adding drone hold time, and broadcasts Moved and Scanned messages that other clients
 * apply through ReconMessage and Receive. The Harmony prefixes on Quest and EndlessQuest map
 * minted ids to the Missions in the shared Runs dictionary, and ReconSweepObjective reads its
 * text, markers and completion from that same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gameplay.Quests;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using HarmonyLib;
using CG.Game;
using CG.Game.Missions;
using CG.Space;
using UI.LoadoutTerminal;
using UI;
using UI.Fabricator;
using VoidManager.ModMessages;
using VoidManager.Utilities;

namespace VoidDrones.Content
{
    /// <summary>
    /// Procedural recon objective. On arrival in a sector with a sector objective, a
    /// chance roll can schedule signal anomalies in a ring around the ship. Fly a
    /// drone near them and hold it there for a few seconds to scan each anomaly. The
    /// ship's own drive spooks them, so the sweep is a job for the drone.
    ///
    /// The host owns the run's state and shares it with the other players through
    /// mod messages. Missions are minted at runtime; the gameplay code here reads the
    /// Mission objects kept alive in the Runs dictionary.
    /// </summary>
    internal static class ReconSweep
    {
        // Minted ids, kept above this base so they can't shadow vanilla missions.
        private const int IdBase = 1560281088;

        /// <summary>
        /// Passed through Text when each mission is built, so the name always shows as a fallback
        /// string rather than a localization key.
        /// </summary>
        public const string MissionName = "Side Mission: Recon Sweep";

        /// <summary>
        /// Keyed by mission id and filled lazily by GetOrCreate. A host sweep, an incoming message
        /// and a quest mission lookup for the same id therefore all resolve to one Run.
        /// </summary>
        private static readonly Dictionary<int, Run> Runs = new Dictionary<int, Run>();
        /// <summary>
        /// Starts at a random multiple of 16 above IdBase; for example, a roll of 3 gives IdBase +
        /// 48. Each StartSweep then takes the next consecutive id.
        /// </summary>
        private static int nextId = IdBase + UnityEngine.Random.Range(0, 100000) * 16;

        /// <summary>
        /// Starts at the same sentinel that HostUpdate uses for "no sector", so frames with no ship
        /// do not count as a sector change.
        /// </summary>
        private static int lastSectorId = int.MinValue;
        /// <summary>
        /// Reset on every sector change and incremented by StartSweep. A scheduled start only goes
        /// ahead while this is still zero.
        /// </summary>
        private static int sweepsThisSector;
        /// <summary>
        /// Holds the Time.time at which a scheduled sweep fires, or -1 when nothing is pending.
        /// BusyIn treats any positive value as busy.
        /// </summary>
        private static float startAt = -1f;

        /// <summary>
        /// One anomaly. Position is the authoritative location and Visual is moved to follow it.
        /// </summary>
        private sealed class Site
        {
            public Vector3 Position;
            public bool Scanned;
            /// <summary>
            /// Seconds of drone presence. It grows at full rate while a drone is in range, shrinks
            /// at half rate otherwise, and is reset to zero by MoveSite.
            /// </summary>
            public float Hold;
            public GameObject Visual;
        }

        /// <summary>
        /// State for one minted mission. SectorId ties it to the sector where it began, so
        /// EndRunsOutsideSector can fail it when the ship leaves that sector.
        /// </summary>
        private sealed class Run
        {
            public int Id;
            public int SectorId;
            public Mission Mission;
            public readonly List<Site> Sites = new List<Site>();
            /// <summary>
            /// Set before paying, so a second Ended call for the same id pays nothing.
            /// </summary>
            public bool Rewarded;
        }

        /// <summary>
        /// Returns true for any id at or above IdBase, whether or not a Run exists for it yet.
        /// </summary>
        public static bool IsSideMission(Mission mission)
        {
            return mission != null && mission.Id >= IdBase;
        }

        /// <summary>
        /// Ids below IdBase return false with a null mission. Any higher id creates a Run if
        /// needed, so an unknown minted id yields a fresh mission with no sites instead of failing.
        /// </summary>
        public static bool TryGetMission(int id, out Mission mission)
        {
            mission = null;
            if (id < IdBase)
            {
                return false;
            }
            mission = GetOrCreate(id).Mission;
            return true;
        }

        /// <summary>
        /// Builds the Mission with a single ReconSweepObjective that carries the same id. The rest
        /// of the code reaches that objective as BehaviourStates[0].
        /// </summary>
        private static Run GetOrCreate(int id)
        {
            if (Runs.TryGetValue(id, out var run))
            {
                return run;
            }
            var objective = new ReconSweepObjective { MissionId = id };
            run = new Run
            {
                Id = id,
                Mission = new Mission(Text(MissionName), new MissionBehaviour[] { objective })
                {
                    // Uses the same id as the Run, so IsSideMission and the MissionManager calls
                    // by id refer to this mission.
                    Id = id,
                },
            };
            Runs[id] = run;
            return run;
        }

        /// <summary>
        /// A localized string that only carries a fallback text; its cached string is
        /// cleared so the fallback is shown.
        /// </summary>
        internal static DefaultableLocalizedString Text(string text)
        {
            var localized = new DefaultableLocalizedString { FallBackString = text };
            Traverse.Create(localized).Field("_string").SetValue(null);
            return localized;
        }

        /// <summary>
        /// Returns the placeholder until a run has sites, for example on a client that has not yet
        /// received the Sites message. Otherwise it counts scanned sites: two of four scanned gives
        /// "(2/4)".
        /// </summary>
        public static string ObjectiveText(int id)
        {
            if (!Runs.TryGetValue(id, out var run) || run.Sites.Count == 0)
            {
                return "Recon Sweep: stand by for anomaly data";
            }
            int scanned = run.Sites.Count(site => site.Scanned);
            return $"Scan the signal anomalies with a drone ({scanned}/{run.Sites.Count}). The ship's drive scares them off.";
        }

        /// <summary>
        /// A lazy iterator, so each enumeration reads the current sites. Scanned anomalies drop
        /// out, and moved ones report their new transform.
        /// </summary>
        public static IEnumerable<Transform> Markers(int id)
        {
            if (!Runs.TryGetValue(id, out var run))
            {
                yield break;
            }
            foreach (var site in run.Sites)
            {
                if (!site.Scanned && site.Visual != null)
                {
                    yield return site.Visual.transform;
                }
            }
        }

        public static bool AllScanned(int id)
        {
            // An empty site list is rejected explicitly because All on an empty list would return
            // true and complete a run that has no anomalies.
            return Runs.TryGetValue(id, out var run) && run.Sites.Count > 0 && run.Sites.All(site => site.Scanned);
        }

        /// <summary>
        /// Removes the anomaly beacons and, on the host, pays out the alloy reward.
        /// Called on all clients when the mission is ended.
        /// </summary>
        public static void Ended(int id)
        {
            // Runs on every client for an unknown id as well, and simply returns because there is
            // nothing to clean up.
            if (!Runs.TryGetValue(id, out var run))
            {
                return;
            }
            foreach (var site in run.Sites)
            {
                if (site.Visual != null)
                {
                    UnityEngine.Object.Destroy(site.Visual);
                }
            }
            // Only the master client pays, only once, and only when every site was scanned, so a
            // failed or cancelled run removes its beacons but earns nothing.
            if (PhotonNetwork.IsMasterClient && !run.Rewarded && AllScanned(id))
            {
                run.Rewarded = true;
                // Negative settings are clamped, so a reward of -5 becomes 0. ModifyAlloyCount is
                // then skipped, but the completion is still logged.
                int reward = Mathf.Max(0, Plugin.ReconReward.Value);
                if (reward > 0 && GameSessionSuppliesManager.Instance != null)
                {
                    GameSessionSuppliesManager.Instance.ModifyAlloyCount(reward, ResourceChangeAlloy.MissionReward, default(GUIDUnion));
                }
                Plugin.Log.LogInfo($"Recon Sweep {id} complete: +{reward} alloys");
            }
        }

        // ---- networking -----------------------------------------------------

        internal enum MessageKind : byte
        {
            /// <summary>
            /// The kind travels as the first argument. Payloads are: Sites [kind, id, sectorId,
            /// float[] positions, bool[] scanned]; Scanned [kind, id, index]; Moved [kind, id,
            /// index, x, y, z].
            /// </summary>
            Sites = 0,
            Scanned = 1,
            Moved = 2,
        }

        /// <summary>
        /// Without a target the message goes to ReceiverGroup.Others. The host therefore never
        /// receives its own updates and must apply each change locally before sending it.
        /// </summary>
        private static void Send(object[] arguments, Player target = null)
        {
            var identifier = ModMessage.GetIdentifier(typeof(ReconMessage));
            if (target != null)
            {
                ModMessage.Send("VoidDrones", identifier, target, arguments, true);
            }
            else
            {
                ModMessage.Send("VoidDrones", identifier, ReceiverGroup.Others, arguments, true);
            }
        }

        /// <summary>
        /// Flattens positions into one float array of three entries per site, so sites at (1,2,3)
        /// and (4,5,6) become [1,2,3,4,5,6]. The scanned flags go into a parallel array with the
        /// same ordering.
        /// </summary>
        private static object[] SitesMessage(Run run)
        {
            var positions = new float[run.Sites.Count * 3];
            var scanned = new bool[run.Sites.Count];
            for (int i = 0; i < run.Sites.Count; i++)
            {
                positions[i * 3] = run.Sites[i].Position.x;
                positions[i * 3 + 1] = run.Sites[i].Position.y;
                positions[i * 3 + 2] = run.Sites[i].Position.z;
                scanned[i] = run.Sites[i].Scanned;
            }
            return new object[] { (byte)MessageKind.Sites, run.Id, run.SectorId, positions, scanned };
        }

        internal static void Receive(object[] arguments)
        {
            // Anything without a byte kind and an int id is ignored before a Run is created.
            if (arguments == null || arguments.Length < 2 || !(arguments[0] is byte) || !(arguments[1] is int))
            {
                return;
            }
            var kind = (MessageKind)(byte)arguments[0];
            int id = (int)arguments[1];
            // Creates the Run if this client has not seen the id yet, so messages can arrive
            // before any mission lookup.
            var run = GetOrCreate(id);
            switch (kind)
            {
                case MessageKind.Sites:
                    if (arguments.Length >= 5 && arguments[2] is int sectorId &&
                        arguments[3] is float[] positions && arguments[4] is bool[] scanned)
                    {
                        // A Sites message replaces the whole list. Old beacons are destroyed first
                        // so a repeated snapshot does not leave duplicate visuals behind.
                        run.SectorId = sectorId;
                        ClearVisuals(run);
                        run.Sites.Clear();
                        // Only complete triples are read, so 7 floats yield two sites and the last
                        // value is ignored. A missing scanned flag counts as not scanned.
                        for (int i = 0; i + 2 < positions.Length; i += 3)
                        {
                            var site = new Site
                            {
                                Position = new Vector3(positions[i], positions[i + 1], positions[i + 2]),
                                Scanned = i / 3 < scanned.Length && scanned[i / 3],
                            };
                            run.Sites.Add(site);
                            CreateVisual(site);
                        }
                    }
                    break;
                case MessageKind.Scanned:
                    // Indices are bounds-checked against the current list, so Scanned or Moved
                    // messages that arrive before any Sites snapshot are dropped.
                    if (arguments.Length >= 3 && arguments[2] is int scannedIndex &&
                        scannedIndex >= 0 && scannedIndex < run.Sites.Count)
                    {
                        MarkScanned(run.Sites[scannedIndex]);
                    }
                    break;
                case MessageKind.Moved:
                    if (arguments.Length >= 6 && arguments[2] is int movedIndex &&
                        movedIndex >= 0 && movedIndex < run.Sites.Count &&
                        arguments[3] is float x && arguments[4] is float y && arguments[5] is float z)
                    {
                        MoveSite(run.Sites[movedIndex], new Vector3(x, y, z));
                    }
                    break;
            }
            // Runs after every message, including an unknown kind or a failed check, so the
            // objective re-evaluates and the UI text is refreshed each time.
            run.Mission.BehaviourStates[0].Behaviour.UpdateState();
            RefreshObjectiveList(run);
        }

        /// <summary>
        /// Makes the mission UI reread the objective text by invoking its own
        /// PhaseChanged subscription. Used on clients on every message and by the
        /// host from UpdateRun.
        /// </summary>
        private static void RefreshObjectiveList(Run run)
        {
            // Only handlers whose target is a MissionUIController are invoked, so other
            // PhaseChanged subscribers never see the artificial call.
            try
            {
                var state = run.Mission.BehaviourStates[0];
                var phaseChanged = Traverse.Create(state).Field("PhaseChanged").GetValue<Action<MissionBehaviourState>>();
                if (phaseChanged == null)
                {
                    return;
                }
                foreach (var handler in phaseChanged.GetInvocationList())
                {
                    if (handler.Target is MissionUIController)
                    {
                        handler.DynamicInvoke(state);
                    }
                }
            }
            catch (Exception e)
            {
                // DynamicInvoke wraps handler exceptions, so GetBaseException is used to log the
                // inner message. The refresh is then skipped without stopping the caller.
                Plugin.Log.LogWarning($"Recon Sweep objective text not refreshed: {e.GetBaseException().Message}");
            }
        }

        /// <summary>Host only: brings a joining client up to date with active runs.</summary>
        internal static void SendStateTo(Player player)
        {
            foreach (var run in Runs.Values)
            {
                // Only runs that have sites and an active mission are sent. The full snapshot
                // includes the scanned flags, so a late joiner sees progress made so far.
                if (run.Sites.Count > 0 && MissionManager.Instance != null &&
                    MissionManager.Instance.IsMissionActive(run.Id))
                {
                    Send(SitesMessage(run), player);
                }
            }
        }

        // ---- host simulation ------------------------------------------------

        /// <summary>
        /// Called each frame by ReconDriver; only acts on the host. Schedules a sweep
        /// when the ship arrives in a sector that has a sector objective, ReconEnabled is
        /// on and the roll hits, then steps the active runs' scan logic.
        /// </summary>
        internal static void HostUpdate()
        {
            // Guests return here, so all scheduling and scan logic runs only on the master client.
            if (!PhotonNetwork.IsMasterClient || MissionManager.Instance == null)
            {
                return;
            }
            var ship = ClientGame.Current?.PlayerShip;
            var sector = ship != null ? ship.Sector : null;
            int sectorId = sector != null ? sector.Id : int.MinValue;
            // Also fires when the ship or its sector disappears, because sectorId then becomes the
            // int.MinValue sentinel and active runs are ended.
            if (sectorId != lastSectorId)
            {
                lastSectorId = sectorId;
                sweepsThisSector = 0;
                // Cancels any sweep still pending from the previous sector.
                startAt = -1f;
                EndRunsOutsideSector(sectorId);
                bool hasObjective = sector != null && sector.SectorObjective?.Objective != null;
                // A sector with no sector objective is logged and never rolled for.
                if (sector != null && !hasObjective)
                {
                    Plugin.Log.LogInfo($"Recon Sweep: not in {sector.Name} ({sector.Id}), no sector objective (starting area)");
                }
                else if (sector != null && sector.Id >= 0 && Plugin.ReconEnabled.Value && Plugin.ReconChance.Value > 0f &&
                         UnityEngine.Random.value < Plugin.ReconChance.Value)
                {
                    // The delay has a floor of five seconds; a configured delay of 2 still fires 5
                    // seconds after arrival.
                    startAt = Time.time + Mathf.Max(5f, Plugin.ReconDelay.Value);
                    Plugin.Log.LogInfo($"Recon Sweep scheduled in {sector.Name} ({sector.Id}) in {Plugin.ReconDelay.Value:0} s");
                }
            }
            if (startAt > 0f && Time.time >= startAt)
            {
                // Cleared before the checks, so the schedule fires only once whether or not the
                // sweep starts.
                startAt = -1f;
                string availability = ControllerAvailability(ship);
                // A sweep starts only if none has started in this sector and
                // ControllerAvailability finds a drone controller somewhere.
                if (sweepsThisSector == 0 && availability != null)
                {
                    Plugin.Log.LogInfo($"Recon Sweep: drone controller {availability}");
                    StartSweep(ship, sectorId);
                }
                else
                {
                    Plugin.Log.LogInfo("Recon Sweep skipped: no Void Drone Controller in the Fabricator or on the ship");
                }
            }

            // Iterates a copy, so the loop is unaffected if Runs gains an entry while runs are
            // being stepped.
            foreach (var run in Runs.Values.ToList())
            {
                if (run.Sites.Count > 0 && MissionManager.Instance.IsMissionActive(run.Id))
                {
                    UpdateRun(run, ship);
                }
            }
        }

        /// <summary>Anomalies in a ring around the ship, then the mission is started.</summary>
        internal static string StartSweep(PlayerControlledShip ship, int sectorId)
        {
            // Returns a status string. HostUpdate discards it, while the log calls record the
            // outcome.
            if (ship == null || MissionManager.Instance == null)
            {
                return "no ship";
            }
            int id = nextId++;
            var run = GetOrCreate(id);
            run.SectorId = sectorId;
            // Clamped to between 1 and 6 sites.
            int count = Mathf.Clamp(Plugin.ReconSites.Value, 1, 6);
            var pos = ship.transform.position;
            float heading = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < count; i++)
            {
                // Sites are spaced evenly around a random heading with ±20° of jitter. With four
                // sites and a heading of 90°, they sit near 90°, 180°, 270° and 360°.
                float angle = (heading + i * 360f / count + UnityEngine.Random.Range(-20f, 20f)) * Mathf.Deg2Rad;
                // The horizontal distance is 1200 to 2500 units, and the vertical offset of ±150
                // is added separately.
                float distance = UnityEngine.Random.Range(1200f, 2500f);
                var position = pos + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance
                               + Vector3.up * UnityEngine.Random.Range(-150f, 150f);
                var site = new Site { Position = position };
                run.Sites.Add(site);
                CreateVisual(site);
            }
            // Incremented before the mission starts, so a later scheduled start in the same sector
            // is skipped.
            sweepsThisSector++;
            // The host has already built its beacons locally. This broadcast lets the other
            // clients build theirs.
            Send(SitesMessage(run));
            MissionManager.Instance.StartMission(id);
            // Averages the site positions. Count is at least one after the clamp, so the division
            // is always defined.
            var centroid = Vector3.zero;
            foreach (var site in run.Sites)
            {
                centroid += site.Position;
            }
            ReconInterceptors.SpawnWave(centroid / run.Sites.Count, "guarding the anomalies");
            CalamityTime.AddBonus(Plugin.ReconCalamityTime.Value, "Recon Sweep");
            Messaging.Notification("Recon Sweep: signal anomalies detected. Send in the drones.", false);
            Plugin.Log.LogInfo($"Recon Sweep {id} started: {count} anomalies");
            return $"Recon Sweep {id} started with {count} anomalies";
        }

        private static void UpdateRun(Run run, PlayerControlledShip ship)
        {
            // Settings are read every frame, so changes apply to runs already in progress.
            float scanDistance = Plugin.ReconScanDistance.Value;
            float spookDistance = Plugin.ReconShipSpookDistance.Value;
            for (int i = 0; i < run.Sites.Count; i++)
            {
                var site = run.Sites[i];
                if (site.Scanned)
                {
                    continue;
                }
                // Compares squared distances to avoid a square root. A spook distance of zero or
                // less turns this check off.
                if (ship != null && spookDistance > 0f &&
                    (ship.transform.position - site.Position).sqrMagnitude < spookDistance * spookDistance)
                {
                    // Skids off, away from the ship.
                    var away = site.Position - ship.transform.position;
                    // The push is kept horizontal, so the site keeps its height.
                    away.y = 0f;
                    // When the ship is within one unit horizontally, the direction is undefined,
                    // so world forward is used instead.
                    away = away.sqrMagnitude > 1f ? away.normalized : Vector3.forward;
                    // The site is pushed 700 to 1000 units away, turned up to 40° either side.
                    // With the ship at the origin and the site at (500,0,0), it lands roughly 1200
                    // to 1500 units out, near the +x axis.
                    var newPosition = site.Position + Quaternion.Euler(0f, UnityEngine.Random.Range(-40f, 40f), 0f)
                                      * away * UnityEngine.Random.Range(700f, 1000f);
                    MoveSite(site, newPosition);
                    Send(new object[] { (byte)MessageKind.Moved, run.Id, i, newPosition.x, newPosition.y, newPosition.z });
                    Messaging.Notification("Recon Sweep: the ship's drive spooked an anomaly. Use a drone.", false);
                    Plugin.Log.LogInfo($"Recon Sweep {run.Id}: anomaly {i} spooked by the ship");
                    // A site spooked this frame is not checked for scanning. If the ship is still
                    // in range on the next frame, it is pushed again.
                    continue;
                }
                // Any drone in DroneController.ByBay that is alive, has a craft not being
                // destroyed, and is within scan distance counts.
                bool droneNear = DroneController.ByBay.Values.Any(drone => drone != null && drone.Craft != null &&
                    !drone.Craft.IsBeingDestroyed &&
                    (drone.transform.position - site.Position).sqrMagnitude < scanDistance * scanDistance);
                // With a scan time of 5, three seconds near and then two seconds away leave a hold
                // of 3 - 1 = 2, so three more seconds near are needed.
                site.Hold = droneNear ? site.Hold + Time.deltaTime : Mathf.Max(0f, site.Hold - Time.deltaTime * 0.5f);
                if (site.Hold >= Plugin.ReconScanTime.Value)
                {
                    MarkScanned(site);
                    Send(new object[] { (byte)MessageKind.Scanned, run.Id, i });
                    int count = run.Sites.Count(s => s.Scanned);
                    Messaging.Notification($"Recon Sweep: anomaly scanned ({count}/{run.Sites.Count})", false);
                    Plugin.Log.LogInfo($"Recon Sweep {run.Id}: anomaly {i} scanned ({count}/{run.Sites.Count})");
                    // The host updates its own objective directly, because Send never delivers to
                    // the host.
                    run.Mission.BehaviourStates[0].Behaviour.UpdateState();
                    RefreshObjectiveList(run);
                    // The extra wave comes only on the first scan, and only when there is more
                    // than one site.
                    if (count == 1 && run.Sites.Count > 1)
                    {
                        // Next wave once the first one is in.
                        ReconInterceptors.SpawnWave(site.Position, $"anomaly {i} scanned");
                    }
                }
            }
        }

        /// <summary>
        /// Matches "Boss" anywhere in the objective asset name, ignoring case. Any null along the
        /// chain gives an empty string and therefore false.
        /// </summary>
        public static bool IsBossSector(GameSessionSector sector) =>
            (sector?.SectorObjective?.Objective?.Asset != null ? sector.SectorObjective.Objective.Asset.name : "").IndexOf("Boss", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>True while a sweep is scheduled or running in the sector.</summary>
        public static bool BusyIn(int sectorId) =>
            (sectorId == lastSectorId && startAt > 0f)
            || Runs.Values.Any(run => run.SectorId == sectorId && MissionManager.Instance != null && MissionManager.Instance.IsMissionActive(run.Id));

        /// <summary>
        /// Leaving the sector cancels the active recon runs that were started in
        /// another sector.
        /// </summary>
        private static void EndRunsOutsideSector(int sectorId)
        {
            foreach (var run in Runs.Values.ToList())
            {
                // Ends every active run whose sector differs from the new one, with a Failed
                // result. AllScanned is false for such runs, so Ended pays nothing.
                if (run.SectorId != sectorId && MissionManager.Instance.IsMissionActive(run.Id))
                {
                    Plugin.Log.LogInfo($"Recon Sweep {run.Id}: left the sector, mission cancelled");
                    MissionManager.Instance.EndMission(run.Id, MissionResult.Failed);
                }
            }
        }

        /// <summary>
        /// Where a Void Drone Controller is available: Fabricator stock first, then
        /// installed bays.
        /// </summary>
        private static string ControllerAvailability(PlayerControlledShip ship)
        {
            // Checks the craftables of every Fabricator terminal and returns on the first guid
            // that maps to an offered drone variant. Tier 0 is shown as Mk1.
            foreach (var terminal in UnityEngine.Object.FindObjectsOfType<FabricatorTerminal>())
            {
                var crafting = terminal != null ? terminal.Data?.CraftingData?.Craftables : null;
                if (crafting == null)
                {
                    continue;
                }
                foreach (var guid in crafting.Keys)
                {
                    if (DroneBayAssets.TryGetVariant(guid, out var offer) && offer.Offered)
                    {
                        return $"in the Fabricator ({offer.Type.ControllerName} Mk{offer.Tier + 1})";
                    }
                }
            }
            // Otherwise, any drone bay module with a variant counts. A null return tells
            // HostUpdate that no controller is available.
            if (UnityEngine.Object.FindObjectsOfType<DroneBayModule>().FirstOrDefault(
                    bay => bay != null && bay.Variant != null) != null)
            {
                return "installed on the ship";
            }
            return null;
        }

        // ---- anomalies in space ---------------------------------------------

        private static Material anomalyMaterial;
        private static Material scannedMaterial;

        /// <summary>
        /// World space, independent of the ship, and kept with DontDestroyOnLoad so it
        /// survives scene changes within the session.
        /// </summary>
        private static void CreateVisual(Site site)
        {
            // Returns early if a beacon already exists, so calling this again for the same site
            // does not stack visuals.
            if (site.Visual != null)
            {
                return;
            }
            // Has no parent, so the beacon sits at the site's world position regardless of where
            // the ship moves.
            site.Visual = new GameObject("VoidDrones_ReconAnomaly");
            UnityEngine.Object.DontDestroyOnLoad(site.Visual);
            site.Visual.transform.position = site.Position;
            // Simple luminous shapes: a sphere and two crossed rings.
            var core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Each primitive's collider is removed, so nothing in the world can hit or raycast
            // against the beacon.
            UnityEngine.Object.Destroy(core.GetComponent<Collider>());
            core.transform.SetParent(site.Visual.transform, false);
            core.transform.localScale = Vector3.one * 18f;
            for (int i = 0; i < 2; i++)
            {
                var ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                UnityEngine.Object.Destroy(ring.GetComponent<Collider>());
                ring.transform.SetParent(site.Visual.transform, false);
                // A cylinder flattened to 0.4 units tall and 46 units wide is used as a thin ring.
                ring.transform.localScale = new Vector3(46f, 0.4f, 46f);
                // The two rings get different tilts so they cross instead of overlapping.
                ring.transform.localRotation = Quaternion.Euler(i == 0 ? 20f : -35f, 0f, i == 0 ? 0f : 40f);
            }
            // AnomalySpin scales the root object, so the sphere and rings pulse together.
            site.Visual.AddComponent<AnomalySpin>();
            SetLook(site);
        }

        private static void SetLook(Site site)
        {
            if (site.Visual == null)
            {
                return;
            }
            // Picks the material from the scanned flag, so SetLook is called again whenever that
            // flag changes.
            var material = site.Scanned ? ScannedMaterial() : AnomalyMaterial();
            foreach (var renderer in site.Visual.GetComponentsInChildren<Renderer>())
            {
                // Uses sharedMaterial, so every beacon shares the two cached materials instead of
                // creating a copy per renderer.
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        /// <summary>HDRP/Unlit glow for anomalies not yet scanned.</summary>
        private static Material AnomalyMaterial()
        {
            // Created on first use and reused afterwards. The unscanned glow uses emission
            // intensity 40, while the scanned one uses 8 and is dimmer.
            return anomalyMaterial != null ? anomalyMaterial : (anomalyMaterial = Glow(new Color(0.55f, 0.25f, 1f), 40f));
        }

        private static Material ScannedMaterial()
        {
            return scannedMaterial != null ? scannedMaterial : (scannedMaterial = Glow(new Color(0.2f, 0.9f, 1f), 8f));
        }

        /// <summary>
        /// Marked DontUnloadUnusedAsset so that unloading unused assets between scenes does not
        /// remove the cached materials.
        /// </summary>
        private static Material Glow(Color colour, float intensity)
        {
            var material = new Material(Shader.Find("HDRP/Unlit"))
            {
                name = "VoidDrones_ReconAnomaly",
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            material.SetColor("_UnlitColor", colour);
            material.SetColor("_EmissiveColor", colour * intensity);
            // If validation fails, the warning is logged and the material is still returned with
            // its colours set.
            try
            {
                UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(material);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Recon anomaly material not validated: {e.Message}");
            }
            return material;
        }

        private static void MarkScanned(Site site)
        {
            // Once the flag is set, Markers skips this site and AllScanned can count it.
            site.Scanned = true;
            SetLook(site);
        }

        private static void MoveSite(Site site, Vector3 position)
        {
            site.Position = position;
            // Clears hold progress, so time spent near the old position does not count at the new
            // one.
            site.Hold = 0f;
            if (site.Visual != null)
            {
                site.Visual.transform.position = position;
            }
        }

        private static void ClearVisuals(Run run)
        {
            // Only destroys the beacons; Receive clears the Site list immediately afterwards.
            foreach (var site in run.Sites)
            {
                if (site.Visual != null)
                {
                    UnityEngine.Object.Destroy(site.Visual);
                }
            }
        }

        /// <summary>Slow spin around its own axis and a soft pulse.</summary>
        private class AnomalySpin : UnityEngine.MonoBehaviour
        {
            private void Update()
            {
                // Turns 25 degrees per second around its local up axis.
                transform.Rotate(0f, 25f * Time.deltaTime, 0f, UnityEngine.Space.Self);
                // Scales between 0.92 and 1.08 with a period of 2π/2.5, about 2.5 seconds.
                float pulse = 1f + Mathf.Sin(Time.time * 2.5f) * 0.08f;
                transform.localScale = Vector3.one * pulse;
            }
        }
    }

    // ---- objective -----------------------------------------------------------

    /// <summary>
    /// The recon mission behaviour. Its text and markers come from ReconSweep; the
    /// mission completes once every anomaly has been scanned.
    /// </summary>
    [Serializable]
    public class ReconSweepObjective : MissionBehaviour
    {
        /// <summary>
        /// Set by GetOrCreate and used as the key for every lookup into ReconSweep.
        /// </summary>
        public int MissionId;

        /// <summary>
        /// Not serialized, so a copied objective builds its own localized string on first read.
        /// </summary>
        [NonSerialized]
        private DefaultableLocalizedString text;

        public ReconSweepObjective()
        {
            ShowMarkers = true;
        }

        protected override float UpdateInterval => 0.5f;

        /// <summary>Recomputed each read, so the counter stays live.</summary>
        public override DefaultableLocalizedString DefaultableText
        {
            get
            {
                // The same localized object is kept. Only its fallback changes when the text
                // differs, so unchanged reads cost one string comparison.
                string objectiveText = ObjectiveText;
                if (text == null)
                {
                    text = ReconSweep.Text(objectiveText);
                }
                else if (text.FallBackString != objectiveText)
                {
                    text.FallBackString = objectiveText;
                    // Clear the cached string so the new fallback is shown.
                    Traverse.Create(text).Field("_string").SetValue(null);
                }
                return text;
            }
        }

        public override string ObjectiveText => ReconSweep.ObjectiveText(MissionId);

        /// <summary>
        /// Left empty because ReconSweep drives all of the gameplay.
        /// </summary>
        protected override void Run()
        {
        }

        /// <summary>Keeps the objective text current.</summary>
        protected override void UpdateFeedback()
        {
            // The discarded read runs the getter, which refreshes the cached text.
            _ = DefaultableText;
        }

        protected override IEnumerable<Transform> GetMarkerTargets()
        {
            return ReconSweep.Markers(MissionId);
        }

        protected override void CheckCompletionState()
        {
            // Completes only from the Started phase, so a run that has already finished or failed
            // is not moved to Completed.
            if (OwnerBehaviourState != null && OwnerBehaviourState.Phase == MissionPhase.Started &&
                ReconSweep.AllScanned(MissionId))
            {
                OwnerBehaviourState.SetPhase(MissionPhase.Completed, false);
            }
        }

        public override void End(MissionResult result)
        {
            // base.End runs first, and only then does ReconSweep clean up the beacons and pay the
            // reward.
            base.End(result);
            ReconSweep.Ended(MissionId);
        }
    }

    // ---- networking ----------------------------------------------------------

    /// <summary>Carries the run's state from the host to the other players.</summary>
    public class ReconMessage : ModMessage
    {
        public override void Handle(object[] arguments, Player sender)
        {
            // Only the host owns the run; drop anything a guest sends.
            if (sender != null && sender.IsMasterClient)
            {
                ReconSweep.Receive(arguments);
            }
        }
    }

    // ---- client hooks -------------------------------------------------------

    /// <summary>Resolves minted recon mission ids to their runtime missions.</summary>
    [HarmonyPatch(typeof(Quest), nameof(Quest.GetMission))]
    internal static class ReconQuestMissionPatch
    {
        /// <summary>
        /// If the id is minted, TryGetMission fills __result and returns true, so the prefix
        /// returns false and Harmony skips the original. Lower ids let the original run.
        /// </summary>
        private static bool Prefix(int missionId, ref CG.Game.Missions.Mission __result)
        {
            return !ReconSweep.TryGetMission(missionId, out __result);
        }
    }

    /// <summary>
    /// Targets the GetMission overload that takes one int.
    /// </summary>
    [HarmonyPatch(typeof(EndlessQuest), nameof(EndlessQuest.GetMission), new Type[] { typeof(int) })]
    internal static class ReconEndlessMissionPatch
    {
        private static bool Prefix(int missionId, ref CG.Game.Missions.Mission __result)
        {
            return !ReconSweep.TryGetMission(missionId, out __result);
        }
    }

    // ---- driver --------------------------------------------------------------

    /// <summary>
    /// Ticks the host sweep and the other per-frame mod updates while in a room,
    /// and sends the active runs to players who join.
    /// </summary>
    internal class ReconDriver : MonoBehaviour
    {
        /// <summary>
        /// Actor numbers already seen in this room. The set is cleared when out of a room, so
        /// players in the next room are treated as new.
        /// </summary>
        private readonly HashSet<int> knownPlayers = new HashSet<int>();
        /// <summary>
        /// Compared with unscaled time, so a change in time scale does not delay the join check.
        /// </summary>
        private float nextPlayerCheck;

        internal static void Ensure()
        {
            // Creates the driver only when none exists. DontDestroyOnLoad keeps it alive across
            // scene loads.
            if (FindObjectOfType<ReconDriver>() == null)
            {
                var driver = new GameObject("VoidDrones_ReconDriver");
                DontDestroyOnLoad(driver);
                driver.AddComponent<ReconDriver>();
            }
        }

        private void Update()
        {
            try
            {
                if (!PhotonNetwork.InRoom)
                {
                    knownPlayers.Clear();
                    return;
                }
                ReconSweep.HostUpdate();
                HollowCarrierEvent.HostUpdate();
                DroneUnlocks.Update();
                AutopilotVoice.Update();
                DroneNameTags.Update();
                DroneSupport.Update();
                // Checks the player list every two seconds instead of every frame.
                if (Time.unscaledTime >= nextPlayerCheck)
                {
                    nextPlayerCheck = Time.unscaledTime + 2f;
                    foreach (var player in PhotonNetwork.PlayerListOthers)
                    {
                        // HashSet.Add returns true only the first time an actor is seen, so each
                        // joining player is sent the state once.
                        if (knownPlayers.Add(player.ActorNumber) && PhotonNetwork.IsMasterClient)
                        {
                            ReconSweep.SendStateTo(player);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Recon Sweep update failed: {e}");
                // Any exception disables this component, which stops every per-frame update listed
                // above until it is enabled again.
                enabled = false;
            }
        }
    }
}
