// Stand-in for the game's Gameplay.CompositeWeapons namespace (not available here): only the members this plug-in uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Ship.Modules;
using CG.Space;
using ResourceAssets;
using UnityEngine;

namespace Gameplay.CompositeWeapons
{
    public enum WeaponActionType { PrimaryFire, PrimaryHoldRelease }
    public enum WeaponBarrelPresentationType { Bullet }

    /// <summary>A turret on the ship: a module with a recipe, stats and the chairs it is fired from.</summary>
    public class CompositeWeaponModule : CellModule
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

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendInput(WeaponActionType inputType, object data) { }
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

        public void SetPositioning(Vector3 position, Quaternion rotation)
        {
            transform.position = position;
            transform.rotation = rotation;
        }

        public virtual void SourceShootStart() { }
        public virtual void ShootTick(float deltaTime) { }
        public virtual void SourceShootEnd() { }
    }

    public class RayProjectile : WeaponProjectile
    {
        /// <summary>Raised with the ray's length and whether it hit something.</summary>
        public Action<float, bool> OnRayShoot;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ShootTick(float deltaTime) { }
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
        private FMODUnity.StudioEventEmitter fireLoopStudioEventEmitter;
    }
}
