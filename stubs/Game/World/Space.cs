// Stand-in for the game's assembly (not available here): CG.Space and its sub-namespaces.
using System;
using System.Collections.Generic;
using System.Linq;
using CG;
using CG.Objects;
using Gameplay.Damage;
using Gameplay.Perks;
using Gameplay.SpacePlatforms;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;

namespace CG.Space
{
    public interface IOrbitObject
    {
        bool IsDestroyed { get; }
        Vector3 WorldPosition { get; }
        bool IsObjectFromEnemyFaction(IOrbitObject other);
    }

    public interface IEnvironmentalObject { }

    /// <summary>A stat value: a base value, with the modifiers of its stat in the Stats it reads (additive ones
    /// summed onto it, then multiplicative ones applied).</summary>
    [Serializable]
    public class ModifiableFloat
    {
        public float BaseValue { get; private set; }
        public Stats Stats;
        public StatType Stat;
        public float Value
        {
            get
            {
                if (Stats == null) return BaseValue;
                var mods = Stats.Modifiers.Values.SelectMany(list => list).Where(mod => mod.Type == Stat).Select(mod => mod.Mod).ToList();
                return mods.Where(mod => mod.Type == ModifierType.Additive).Aggregate(BaseValue, (value, mod) => value + mod.Value)
                    * mods.Where(mod => mod.Type == ModifierType.Multiplicative).Aggregate(1f, (factor, mod) => factor * (1f + mod.Value));
            }
        }
        public ModifiableFloat() { }
        public ModifiableFloat(float value) { BaseValue = value; }
        public void SetBaseValue(float value) => BaseValue = value;
    }

    /// <summary>The stat modifiers applied to a ship or module, by source.</summary>
    public class Stats
    {
        public readonly Dictionary<IModifierSource, List<StatMod>> Modifiers = new Dictionary<IModifierSource, List<StatMod>>();

        public void ApplyModifiers(List<StatMod> mods, IModifierSource source, bool replace)
        {
            if (replace || !Modifiers.ContainsKey(source)) Modifiers[source] = new List<StatMod>();
            Modifiers[source].AddRange(mods);
        }

        public void RemoveModifier(IModifierSource source) => Modifiers.Remove(source);
    }

    public static class OrbitObjectExtensions
    {
        /// <summary>Alive: not null, not destroyed and not being removed.</summary>
        public static bool Valid(this UnityEngine.Object obj) =>
            obj != null && !(obj is AbstractCloneStarObject clone && (clone.DestroyRequested || clone.IsBeingDestroyed));
    }

    /// <summary>Anything that sits in a sector: keeps hit points, faction (1 = player), velocity and its sector.</summary>
    public class OrbitObject : AbstractCloneStarObject, IOrbitObject
    {
        public int faction;
        public virtual int Faction { get => faction; set => faction = value; }
        public float HitPoints = 100f;
        public ModifiableFloat MaxHitPoints = new ModifiableFloat(100f);
        public Vector3 Velocity;
        public GameSessionSector Sector;
        public bool CanBeScanned = true;
        public bool IsVisible = true;
        public bool IsTargetable = true;
        public float SignatureRadius = 10f;
        public ModifiableFloat Invulnerability = new ModifiableFloat(0f);

        public bool IsInvulnerable => Invulnerability.Value > 0f;
        public bool IsDestroyed => this == null || DestroyRequested || IsBeingDestroyed;
        public int ViewID => photonView != null ? photonView.ViewID : 0;
        public Vector3 WorldPosition => transform.position;
        public Quaternion WorldRotation => transform.rotation;

        public bool IsObjectFromEnemyFaction(IOrbitObject other) => other is OrbitObject o && o.faction != faction;

        protected virtual float CalculateRawDamage(float damage, OrbitObject source) => damage;

        /// <summary>Lowers the hit points by the damage, unless invulnerable; a hit (damage above 0) signals the NPC AI; at 0 the object's
        /// destruction begins (its loot dropper drops its loot), and at the frame's end it is gone, as in the game.</summary>
        public void ApplyRawDamage(float damageGiven, OrbitObject attacker)
        {
            if (IsInvulnerable) return;
            HitPoints -= damageGiven;
            if (attacker != null && damageGiven > 0f) GetComponent<Gameplay.NPC.AI.NpcAI>()?.OnHit(new Gameplay.NPC.AI.SignalHitFromSource(attacker, damageGiven));
            if (HitPoints > 0f || IsDestroyed) return;
            IsBeingDestroyed = true;
            GetComponent<LootOnDeathDropper>()?.DropLoot();
            StartCoroutine(DestroyAtFrameEnd());
        }

        private System.Collections.IEnumerator DestroyAtFrameEnd()
        {
            yield return new WaitForEndOfFrame();
            CG.Network.ObjectFactory.DestroyCloneStarObject(this);
        }

        /// <summary>The hit's damage; a hit on a ship's hull opens one of its breaches.</summary>
        public void ApplyHitDamage(float damage, OrbitObject source, DamageType damageType, Vector3 point, Quaternion rotation, bool friendlyFire)
        {
            ApplyRawDamage(CalculateRawDamage(damage, source), source);
            if (damage > 0f && !IsInvulnerable) GetComponentInChildren<CG.Ship.Repair.HullDamageController>()?.Hit(point);
        }

        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            if (stream.IsWriting) stream.SendNext(HitPoints);
            else HitPoints = (float)stream.ReceiveNext();
        }
    }

    public class SpaceCraft : OrbitObject, SpaceObjects.ISpaceCraft
    {
        public bool IsStealth { get; set; }
        public float MaximumSpeed = 100f;
        public float Size = 1f;
        public Stats Stats = new Stats();
        public event Action OnStatsLoaded;

        /// <summary>Each craft keeps its own stats (Instantiate would share the prefab's); a subclass re-points its stat values that read them.</summary>
        protected virtual void Awake() => Stats = new Stats();

        /// <summary>A spawned craft's stats are loaded as it starts; then OnStatsLoaded is raised.</summary>
        private void Start() => OnStatsLoaded?.Invoke();
    }

    /// <summary>The player ship: its modules are the CellModules under it.</summary>
    public class PlayerControlledShip : SpaceCraft
    {
        public ModifiableFloat passiveScanRadius;
        public MovingSpacePlatform Platform;

        public PlayerControlledShip() { passiveScanRadius = new ModifiableFloat(1000f) { Stats = Stats, Stat = StatType.ScanRadius }; }

        protected override void Awake()
        {
            base.Awake();
            passiveScanRadius.Stats = Stats;
        }

        public Transform Transform => transform;

        public List<CG.Ship.Modules.CellModule> GetAllModules() => GetComponentsInChildren<CG.Ship.Modules.CellModule>(true).ToList();
        public T GetModule<T>() where T : CG.Ship.Modules.CellModule => GetComponentInChildren<T>(true);
        public List<T> GetModules<T>() where T : CG.Ship.Modules.CellModule => GetComponentsInChildren<T>(true).ToList();

        public void UninstallModule(CG.Ship.Modules.CellModule module, CG.Game.SpaceObjects.Controllers.BuildSocket socket)
        {
            if (socket != null && socket.Module == module) socket.Module = null;
            if (module != null) UnityEngine.Object.Destroy(module.gameObject);
        }
    }

    /// <summary>A wing of small craft that flies as one.</summary>
    public class Swarm : SpaceCraft { }

    /// <summary>Destroys the object when its critical parts are gone.</summary>
    public class CriticalDestroyableComponentController : MonoBehaviour { }

    /// <summary>The ship's engine sound.</summary>
    public class PlayerShipMovementAudio : MonoBehaviour
    {
        private FMODUnity.StudioEventEmitter engineMoveAudio;
    }

    /// <summary>Flight limits of a ship from its movement and engine.</summary>
    public static class ShipPilotHelper
    {
        /// <summary>100 m/s, with the ship's top speed modifiers.</summary>
        public static Vector3 MaxVelocity(Gameplay.SpacePlatforms.MovingSpacePlatform movement, CG.Ship.Modules.ShipEngine engine) =>
            Vector3.one * new ModifiableFloat(100f) { Stats = engine.Ship?.Stats, Stat = StatType.TopSpeed }.Value;

        /// <summary>90 °/s, with the helm's turning modifiers.</summary>
        public static Vector3 MaxAngularVelocity(Gameplay.SpacePlatforms.MovingSpacePlatform movement, CG.Ship.Modules.ShipEngine engine) =>
            Vector3.one * new ModifiableFloat(90f) { Stats = engine.Ship?.GetModule<CG.Ship.Modules.Helm>()?.Stats, Stat = StatType.Turning }.Value;
    }

    public class ProximityMine : OrbitObject, CG.SpaceObjects.IProximityMine { }

    /// <summary>The objects of one category in a sector.</summary>
    public abstract class SectorObjectCategory
    {
        public readonly List<OrbitObject> SectorObjects = new List<OrbitObject>();
        public virtual bool Holds(OrbitObject orbitObject) => true;
    }

    public class CarryableObjectsCategory : SectorObjectCategory
    {
        public override bool Holds(OrbitObject orbitObject) => orbitObject is CarryableObject;
    }

    public class SectorObjective
    {
        public ResourceAssetRef<ScriptableObject> Objective;
    }

    /// <summary>A sector of the session: its orbit objects.</summary>
    public class GameSessionSector
    {
        public int Id;
        public string Name;
        public ScriptableObject SectorAsset;
        public SectorObjective SectorObjective;
        public List<OrbitObject> OrbitObjects = new List<OrbitObject>();

        public void AddOrbitObject(OrbitObject orbitObject, bool setSector)
        {
            if (!OrbitObjects.Contains(orbitObject)) OrbitObjects.Add(orbitObject);
            if (setSector) orbitObject.Sector = this;
        }

        /// <summary>The category over this sector's orbit objects.</summary>
        public T GetSectorObjectCategory<T>() where T : SectorObjectCategory, new()
        {
            var category = new T();
            category.SectorObjects.AddRange(OrbitObjects.Where(category.Holds));
            return category;
        }
    }

    /// <summary>Moves an orbit object and syncs its motion.</summary>
    public class MovementController : MonoBehaviour
    {
        public Vector3 Velocity;
        public Vector3 AngularVelocity;
        private Vector3 positionOffset;
        private Quaternion rotationOffset = Quaternion.identity;
        private bool initialPositionSet;

        public Transform Transform => transform;
        public Vector3 Position { get => transform.position; set => transform.position = value; }
        public Quaternion Rotation { get => transform.rotation; set => transform.rotation = value; }

        protected void WriteData(PhotonStream stream)
        {
            stream.SendNext(Velocity);
            stream.SendNext(AngularVelocity);
        }

        protected void ReadData(PhotonStream stream, PhotonMessageInfo info)
        {
            Velocity = (Vector3)stream.ReceiveNext();
            AngularVelocity = (Vector3)stream.ReceiveNext();
            initialPositionSet = true;
        }
    }

    /// <summary>A damageable part of an orbit object.</summary>
    public class DestroyableComponent : MonoBehaviour
    {
        public float HitPoints = 100f;

        public OrbitObject GetParentObject() => GetComponentInParent<OrbitObject>();

        public void ApplyRawDamage(float damageGiven, OrbitObject attacker)
        {
            HitPoints -= damageGiven;
        }

        public void ApplyHitDamage(float damage, OrbitObject source, DamageType damageType, Vector3 point, Quaternion rotation, bool friendlyFire)
        {
            ApplyRawDamage(damage, source);
        }
    }

    /// <summary>
    /// What a shot meets, for both shot paths (not game API): the first solid collider on its way past its source's own, past
    /// what is on its source's side and past a ship's repulsion bumper (it meets ships, not shots). A destroyable part that is
    /// hit takes the damage, else the orbit object hit, a module installed on a ship passing it to its ship.
    /// </summary>
    internal static class ShotHits
    {
        internal static bool First(Vector3 origin, Vector3 direction, float range, OrbitObject source, out RaycastHit hit)
        {
            var hits = new RaycastHit[32];
            int count = Physics.RaycastNonAlloc(origin, direction, hits, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Transform struck = hits[i].collider.transform;
                OrbitObject target = struck.GetComponentInParent<OrbitObject>();
                if (source != null && (struck.IsChildOf(source.transform) || target != null && target.Faction == source.Faction)
                    || struck.GetComponentInParent<CG.Ship.Modules.RepulsionSystem>() != null) continue;
                hit = hits[i];
                return true;
            }
            hit = default;
            return false;
        }

        internal static void Damage(RaycastHit hit, float damage, OrbitObject source, Quaternion rotation)
        {
            DestroyableComponent part = hit.collider.GetComponentInParent<DestroyableComponent>();
            OrbitObject target = hit.collider.GetComponentInParent<OrbitObject>();
            if (target is CG.Ship.Modules.CellModule module && module.Ship != null) target = module.Ship;
            if (part != null) part.ApplyHitDamage(damage, source, default, hit.point, rotation, false);
            else if (target != null) target.ApplyHitDamage(damage, source, default, hit.point, rotation, false);
        }
    }

    /// <summary>A part of an orbit object that may scale the damage it passes on.</summary>
    public class OrbitObjectPart : MonoBehaviour
    {
        public OrbitObject OrbitObject => GetComponentInParent<OrbitObject>();

        protected float CalculateRawDamage(float damage, OrbitObject source) => damage;
    }

    /// <summary>The shield bubble effect of an enemy craft.</summary>
    public class EnemyShieldFX : MonoBehaviour
    {
        public MeshRenderer ShieldRenderer;
    }

    public static class EnemyShieldFXSetting
    {
        public static readonly int AlphaClippingID = Shader.PropertyToID("_AlphaClipping");
        public static readonly int ColorTintID = Shader.PropertyToID("_ColorTint");
    }

    /// <summary>Drops loot when its object dies; its loot rolls are registered under ContainerGuid.</summary>
    public class LootOnDeathDropper : MonoBehaviour
    {
        public GUIDUnion ContainerGuid;

        /// <summary>Each roll comes up by its chance (in percent) and takes an entry of its rarity from a copy of the run's loot table, spawned where the object died.</summary>
        internal void DropLoot()
        {
            Gameplay.Loot.LootTable runTable = GameSessionManager.ActiveSession?.ActiveQuest?.Asset?.LootTable;
            if (runTable == null) return;
            Gameplay.Loot.LootTable table = Instantiate(runTable);
            foreach (LootRollAttempt attempt in LootOnDeathDropperContainer.Instance.GetLootRollAttempts(ContainerGuid))
            {
                if (UnityEngine.Random.Range(0f, 100f) >= attempt.ChanceToRollLoot) continue;
                Gameplay.Loot.LootTableEntry entry = table.Roll(attempt.Rarity);
                if (entry != null) CG.Game.Scenarios.SpawnUtils.SpawnCarryable(entry.ItemRef.AssetGuid, transform.position + UnityEngine.Random.insideUnitSphere * 10f, UnityEngine.Random.rotation);
            }
            Destroy(table);
        }
    }

}

namespace CG.Space.SpaceObjects
{
    public interface ISpaceCraft : IOrbitObject
    {
        bool IsStealth { get; }
    }
}

namespace CG.Space.SpaceObjects.Weapons
{
    public interface IProjectile { }
}

namespace CG.Space.Projectiles
{
    /// <summary>A projectile shot through the synchroniser: its source and stats.</summary>
    public class SyncedProjectile : MonoBehaviour, SpaceObjects.Weapons.IProjectile
    {
        public OrbitObject Source;
        public ModifiableFloat Damage;
        public ModifiableFloat Speed;
        public ModifiableFloat Range;
        internal OrbitObject Target;
        internal float Travelled;
    }

    /// <summary>
    /// Keeps the projectiles in flight: each flies at its speed, turning to its target when it has one; the first solid
    /// collider on its way (ShotHits) takes the damage on the host, and the shot ends there or at the end of its range.
    /// </summary>
    public class SyncedProjectilesSynchronizer : MonoBehaviour
    {
        public readonly List<SyncedProjectile> Projectiles = new List<SyncedProjectile>();

        public void RegisterNpcProjectile(SyncedProjectile projectile) => Projectiles.Add(projectile);

        private void Update()
        {
            foreach (SyncedProjectile shot in Projectiles.ToList())
                if (shot == null || !Fly(shot)) Projectiles.Remove(shot);
        }

        /// <summary>One frame of a shot's flight; false once it has ended.</summary>
        private static bool Fly(SyncedProjectile projectile)
        {
            Transform shot = projectile.transform;
            if (projectile.Target.Valid() && projectile.Target.WorldPosition != shot.position) shot.rotation = Quaternion.LookRotation(projectile.Target.WorldPosition - shot.position);
            float step = (projectile.Speed?.Value ?? 0f) * Time.deltaTime;
            if (ShotHits.First(shot.position, shot.forward, step, projectile.Source, out RaycastHit hit))
            {
                if (PhotonNetwork.IsMasterClient) ShotHits.Damage(hit, projectile.Damage?.Value ?? 0f, projectile.Source, shot.rotation);
                Destroy(shot.gameObject);
                return false;
            }
            shot.position += shot.forward * step;
            projectile.Travelled += step;
            if (projectile.Range == null || projectile.Travelled < projectile.Range.Value) return true;
            Destroy(shot.gameObject);
            return false;
        }
    }

    /// <summary>Fires player projectiles: the one at an index of PlayerSyncedProjectilesTable, registered with the synchroniser.</summary>
    [RequireComponent(typeof(SyncedProjectilesSynchronizer))]
    public class PlayerSyncedProjectilesShooter : MonoBehaviour
    {
        public static PlayerSyncedProjectilesShooter Instance { get; set; }

        private void Awake() => Instance = this;

        public void FireProjectile(int index, Vector3 position, Vector3 direction, int targetViewId, int launcherId) =>
            FireProjectileInternal(index, position, direction, targetViewId, launcherId);

        protected void FireProjectileInternal(int index, Vector3 position, Vector3 direction, int targetViewId, int launcherId)
        {
            var table = DataTable<CG.Ship.Outfitting.PlayerSyncedProjectilesTable>.Instance.PlayerSyncedProjectiles;
            GameObject prefab = index >= 0 && index < table.Count ? table[index]?.Asset : null;
            if (prefab == null) return;
            GameObject shot = Instantiate(prefab, position, Quaternion.LookRotation(direction));
            shot.SetActive(true);
            var projectile = shot.GetComponent<SyncedProjectile>();
            projectile.Source = PhotonView.Find(launcherId)?.GetComponent<OrbitObject>();
            projectile.Target = PhotonView.Find(targetViewId)?.GetComponent<OrbitObject>();
            GetComponent<SyncedProjectilesSynchronizer>().RegisterNpcProjectile(projectile);
        }
    }
}

namespace CG.SpaceObjects
{
    public interface IProximityMine { }
}
