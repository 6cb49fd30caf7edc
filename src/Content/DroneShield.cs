/*
 * Temporary hit points for drones, tracked by the host and mirrored on clients for display. The
 * host starts a shield with HostApply and lowers it in Absorb as damage arrives through the damage
 * patch. HostTick expires shields and sends throttled hit-point updates. Set is the single path
 * for starting, updating and clearing a shield; on the host it also broadcasts a
 * DroneShieldMessage, which clients pass back into Set. Each component registers in a static
 * dictionary under its PhotonView ID and removes itself when destroyed. Update runs on every
 * machine: it builds the bubble on demand, shows or hides it, tints it and writes the pilot's feed
 * lines.
 */
using System.Collections.Generic;
using CG;
using CG.Space;
using Gameplay;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ResourceAssets;
using UnityEngine;
using UnityEngine.Rendering;
using VoidManager.MPModChecks;
using VoidManager.ModMessages;

namespace VoidDrones.Content
{
    /// Temporary hit points on a drone, drawn as the player ship's own
    /// enemy-shield bubble and tinted from green to red by how full it is.
    internal class DroneShield : MonoBehaviour
    {
        /// Keyed by the drone's PhotonView, so the messages can name them.
        static readonly Dictionary<int, DroneShield> ByDrone = new Dictionary<int, DroneShield>();
        /// <summary>
        /// Snapshot of ByDrone's values, reused by HostTick so the loop does not allocate and does
        /// not iterate the dictionary directly.
        /// </summary>
        static readonly List<DroneShield> TickList = new List<DroneShield>();

        /// <summary>
        /// The shield is up while HitPoints is above zero. Max is used only for the tint and for
        /// display.
        /// </summary>
        public float HitPoints, Max;
        /// <summary>
        /// The Time.time at which HostTick clears the shield. Set keeps the old value when it
        /// receives a duration of zero.
        /// </summary>
        float expires;

        GameObject bubble;
        Material material;
        DroneController drone;
        /// <summary>
        /// dirty marks hit points that Absorb changed but that have not been sent yet.
        /// </summary>
        bool dirty;
        /// <summary>
        /// nextSend limits each shield to one update message per 0.1 s.
        /// </summary>
        float nextSend;

        /// The drone's live shield, if it has one.
        public static DroneShield Of(DroneController drone)
        {
            // A destroyed component compares equal to null in Unity, so a stale entry counts as no
            // shield.
            return drone != null && drone.View != null && ByDrone.TryGetValue(drone.View.ViewID, out var shield) && shield != null
                ? shield : null;
        }

        /// Host: shield a piloted drone from a generator's reserve.
        public static void HostApply(DroneController drone)
        {
            if (!PhotonNetwork.IsMasterClient || drone == null || drone.Craft == null || drone.Craft.IsBeingDestroyed) return;
            // For example, a craft with 200 max HP and a fraction of 0.25 gets a 50 HP shield, and
            // that value also becomes Max.
            float hp = drone.Craft.MaxHitPoints.Value * Plugin.ShieldFraction.Value;
            Set(drone.View.ViewID, hp, hp, Plugin.ShieldDuration.Value);
            Plugin.Log.LogInfo($"Drone {drone.View.ViewID} shielded: {hp:0} HP for {Plugin.ShieldDuration.Value:0} s");
        }

        /// Every client: start, top up, or clear a drone's shield.
        internal static void Set(int droneViewId, float hitPoints, float max, float duration)
        {
            // Each machine resolves the view ID itself. An unknown ID, or a view without a
            // DroneController, ends the call.
            var drone = PhotonView.Find(droneViewId)?.GetComponent<DroneController>();
            if (drone == null) return;

            var shield = Of(drone);
            // A component is created only for positive hit points. A clear request for a drone
            // that has no shield does nothing.
            if (shield == null && hitPoints > 0f)
            {
                shield = drone.gameObject.AddComponent<DroneShield>();
                shield.drone = drone;
                ByDrone[droneViewId] = shield;
            }
            if (shield == null) return;

            // Read before overwriting, so the SHIELDED notice appears only when the shield goes
            // from down to up, not on every top-up.
            bool alreadyUp = shield.HitPoints > 0f;
            shield.HitPoints = hitPoints;
            shield.Max = max;
            // A zero duration keeps the existing expiry. HostTick's updates are sent with 0, so
            // they never reset the timer on clients.
            shield.expires = duration > 0f ? Time.time + duration : shield.expires;
            if (!alreadyUp && hitPoints > 0f && DroneController.LocalPiloted == drone)
                DroneFeed.Show($"<color=#3DDC5A><b>SHIELDED</b></color>  {max:0} HP");

            // Every change made on the host, including starts and clears, is forwarded to the
            // other players.
            if (PhotonNetwork.IsMasterClient)
                ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(DroneShieldMessage)), ReceiverGroup.Others,
                    new object[] { droneViewId, hitPoints, max, duration }, true);
        }

        /// Host: soak damage before it reaches the craft. Returns what is left.
        public static float Absorb(DroneController drone, float damage)
        {
            var shield = Of(drone);
            if (shield == null || shield.HitPoints <= 0f || damage <= 0f) return damage;
            // A 30 HP shield hit for 100 takes 30, drops to 0 and returns 70. A 50 HP shield hit
            // for 20 keeps 30 and returns 0.
            float taken = Mathf.Min(shield.HitPoints, damage);
            shield.HitPoints -= taken;
            // Clients learn about the loss through HostTick's throttled send, not through a
            // message for every hit.
            shield.dirty = true;
            // When the shield empties, the change is broadcast at once through Set, and Max is
            // kept.
            if (shield.HitPoints <= 0f) Set(drone.View.ViewID, 0f, shield.Max, 0f);
            return damage - taken;
        }

        /// Host: clear shields whose time is up and send changed hit points.
        public static void HostTick()
        {
            if (!PhotonNetwork.IsMasterClient) return;
            TickList.Clear();
            TickList.AddRange(ByDrone.Values);
            foreach (var shield in TickList)
            {
                // Shields that are already down are skipped, so a clear is sent only once.
                if (shield == null || shield.drone == null || shield.HitPoints <= 0f) continue;
                // A shield whose expiry is still zero never times out here.
                if (shield.expires > 0f && Time.time >= shield.expires)
                {
                    Set(shield.drone.View.ViewID, 0f, shield.Max, 0f);
                    continue;
                }
                // A change that arrives within 0.1 s of the last send stays dirty and goes out on
                // a later tick.
                if (shield.dirty && Time.time >= shield.nextSend)
                {
                    shield.dirty = false;
                    shield.nextSend = Time.time + 0.1f;
                    ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(DroneShieldMessage)), ReceiverGroup.Others,
                        new object[] { shield.drone.View.ViewID, shield.HitPoints, shield.Max, 0f }, false);
                }
            }
        }

        void Update()
        {
            bool up = HitPoints > 0f;
            if (up && bubble == null) BuildBubble();
            // The bubble is toggled only when the state changes, so SHIELD DOWN shows once per
            // drop.
            if (bubble != null && bubble.activeSelf != up)
            {
                bubble.SetActive(up);
                if (!up && DroneController.LocalPiloted == drone)
                    DroneFeed.Show("<color=#9AA4AE>SHIELD DOWN</color>");
            }
            if (up && DroneController.LocalPiloted == drone)
                DroneFeed.Status($"<color=#3DDC5A><b>SHIELDED</b></color>  {HitPoints:0} / {Max:0}");

            // Tint strength follows the hit points so a low shield reads at a glance.
            if (up && material != null)
            {
                // t is the fill fraction. A full shield gives Green at double brightness; an empty
                // one gives yellow-green at base brightness. At half, the lerp midpoint is scaled
                // by 1.5.
                float t = Max > 0f ? Mathf.Clamp01(HitPoints / Max) : 0f;
                var color = Color.Lerp(new Color(0.6f, 1f, 0.2f, 1f), DroneSupport.Green, t) * (1f + t);
                material.SetColor(EnemyShieldFXSetting.ColorTintID, color);
            }
        }

        void OnDestroy()
        {
            // The entry is removed only if it still points at this component, so a newer shield
            // under the same ID stays registered.
            if (drone != null && drone.View != null && ByDrone.TryGetValue(drone.View.ViewID, out var entry) && entry == this)
                ByDrone.Remove(drone.View.ViewID);
            // This material is the copy made in BuildBubble, so it belongs to this component.
            if (material != null) Destroy(material);
        }

        static MeshRenderer sourceBubble;
        /// <summary>
        /// The search runs once. A failed search is not retried, and sourceBubble then stays null.
        /// </summary>
        static bool bubbleSearched;

        /// Looks up the shield bubble ahead of its first use.
        internal static void Prewarm()
        {
            SourceBubble();
        }

        /// The shield mesh comes from one of the ship's own shield assets.
        static MeshRenderer SourceBubble()
        {
            if (bubbleSearched) return sourceBubble;
            bubbleSearched = true;
            foreach (var def in ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef>.Instance.AssetDescriptions)
            {
                // The first asset whose name contains "Proximity_Shield" and whose EnemyShieldFX
                // has a renderer is used.
                if (def?.Asset == null || !def.Asset.name.Contains("Proximity_Shield")) continue;
                var fx = def.Asset.GetComponentInChildren<EnemyShieldFX>(true);
                if (fx != null && fx.ShieldRenderer != null)
                {
                    sourceBubble = fx.ShieldRenderer;
                    Plugin.Log.LogInfo("Drone shield bubble from " + def.Asset.name + " (" + sourceBubble.name + ")");
                    break;
                }
            }
            if (sourceBubble == null)
                Plugin.Log.LogWarning("Drone shield: no shield bubble found; the shield works but isn't drawn");
            return sourceBubble;
        }

        /// Sized and centred to the drone itself, from its renderers' bounds.
        void BuildBubble()
        {
            var source = SourceBubble();
            var sourceFilter = source != null ? source.GetComponent<MeshFilter>() : null;

            bubble = new GameObject("VoidDrones_DroneShield");
            bubble.transform.SetParent(transform, false);
            // With no source mesh, the empty bubble object remains. Update does not try again, and
            // the shield stays undrawn.
            if (sourceFilter == null || sourceFilter.sharedMesh == null) return;

            var localBounds = default(Bounds);
            bool boundsSet = false;
            foreach (var renderer in GetComponentsInChildren<MeshRenderer>(false))
            {
                // Disabled renderers and the bubble's own renderer are left out of the size.
                if (!renderer.enabled || renderer.transform.IsChildOf(bubble.transform)) continue;
                var b = renderer.localBounds;
                // Each renderer's bounds centre is carried into the drone's local space. The size
                // is scaled by the renderer's world scale.
                var center = transform.InverseTransformPoint(renderer.transform.TransformPoint(b.center));
                var size = Vector3.Scale(b.extents, renderer.transform.lossyScale) * 2f;
                var bounds = new Bounds(center, size);
                if (!boundsSet) { localBounds = bounds; boundsSet = true; }
                else localBounds.Encapsulate(bounds);
            }

            // extents.magnitude is half the bounds' diagonal, so the diameter is 1.05 times the
            // diagonal. Extents of (4, 3, 0) give 5 × 2.1 = 10.5. The result is clamped to 10–80,
            // and 30 is used when there are no renderers.
            float diameter = Mathf.Clamp(boundsSet ? localBounds.extents.magnitude * 2.1f : 30f, 10f, 80f);
            float sourceWidth = Mathf.Max(0.01f, sourceFilter.sharedMesh.bounds.size.x);
            bubble.transform.localPosition = boundsSet ? localBounds.center : Vector3.zero;
            // The scale maps the source mesh's width to the diameter. A source width of 2 and a
            // diameter of 20 give a scale of 10.
            bubble.transform.localScale = Vector3.one * (diameter / sourceWidth);

            bubble.AddComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;
            var shieldRenderer = bubble.AddComponent<MeshRenderer>();
            // A copy, so tinting here leaves the ship's own shield material unchanged.
            material = new Material(source.sharedMaterial) { name = "VoidDrones_DroneShield" };
            material.SetFloat(EnemyShieldFXSetting.AlphaClippingID, 0f);
            material.SetColor(EnemyShieldFXSetting.ColorTintID, DroneSupport.Green * 2f);
            // Culling is turned off on whichever property the shader has, so the bubble's inner
            // faces draw as well as its outer ones.
            foreach (var cull in new[] { "_CullMode", "_CullModeForward" })
                if (material.HasProperty(cull)) material.SetFloat(cull, (float)CullMode.Off);
            if (material.HasProperty("_DoubleSidedEnable")) { material.SetFloat("_DoubleSidedEnable", 1f); material.EnableKeyword("_DOUBLESIDED_ON"); }
            shieldRenderer.sharedMaterial = material;
            shieldRenderer.shadowCastingMode = ShadowCastingMode.Off;
        }
    }
}
