// Stand-in for the game's Gameplay.CompositeWeapons namespace (not available here): only the members this plug-in uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Ship.Modules;
using CG.Space;
using ResourceAssets;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Gameplay.CompositeWeapons
{
    public enum WeaponActionType { PrimaryFire, PrimaryHoldRelease }
    public enum WeaponBarrelPresentationType { Bullet }

    /// <summary>A turret on the ship: a module with a recipe, stats and the chairs it is fired from.</summary>
    public class CompositeWeaponModule : CellModule, Photon.Pun.IPunInstantiateMagicCallback
    {
        public string DisplayName;
        public bool IsTaken;
        public bool IsPlayerControlled;
        public Chair Chair;
        public TakeoverChair TakeoverChair;
        public ResourceAssetRef CompositeDataRef;
        public ModifiableFloat Damage = new ModifiableFloat(0f);
        public ModifiableFloat FireRate = new ModifiableFloat(0f);
        public ModifiableFloat Range = new ModifiableFloat(0f);
        public OutsideElementCollection ActiveOutsideElementCollection;
        public BuildingConstraints BuildingConstraints = new BuildingConstraints();
        public Vector3 WorldPosition => transform.position;

        /// <summary>A module spawned with a recipe (key 0: its reference as JSON) is built to that recipe.</summary>
        public void OnPhotonInstantiate(Photon.Pun.PhotonMessageInfo info)
        {
            var data = CG.InstantiationDataParser.ParseInstantiationData(info.photonView?.InstantiationData);
            if (data.TryGetValue(0, out object recipe) && recipe is string json)
                CompositeDataRef = Newtonsoft.Json.JsonConvert.DeserializeObject<ResourceAssetRef>(json);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendInput(WeaponActionType inputType, object data)
        {
            // A primary fire press carrying true holds the trigger; one carrying false lets it go.
            if (inputType == WeaponActionType.PrimaryFire && data is bool held) triggerHeld = held;
        }

        private readonly List<(WeaponProjectile shot, Transform barrel)> shots = new List<(WeaponProjectile, Transform)>();
        private bool triggerHeld, shooting;
        private float nextShot;

        /// <summary>
        /// The player in the takeover chair works the trigger with the fire button. While it is held, a powered weapon's
        /// barrels each shoot the recipe's projectile from their pose: a round at the fire rate, a ray every frame with the
        /// damage of the shots it stands for. Shots fired from the seat play the turret feed's fire feedback. The scope camera
        /// is live only while the local player sits.
        /// </summary>
        private void Update()
        {
            var button = Mouse.current?.leftButton;
            bool seated = TakeoverChair != null && !TakeoverChair.IsAvailable && TakeoverChair.photonView.AmOwner;
            var scope = GetComponentInChildren<Cinemachine.CinemachineVirtualCamera>(true);
            if (scope != null) scope.enabled = seated;
            if (seated && button != null && button.wasPressedThisFrame) SendInput(WeaponActionType.PrimaryFire, true);
            else if (triggerHeld && (!seated || button == null || !button.isPressed)) SendInput(WeaponActionType.PrimaryFire, false);
            if (triggerHeld != shooting)
            {
                shooting = triggerHeld;
                foreach (var (shot, _) in Shots()) if (shooting) shot.SourceShootStart(); else shot.SourceShootEnd();
            }
            if (!shooting || !IsPowered) return;
            float rate = Mathf.Max(0.01f, FireRate.Value);
            bool due = Time.time >= nextShot;
            // The next round is one interval after this one was due (not after this frame), never more than a frame behind.
            if (due) nextShot = Mathf.Max(nextShot, Time.time - Time.deltaTime) + 1f / rate;
            if (due && seated) FindObjectOfType<CG.Client.Player.HUD.CameraWeaponFeedEffects>()?.Fired(this);
            foreach (var (shot, barrel) in Shots())
            {
                bool ray = shot is RayProjectile;
                if (!ray && !due) continue;
                shot.Damage = ray ? Damage.Value * rate * Time.deltaTime : Damage.Value;
                shot.Range = Range.Value;
                shot.SetPositioning(barrel.position, barrel.rotation);
                shot.ShootTick(Time.deltaTime);
            }
        }

        /// <summary>The recipe's projectile on each barrel, made on first use.</summary>
        private List<(WeaponProjectile shot, Transform barrel)> Shots()
        {
            if (shots.Count > 0 || CompositeDataRef == null) return shots;
            WeaponProjectile prefab = CompositeWeaponDataContainer.Instance.GetAssetDefById(CompositeDataRef.AssetGuid)?.Asset?.Data?.ProjectileElement?.Asset;
            if (prefab == null) return shots;
            foreach (WeaponBarrelBase barrel in GetComponentsInChildren<WeaponBarrelBase>(true))
            {
                WeaponProjectile shot = Instantiate(prefab, barrel.transform);
                shot.gameObject.SetActive(true);
                shot.SourceWeapon = this;
                shot.LocalOwned = photonView != null && photonView.AmOwner;
                shots.Add((shot, barrel.transform));
            }
            return shots;
        }

        /// <summary>Damage, fire rate and range read their modifiers in the module's own stats.</summary>
        protected override void Awake()
        {
            base.Awake();
            Damage.Stats = FireRate.Stats = Range.Stats = Stats;
            (Damage.Stat, FireRate.Stat, Range.Stat) = (StatType.Damage, StatType.FireRate, StatType.Range);
        }
    }

    public class BuildingConstraints
    {
        public bool AllowDeconstruction = true;
    }

    public class OutsideElementCollection
    {
        public WeaponFeeder Feeder;
    }

    public class WeaponFeeder : MonoBehaviour { }

    /// <summary>A weapon recipe: the elements a composite weapon is built from.</summary>
    [Serializable]
    public class CompositeWeapon
    {
        public WeaponCoreRef CoreElement;
        public ResourceAssetRef PivotElement;
        public ResourceAssetRef CasingElement;
        public ResourceAssetRef ScopeElement;
        public WeaponProjectileRef ProjectileElement;
        public WeaponBarrelElements BarrelElements;

        /// <summary>One network view for each sub-part (pivot, casing, scope) the recipe has.</summary>
        public int RequiredExtraPhotonViewCount()
        {
            int count = 0;
            foreach (ResourceAssetRef part in new[] { PivotElement, CasingElement, ScopeElement })
                if (part != null && !part.IsNull) count++;
            return count;
        }
    }

    /// <summary>The recipe asset that the composite weapon data container lists.</summary>
    public class CompositeWeaponData : ScriptableObject
    {
        public GUIDUnion ContainerGuid;
        public CompositeWeapon Data;
    }

    public class WeaponProjectileRef : ResourceAssetRef
    {
        public WeaponProjectile Asset =>
            ResourceAssetContainer<WeaponProjectileContainer, WeaponProjectile, WeaponProjectileDef>.Instance.GetAssetDefById(AssetGuid)?.Asset;
    }

    public class WeaponBarrelRef : ResourceAssetRef
    {
        public WeaponBarrelBase Asset =>
            ResourceAssetContainer<WeaponBarrelContainer, WeaponBarrelBase, WeaponBarrelDef>.Instance.GetAssetDefById(AssetGuid)?.Asset;
    }

    public class WeaponBarrelElements
    {
        public Dictionary<WeaponBarrelPresentationType, WeaponBarrelRef> Barrels = new Dictionary<WeaponBarrelPresentationType, WeaponBarrelRef>();
        public WeaponBarrelRef GetBarrel(WeaponBarrelPresentationType type) => Barrels.TryGetValue(type, out var barrel) ? barrel : null;
    }

    public class WeaponBarrelBase : MonoBehaviour { }

    /// <summary>A shot of a composite weapon; firing is driven by the Source/Shoot calls.</summary>
    public class WeaponProjectile : MonoBehaviour
    {
        public CompositeWeaponModule SourceWeapon;
        public bool LocalOwned;
        public float Damage;
        public float Speed;
        public float Range;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPositioning(Vector3 position, Quaternion rotation)
        {
            transform.position = position;
            transform.rotation = rotation;
        }

        public virtual void SourceShootStart() { }
        /// <summary>One shot along the aim.</summary>
        public virtual void ShootTick(float deltaTime) => Shoot(out _);
        public virtual void SourceShootEnd() { }

        /// <summary>
        /// The first solid collider along the aim within range that the shot meets (ShotHits) takes the damage when the
        /// shot is this client's, credited to the source weapon. True with the distance to it; false with the range.
        /// </summary>
        protected bool Shoot(out float distance)
        {
            bool met = ShotHits.First(transform.position, transform.forward, Range, SourceWeapon, out RaycastHit hit);
            distance = met ? hit.distance : Range;
            if (met && LocalOwned) ShotHits.Damage(hit, Damage, SourceWeapon, transform.rotation);
            return met;
        }
    }

    public class RayProjectile : WeaponProjectile
    {
        /// <summary>Raised with the ray's length and whether it hit something.</summary>
        public Action<float, bool> OnRayShoot;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ShootTick(float deltaTime)
        {
            bool hit = Shoot(out float distance);
            OnRayShoot?.Invoke(distance, hit);
        }
    }

    public class RayProjectileStretchVisualiser : MonoBehaviour
    {
        private bool _isActive;
        private LineRenderer lineRenderer;
        private Transform hitPointTransform;
        private Light nozzleLight;
        private Color chargeSensitiveMeshColorOrigin;
        private Color chargeSensitiveMeshColorTarget;
    }
}

namespace Gameplay.CompositeWeapons.Effects
{
    public class ProjectileBarrelAudioEffects : MonoBehaviour
    {
        internal FMODUnity.StudioEventEmitter fireLoopStudioEventEmitter;
    }
}
