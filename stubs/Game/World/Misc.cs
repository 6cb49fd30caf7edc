// Stand-in for the game's assembly (not available here): CG.Network, CG.Objects, CG.Graphics, VFX and the namespaces only named in usings.
using System.Collections.Generic;
using System.Linq;
using CG;
using CG.Space;
using Photon.Pun;
using UnityEngine;

namespace CG.Network
{
    /// <summary>Spawns and removes clone-star objects.</summary>
    public static class ObjectFactory
    {
        /// <summary>Instantiates the prefab registered under the GUID at the pose, gives it the GUID and its instantiation data, and raises OnPhotonInstantiate.</summary>
        public static AbstractCloneStarObject InstantiateSpaceObjectByGUID(GUIDUnion guid, Vector3 position, Quaternion rotation, Dictionary<byte, object> instantiationData)
        {
            AbstractCloneStarObject prefab = ResourceAssets.CloneStarObjectContainer.Instance.TryGetByGuid(guid, out var def) ? def.Asset : null;
            if (prefab == null) prefab = ResourceAssets.VirtualResources.Get<AbstractCloneStarObject>(guid);
            if (prefab == null) return null;
            GameObject go = Object.Instantiate(prefab.gameObject, position, rotation);
            var clone = go.GetComponent<AbstractCloneStarObject>();
            clone.ContainerGuid = guid;
            if (clone is CG.Objects.CarryableObject carryable) carryable.assetGuid = guid;
            PhotonView view = go.GetComponent<PhotonView>();
            if (view != null) view.InstantiationData = InstantiationDataParser.ToInstantiationData(instantiationData);
            // Prefabs are kept inactive; like Photon's instantiation, the spawned copy is switched on (Awake, OnEnable) before the callbacks.
            go.SetActive(true);
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.ServerTimestamp, view);
            foreach (IPunInstantiateMagicCallback callback in go.GetComponentsInChildren<IPunInstantiateMagicCallback>(true))
                callback.OnPhotonInstantiate(info);
            return clone;
        }

        public static void DestroyCloneStarObject(AbstractCloneStarObject cloneStarObject)
        {
            if (cloneStarObject == null || cloneStarObject.DestroyRequested) return;
            cloneStarObject.DestroyRequested = true;
            if (cloneStarObject is OrbitObject orbit) orbit.Sector?.OrbitObjects.Remove(orbit);
            Object.Destroy(cloneStarObject.gameObject);
        }
    }
}

namespace CG.Objects
{
    /// <summary>An object the crew or a ship can carry.</summary>
    public class CarryableObject : OrbitObject
    {
        public GUIDUnion assetGuid;
        public Transform BasePivot;
        public Transform CenterPivot;
        public Component Carrier;
        public Component ParentPlatform;
    }

    public class CarryableMod : CarryableObject, Gameplay.Perks.IModifierSource
    {
        public List<ResourceAssets.StatMod> Modifiers = new List<ResourceAssets.StatMod>();
    }

    /// <summary>A socket that holds one mod; a mod's modifiers apply to the module or craft the socket sits on while it is in.</summary>
    public class ModSocket : Gameplay.Carryables.CarryablesSocket
    {
        public override CarryableObject Payload
        {
            get => base.Payload;
            set
            {
                Stats stats = GetComponentInParent<CG.Ship.Modules.CellModule>()?.Stats ?? GetComponentInParent<SpaceCraft>()?.Stats;
                if (base.Payload is CarryableMod old) stats?.RemoveModifier(old);
                base.Payload = value;
                if (value is CarryableMod mod) stats?.ApplyModifiers(mod.Modifiers, mod, true);
            }
        }
    }

    /// <summary>Pulls the loose carryables in range towards the scoop it sits in, while the scoop is powered and has a free socket;
    /// one that reaches it goes into the first free socket.</summary>
    public class CarryableAttractor : MonoBehaviour
    {
        public ModifiableFloat MaxRange = new ModifiableFloat(100f);
        public List<CarryableObject> AttractObjectList = new List<CarryableObject>();
        /// <summary>The pull's speed (m/s), and how near the attractor an item is taken into a socket (m).</summary>
        private const float PullSpeed = 10f, TakeDistance = 2f;

        private CG.Ship.Modules.GravityScoopModule Scoop => GetComponentInParent<CG.Ship.Modules.GravityScoopModule>();

        private bool AnySocketAccepts(CarryableObject item) => item != null && Scoop != null && !Scoop.AreSocketsFull();

        private void Update()
        {
            AttractObjectList.Clear();
            CG.Ship.Modules.GravityScoopModule scoop = Scoop;
            GameSessionSector sector = scoop != null && scoop.IsPowered ? scoop.Ship?.Sector : null;
            if (sector == null) return;
            foreach (CarryableObject item in sector.OrbitObjects.OfType<CarryableObject>().ToList())
            {
                if (!item.Valid() || item.transform.parent != null || Vector3.Distance(item.transform.position, transform.position) > MaxRange.Value) continue;
                if (!AnySocketAccepts(item)) return;
                item.transform.position = Vector3.MoveTowards(item.transform.position, transform.position, PullSpeed * Time.deltaTime);
                if (Vector3.Distance(item.transform.position, transform.position) > TakeDistance) AttractObjectList.Add(item);
                else scoop.CarryablesSockets.First(socket => socket != null && socket.Payload == null).TryInsertCarryable(item);
            }
        }
    }
}

namespace CG.Graphics
{
    public class OcclusionNode : MonoBehaviour
    {
        private List<Renderer> _renderersToDisable = new List<Renderer>();
        private bool _isShowingRenderers = true;

        /// <summary>The node lists the renderers under it (a room's, or a module's own).</summary>
        private void Awake() => _renderersToDisable = new List<Renderer>(GetComponentsInChildren<Renderer>(true));

        /// <summary>A module built in the node's room joins its list.</summary>
        internal void Join(GameObject module) => _renderersToDisable.AddRange(module.GetComponentsInChildren<Renderer>(true));

        public void ToggleRenderers(bool show)
        {
            _isShowingRenderers = show;
            foreach (Renderer renderer in _renderersToDisable)
                if (renderer != null) renderer.enabled = show;
        }
    }
}

// The plug-in names these namespaces in usings but uses none of their types; one type each keeps the namespace.
namespace CG.Ability { public class AbilityController : MonoBehaviour { } }
namespace CG.Cameras { public class CameraController : MonoBehaviour { } }
namespace CG.Join { public class JoinHandler : MonoBehaviour { } }
namespace VERY.Blueprints.Variants { public class BlueprintVariant : ScriptableObject { } }
namespace VERY.Recycling { public class Recycler : MonoBehaviour { } }
namespace VC.Common.CoreData { public class CoreData : ScriptableObject { } }
namespace CG.Game.SpaceObjects { public class SpaceObjectController : MonoBehaviour { } }

namespace VFX
{
    /// <summary>Plays a thruster's effects and sound from the ship's input.</summary>
    public class ThrusterEffectPlayerInput : MonoBehaviour
    {
        private FMODUnity.StudioEventEmitter sfxEmitter;
    }
}
