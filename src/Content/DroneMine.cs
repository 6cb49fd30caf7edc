/*
 * Drives the mines that drone bays drop. On the host, DroneMine speeds up the game's proximity
 * mine controller, removes the mine after a set lifetime, locks onto the nearest visible enemy
 * craft in hunt range when it has no usable target, and fires at that target now and then. Each
 * shot goes through DroneMineBeam.Fire. Fire sends the mine, target and bay view IDs to the other
 * clients and then shoots locally with the real damage. Receivers replay the same shot with zero
 * damage and not locally owned. Shoot fires either a burst of kinetic rounds taken from a weapon
 * recipe or a charged ray found among the projectile assets, and both prefabs are searched for
 * once and cached in static fields.
 */
using System;
using System.Collections;
using System.Linq;
using CG;
using CG.Game.SpaceObjects.Controllers;
using CG.Network;
using CG.Space;
using Gameplay;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using VoidManager.ModMessages;

namespace VoidDrones.Content
{
    /// <summary>
    /// Lives beside a ProximityMineController and an OrbitObject on the mine object. Start looks
    /// both up, and Update skips all targeting while either is missing.
    /// </summary>
    public class DroneMine : MonoBehaviour
    {
        /// <summary>
        /// Direct accessors to the controller's private target and auto-destruct time, which Update
        /// reads and overwrites.
        /// </summary>
        private static readonly AccessTools.FieldRef<ProximityMineController, OrbitObject> TargetRef =
            AccessTools.FieldRefAccess<ProximityMineController, OrbitObject>("_target");

        private static readonly AccessTools.FieldRef<ProximityMineController, float> AutoDestructTimeRef =
            AccessTools.FieldRefAccess<ProximityMineController, float>("_autoDestructTime");

        /// <summary>
        /// Time.time at Start. It is the base for the lifetime check and for the one-second delay
        /// before the damage check.
        /// </summary>
        private float spawnTime;
        private ProximityMineController controller;
        private OrbitObject self;
        /// <summary>
        /// The earliest Time.time at which the next search or shot may run. Both start at zero, so
        /// the first eligible frame can do either.
        /// </summary>
        private float nextSearch;
        private float nextBeam;
        private DroneMineBeam beam;
        /// <summary>
        /// Static, so the tuning line is logged once for all mines rather than once per mine;
        /// loggedDamage works the same way.
        /// </summary>
        private static bool loggedTuning;

        /// <summary>
        /// PhotonView ID of the bay that dropped the mine. Fire does nothing while it is zero, and
        /// Shoot uses it to find the weapon module credited with the shots.
        /// </summary>
        public int BayViewId;

        private static bool loggedDamage;
        private bool damageChecked;
        /// <summary>
        /// Base damage applied once, if the controller's damage is still zero or below a second
        /// after spawn.
        /// </summary>
        private const float FallbackBlastDamage = 90f;

        /// <summary>
        /// Adds the beam component on first use and caches it; the host's Fire and the remote
        /// message both reach the beam this way.
        /// </summary>
        public DroneMineBeam Beam => beam != null ? beam : beam = gameObject.AddComponent<DroneMineBeam>();

        private void Start()
        {
            spawnTime = Time.time;
            controller = GetComponent<ProximityMineController>();
            self = GetComponent<OrbitObject>();
            // Subscribed on every client, not only the host, so each player can hear the lock cue;
            // OnDestroy removes the handler.
            if (controller != null) controller.OnMineHasTarget += OnLocked;
            // Only the host tunes the mine.
            if (PhotonNetwork.IsMasterClient && controller != null) Tune();
        }

        // The mine's own lock event.
        private void OnLocked()
        {
            // The cue plays only when the local player pilots a drone and that drone is within
            // 2000 units of the mine.
            DroneController drone = DroneController.LocalPiloted;
            if (drone != null && self != null && Vector3.Distance(drone.transform.position, self.WorldPosition) < 2000f)
                AutopilotVoice.PlayEffect("minelock");
        }

        private void OnDestroy()
        {
            if (controller != null) controller.OnMineHasTarget -= OnLocked;
        }

        private void Tune()
        {
            // The chase speed never falls below the game's own starting speed. For example, a
            // configured 80 against a starting speed of 100 gives 100.
            float speed = Mathf.Max(Plugin.MineChaseSpeed.Value, controller.startingSpeed);
            var traverse = Traverse.Create(controller);
            // Captures the game's values before they are overwritten, for the one-time log line.
            string game = $"speed {controller.startingSpeed}->{traverse.Field<float>("maxSpeed").Value} (ramp {traverse.Field<bool>("rampSpeed").Value}), " +
                          $"timer {controller.explosionTimerAfterTargetFound} s, blast {controller.blastRadius} m, damage {controller.Damage?.Value}";
            // Starts at half of the chase speed and ramps to full over 1.5 s; a speed of 120
            // starts at 60.
            controller.startingSpeed = speed * 0.5f;
            traverse.Field<float>("maxSpeed").Value = speed;
            traverse.Field<bool>("rampSpeed").Value = true;
            traverse.Field<float>("speedRampTime").Value = 1.5f;
            var ramp = traverse.Field<AnimationCurve>("speedRampCurve").Value;
            // An ease-in-out curve from 0 to 1 is put in only when the controller has no curve or
            // an empty one.
            if (ramp == null || ramp.length == 0) traverse.Field<AnimationCurve>("speedRampCurve").Value = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
            controller.explosionTimerAfterTargetFound = Plugin.MineChaseTime.Value;
            if (!loggedTuning)
            {
                loggedTuning = true;
                Plugin.Log.LogInfo($"Drone mine: game {game}; now chase {speed} m/s, {Plugin.MineChaseTime.Value} s, hunt range {Plugin.MineHuntRange.Value} m");
            }
        }

        private void Update()
        {
            // Lifetime, damage fix-up, targeting and shots all run on the host only.
            if (!PhotonNetwork.IsMasterClient) return;
            // A lifetime of zero or below turns expiry off. When the mine expires, the factory
            // destroys the clone unless a destroy is already pending, and the component disables
            // itself so the request is not repeated.
            if (Plugin.MineLifetime.Value > 0f && Time.time - spawnTime >= Plugin.MineLifetime.Value)
            {
                AbstractCloneStarObject clone = GetComponent<AbstractCloneStarObject>();
                if (clone != null && !clone.DestroyRequested) ObjectFactory.DestroyCloneStarObject(clone);
                enabled = false;
                return;
            }
            // The search needs the sector's object list, so a mine outside any sector does nothing
            // here.
            if (controller == null || self == null || self.Sector == null) return;
            // Runs once, after the mine has existed for more than a second.
            if (!damageChecked && Time.time - spawnTime > 1f)
            {
                damageChecked = true;
                if (controller.Damage != null && controller.Damage.Value <= 0f)
                {
                    controller.Damage.SetBaseValue(FallbackBlastDamage);
                    Plugin.Log.LogWarning($"Drone mine had no blast damage; using {FallbackBlastDamage}");
                }
            }

            // Without a valid target the host looks for the nearest enemy every half second
            // and locks onto it.
            OrbitObject target = TargetRef(controller);
            // A target that is invalid or invulnerable counts as none, which also drops a lock on
            // a target that has turned invulnerable.
            if (!target.Valid() || target.IsInvulnerable)
            {
                if (Time.time >= nextSearch)
                {
                    nextSearch = Time.time + 0.5f;
                    OrbitObject acquired = FindNearestEnemy();
                    if (acquired != null)
                    {
                        // Each new lock gets a full chase window. Acquiring at t=20 with a chase
                        // time of 8 sets the auto-destruct to t=28, and the first shot waits until
                        // t=20.5.
                        controller.ForceTarget(acquired);
                        AutoDestructTimeRef(controller) = Time.time + Plugin.MineChaseTime.Value;
                        nextBeam = Time.time + 0.5f;
                        target = acquired;
                    }
                }
            }
            // The interval timer resets even when the target is out of beam range, so range is
            // checked again only one interval later.
            if (target.Valid() && Plugin.MineBeamInterval.Value > 0f && Time.time >= nextBeam)
            {
                nextBeam = Time.time + Plugin.MineBeamInterval.Value;
                if (Vector3.Distance(self.WorldPosition, target.WorldPosition) <= Plugin.MineBeamRange.Value)
                {
                    if (!loggedDamage)
                    {
                        loggedDamage = true;
                        Plugin.Log.LogInfo($"Drone mine damage at its first shot: blast {controller.Damage?.Value ?? 0f}");
                    }
                    // Passes the raw blast damage; Shoot scales it by the beam or burst factor.
                    DroneMineBeam.Fire(this, target, controller.Damage != null ? controller.Damage.Value : 0f);
                }
            }
        }

        /// <summary>
        /// Scans every orbit object in the sector. bestDist starts at the hunt range, so only
        /// objects strictly closer than that range qualify, and null comes back when none do.
        /// </summary>
        private OrbitObject FindNearestEnemy()
        {
            OrbitObject best = null;
            float bestDist = Plugin.MineHuntRange.Value;
            foreach (OrbitObject other in self.Sector.OrbitObjects)
            {
                // Skips the mine itself, untargetable and invulnerable objects, non-spacecraft,
                // craft not hostile to the mine, stealthed craft, projectiles and other mines.
                if (other == null || other == self || !other.IsTargetable || other.IsInvulnerable) continue;
                CG.Space.SpaceObjects.ISpaceCraft craft = other as CG.Space.SpaceObjects.ISpaceCraft;
                if (craft == null || !craft.IsObjectFromEnemyFaction(self) || craft.IsStealth) continue;
                if (other is CG.Space.SpaceObjects.Weapons.IProjectile || other is CG.SpaceObjects.IProximityMine) continue;
                float d = Vector3.Distance(self.WorldPosition, other.WorldPosition);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = other;
                }
            }
            return best;
        }
    }

    /// <summary>
    /// Only the master client acts, and only when the first argument is an int bay view ID; the
    /// sender is passed on to Drop.
    /// </summary>
    public class DroneMineMessage : ModMessage
    {
        public override void Handle(object[] arguments, Player sender)
        {
            if (PhotonNetwork.IsMasterClient && arguments != null && arguments.Length >= 1 && arguments[0] is int bayViewId)
            {
                DroneMineAssets.Drop(bayViewId, sender);
            }
        }
    }

    /// <summary>
    /// One per mine. The firing flag stays set for the whole charge or burst, so a Shoot that
    /// arrives meanwhile is dropped, not queued.
    /// </summary>
    public class DroneMineBeam : MonoBehaviour
    {
        private Gameplay.CompositeWeapons.RayProjectile ray;
        private bool firing;
        /// <summary>
        /// Caches shared by all mines. The searched flags make a failed search stick, so a missing
        /// asset is looked up only once per session.
        /// </summary>
        private static Gameplay.CompositeWeapons.RayProjectile rayPrefab;
        private static bool raySearched;
        private static Gameplay.CompositeWeapons.WeaponProjectile bulletPrefab;
        private static FMODUnity.EventReference burstSound;
        /// <summary>The firing loop of the burst under way, so a mine that explodes or is destroyed can stop it.</summary>
        private FMOD.Studio.EventInstance burstLoop;
        private static bool bulletSearched;
        /// <summary>
        /// ChargeTime and BurstInterval are seconds, BurstSpread is the largest random pitch and
        /// yaw in degrees, and MuzzleOffset is how far along the aim the projectile starts.
        /// </summary>
        private const float ChargeTime = 0.6f;
        private const float BurstInterval = 0.08f;
        private const float BurstSpread = 0.8f;
        private const float MuzzleOffset = 12f;

        private static Gameplay.CompositeWeapons.RayProjectile RayPrefab
        {
            get
            {
                // Keeps ray projectiles that carry a charge-ray stretch visualiser. It prefers
                // names containing Charge or Beam (true sorts first under descending order), then
                // the shortest name.
                if (raySearched) return rayPrefab;
                raySearched = true;
                var rays = ResourceAssets.ResourceAssetContainer<ResourceAssets.WeaponProjectileContainer, Gameplay.CompositeWeapons.WeaponProjectile, ResourceAssets.WeaponProjectileDef>.Instance.AssetDescriptions
                    .Select(def => ((ResourceAssets.ResourceAssetDef<Gameplay.CompositeWeapons.WeaponProjectile>)def)?.Asset as Gameplay.CompositeWeapons.RayProjectile)
                    .Where(asset => asset != null && asset.GetComponent<ChargeRayProjectileStretchVisualiser>() != null).ToList();
                rayPrefab = rays.OrderByDescending(asset => asset.name.Contains("Charge") || asset.name.Contains("Beam")).ThenBy(asset => asset.name.Length).FirstOrDefault();
                Plugin.Log.LogInfo("Mine beam: charged rays [" + string.Join(", ", rays.Select(asset => asset.name)) + "], using " + (rayPrefab != null ? rayPrefab.name : "none"));
                return rayPrefab;
            }
        }

        private static Gameplay.CompositeWeapons.WeaponProjectile BulletPrefab
        {
            get
            {
                if (bulletSearched) return bulletPrefab;
                bulletSearched = true;
                // Takes the first kinetic variant whose weapon name contains Litany, ignoring
                // case, and reads its recipe. If either is missing it returns null, and every
                // later call returns null too.
                ControllerVariant litany = DroneBayAssets.VariantsOf(DroneType.Kinetic, 0).FirstOrDefault(v => v.WeaponName.IndexOf("Litany", StringComparison.OrdinalIgnoreCase) >= 0);
                Gameplay.CompositeWeapons.CompositeWeapon weapon;
                if (litany == null || !DroneKitbash.TryGetRecipe(litany.BaseRecipeGuid, out weapon))
                {
                    Plugin.Log.LogWarning("Mine burst: Litany recipe not found");
                    return null;
                }
                // The recipe's projectile is the round, and its bullet-type barrel supplies the
                // audio effects.
                bulletPrefab = weapon.ProjectileElement?.Asset;
                Gameplay.CompositeWeapons.WeaponBarrelBase barrel = weapon.BarrelElements?.GetBarrel(Gameplay.CompositeWeapons.WeaponBarrelPresentationType.Bullet)?.Asset;
                Gameplay.CompositeWeapons.Effects.ProjectileBarrelAudioEffects audioFx = barrel != null ? barrel.GetComponentInChildren<Gameplay.CompositeWeapons.Effects.ProjectileBarrelAudioEffects>(true) : null;
                // Use the first firing emitter the barrel carries.
                string fireSound = "none";
                // Tries the three field names in order and keeps the first emitter with an event
                // set. If none has one, burstSound stays empty and bursts play no sound.
                if (audioFx != null)
                    foreach (string fieldName in new[] { "fireLoopStudioEventEmitter", "onFire", "fireLoop" })
                    {
                        FMODUnity.StudioEventEmitter emitter = Traverse.Create(audioFx).Field<FMODUnity.StudioEventEmitter>(fieldName).Value;
                        if (emitter != null && !emitter.EventReference.IsNull)
                        {
                            burstSound = emitter.EventReference;
                            // The event path is read only for the log line.
                            FMODUnity.RuntimeManager.GetEventDescription(burstSound).getPath(out string path);
                            fireSound = fieldName + " " + path;
                            break;
                        }
                    }
                Plugin.Log.LogInfo($"Mine burst: {litany.WeaponName} round " +
                    (bulletPrefab != null ? $"{bulletPrefab.name} ({bulletPrefab.GetType().Name}, prefab speed {bulletPrefab.Speed})" : "none") +
                    ", sound " + fireSound);
                return bulletPrefab;
            }
        }

        /// <summary>
        /// Called only from the host's DroneMine.Update. It returns without a PhotonView, without a
        /// target, or while the bay ID is zero.
        /// </summary>
        public static void Fire(DroneMine mine, OrbitObject target, float blastDamage)
        {
            PhotonView view = mine.GetComponent<PhotonView>();
            if (view == null || target == null || mine.BayViewId == 0) return;
            ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(DroneMineBeamMessage)), ReceiverGroup.Others,
                new object[] { view.ViewID, target.ViewID, mine.BayViewId }, false);
            mine.Beam.Shoot(target, mine.BayViewId, blastDamage, true);
        }

        /// <summary>
        /// A module that cannot be found by the bay ID drops the shot, on the host and on receivers
        /// alike.
        /// </summary>
        public void Shoot(OrbitObject target, int bayViewId, float blastDamage, bool localOwned)
        {
            Gameplay.CompositeWeapons.CompositeWeaponModule weapon = PhotonView.Find(bayViewId)?.GetComponent<Gameplay.CompositeWeapons.CompositeWeaponModule>();
            if (firing || weapon == null || target == null) return;
            // Kinetic mines fire a burst of rounds; the others use the ray.
            if (weapon.GetComponent<DroneBayModule>()?.Variant?.Type.Type == DroneType.Kinetic && BulletPrefab != null)
            {
                // The damage is per round: a 90 blast with a burst factor of 0.1 gives 9 per
                // round. The ray instead applies blast times the beam factor in one tick.
                StartCoroutine(BurstRoutine(target, weapon, blastDamage * Plugin.MineBurstDamage.Value, localOwned));
                return;
            }
            // Without a ray prefab, non-kinetic mines cannot shoot at all.
            if (!EnsureRay()) return;
            StartCoroutine(RayRoutine(target, weapon, blastDamage * Plugin.MineBeamDamage.Value, localOwned));
        }

        private bool EnsureRay()
        {
            // Created once per mine as a child of it, with a range of zero until AimRay sets one.
            if (ray != null) return true;
            if (RayPrefab == null) return false;
            ray = Instantiate(RayPrefab, transform);
            ray.Range = 0f;
            return true;
        }

        // Charge the ray while aiming, then fire a single tick at the target.
        private IEnumerator RayRoutine(OrbitObject target, Gameplay.CompositeWeapons.CompositeWeaponModule weapon, float damage, bool localOwned)
        {
            // Aims and starts the charge, then re-aims after ChargeTime. Damage lands only if the
            // ray and target still exist and are at least 1 unit apart. The shot ends 0.25 s
            // later, so firing blocks other shots for about 0.85 s.
            firing = true;
            ray.SourceWeapon = weapon;
            ray.LocalOwned = localOwned;
            AimRay(target);
            ray.SourceShootStart();
            yield return new WaitForSeconds(ChargeTime);
            if (ray != null && target != null && AimRay(target))
            {
                ray.Damage = damage;
                ray.ShootTick(0f);
            }
            yield return new WaitForSeconds(0.25f);
            if (ray != null) ray.SourceShootEnd();
            firing = false;
        }

        private bool AimRay(OrbitObject target)
        {
            // Fails when the target is within 1 unit, so a near-zero vector is never normalized.
            Vector3 offset = target.transform.position - transform.position;
            if (offset.sqrMagnitude < 1f) return false;
            Vector3 dir = offset.normalized;
            ray.SetPositioning(transform.position + dir * MuzzleOffset, Quaternion.LookRotation(dir));
            // Reaches at least 100 past the target. A target 500 away with a beam range of 400
            // gives 600.
            ray.Range = Mathf.Max(offset.magnitude + 100f, Plugin.MineBeamRange.Value);
            return true;
        }

        // A burst of the barrel's rounds with its firing sound, each aimed at the target's
        // lead position.
        private IEnumerator BurstRoutine(OrbitObject target, Gameplay.CompositeWeapons.CompositeWeaponModule weapon, float damage, bool localOwned)
        {
            // The handle is also kept in burstLoop, so StopBurstSound can end the loop if the
            // routine never finishes.
            firing = true;
            FMOD.Studio.EventInstance sound = default;
            if (!burstSound.IsNull)
            {
                sound = FMODUnity.RuntimeManager.CreateInstance(burstSound);
                FMODUnity.RuntimeManager.AttachInstanceToGameObject(sound, transform, false);
                sound.setParameterByName("NumberOfBarrels", 1f, false);
                sound.start();
                burstLoop = sound;
            }
            // Fires at least one round and stops early if the target is destroyed; 5 rounds take
            // about 5 × 0.08 = 0.4 s.
            for (int i = 0, count = Mathf.Max(1, Plugin.MineBurstCount.Value); i < count && target != null; i++)
            {
                FireBullet(target, weapon, damage, localOwned);
                yield return new WaitForSeconds(BurstInterval);
            }
            // Reached only when the routine completes; a destroyed mine never gets here, and
            // OnDestroy stops the loop instead.
            if (sound.isValid()) { sound.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT); sound.release(); }
            firing = false;
        }

        /// <summary>Stops the firing loop BurstRoutine started, which would otherwise outlive a mine
        /// destroyed mid-burst.</summary>
        public void StopBurstSound()
        {
            // The default value afterwards makes later calls do nothing.
            if (burstLoop.isValid()) { burstLoop.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT); burstLoop.release(); }
            burstLoop = default;
        }

        // A mine removed in any other way mid-burst, such as by its lifetime, stops the
        // coroutine but not the loop, so the loop is stopped here too.
        private void OnDestroy()
        {
            StopBurstSound();
        }

        private void FireBullet(OrbitObject target, Gameplay.CompositeWeapons.CompositeWeaponModule weapon, float damage, bool localOwned)
        {
            // Speed is at least 50.
            float speed = Mathf.Max(50f, Plugin.MineBurstSpeed.Value);
            Vector3 aim = target.transform.position;
            // Leads the target by its velocity times the flight time to its current position. At
            // 600 away and speed 300 that is 2 s, so a target moving 40 along x is aimed 80 ahead.
            // Targets that are not spacecraft get no lead.
            Vector3 vel = (target as CG.Space.SpaceCraft)?.Velocity ?? Vector3.zero;
            float tof = Vector3.Distance(transform.position, aim) / speed;
            Vector3 offset = aim + vel * tof - transform.position;
            if (offset.sqrMagnitude < 1f) return;
            Vector3 dir = offset.normalized;
            // Tilts each round by up to BurstSpread degrees in pitch and yaw.
            Vector2 spread = UnityEngine.Random.insideUnitCircle * BurstSpread;
            Gameplay.CompositeWeapons.WeaponProjectile round = Instantiate(BulletPrefab);
            round.LocalOwned = localOwned;
            round.SourceWeapon = weapon;
            round.Damage = damage;
            round.Speed = speed;
            // Reaches 200 past the beam range, so rounds fired at the range limit can still reach
            // the target.
            round.Range = Plugin.MineBeamRange.Value + 200f;
            round.SetPositioning(transform.position + dir * MuzzleOffset, Quaternion.LookRotation(dir) * Quaternion.Euler(spread.x, spread.y, 0f));
            // Uses the same start, tick and end calls as the ray, all at once, and passes the
            // round no parent.
            round.SourceShootStart();
            round.ShootTick(0f);
            round.SourceShootEnd();
        }
    }

    /// <summary>
    /// Accepted only from the master client and only with three int view IDs. It replays the shot
    /// with zero damage and not locally owned, and nothing happens when the mine or target cannot
    /// be found here.
    /// </summary>
    public class DroneMineBeamMessage : ModMessage
    {
        public override void Handle(object[] arguments, Player sender)
        {
            if (sender == null || !sender.IsMasterClient || arguments == null || arguments.Length < 3 ||
                !(arguments[0] is int mineViewId) || !(arguments[1] is int targetViewId) || !(arguments[2] is int bayViewId)) return;
            DroneMine mine = PhotonView.Find(mineViewId)?.GetComponent<DroneMine>();
            OrbitObject target = PhotonView.Find(targetViewId)?.GetComponent<OrbitObject>();
            if (mine != null && target != null) mine.Beam.Shoot(target, bayViewId, 0f, false);
        }
    }
}
