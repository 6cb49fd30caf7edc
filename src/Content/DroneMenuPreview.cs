/*
 * Renders a live, spinning 3D preview of each drone type into its own RenderTexture for the
 * drone-bay pickers. Request builds a rig for a type on first use through Create, which calls
 * BuildModel and Frame. It then caches the rig in Rigs, or records the type in Failed, and on each
 * call stamps the frame and activates the rig. Each rig is a root far below the world, holding a
 * camera, two point lights, a local exposure volume and a turntable of copied mesh parts, all on
 * one layer. The Driver's LateUpdate deactivates any rig not requested on the current frame and
 * turns the rest, so callers must request on every frame they show a preview.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.VFX;
using Object = UnityEngine.Object;

namespace VoidDrones.Content
{
    // Live 3D drone rows for the two drone-bay pickers. Each drone type gets its own Camera and
    // RenderTexture, spinning on a turntable above a shared, otherwise empty hidden corner of the
    // game world. A persistent driver object hides every rig again on the frame its preview
    // stops being uploaded, which is the whole lifetime policy.
    internal static class DroneMenuPreview
    {
        /// <summary>
        /// Every preview object is put on this layer, and both the camera's culling mask and its
        /// volume mask are limited to it, so a rig sees only its own parts, lights and volume.
        /// </summary>
        private const int Layer = 31;
        /// <summary>
        /// Vertical field of view in degrees. Frame hard-codes half of it (14°) when it works out
        /// the camera distance, so the two must change together.
        /// </summary>
        private const float FieldOfView = 28f;
        /// <summary>
        /// Base position for all rigs. Create adds 5000 units along x per DroneType value, so a
        /// type whose value is 2 sits at (10000, -20000, 0), and rigs of different types and their
        /// 2000-unit volumes do not overlap.
        /// </summary>
        private static readonly Vector3 RigPosition = new Vector3(0f, -20000f, 0f);

        /// <summary>
        /// Everything one drone type's preview owns. The camera, lights, volume and turntable all
        /// hang under Root, so activating or destroying Root covers all of them.
        /// </summary>
        private sealed class Rig
        {
            public GameObject Root;
            public Camera Camera;
            public Transform Turntable;
            public RenderTexture Texture;
            /// <summary>
            /// Kept so that Request can push the current exposure setting into the profile on every
            /// call.
            /// </summary>
            public Exposure Exposure;
            /// <summary>
            /// Filled by Create and rescaled by Frame to fit the model's radius.
            /// </summary>
            public readonly List<HDAdditionalLightData> Lights = new List<HDAdditionalLightData>();
            /// <summary>
            /// Frame number of the last Request. -1 is below any frame count, so the driver hides a
            /// rig that has never been requested.
            /// </summary>
            public int LastRequested = -1;
        }

        /// <summary>
        /// One rig per drone type, built on the first Request and kept from then on.
        /// </summary>
        private static readonly Dictionary<DroneType, Rig> Rigs = new Dictionary<DroneType, Rig>();
        /// <summary>
        /// Types whose rig could not be built. Request returns null for them at once instead of
        /// rebuilding on every call.
        /// </summary>
        private static readonly HashSet<DroneType> Failed = new HashSet<DroneType>();
        /// <summary>
        /// A single persistent object carrying the Driver component, created together with the
        /// first rig.
        /// </summary>
        private static GameObject driver;

        // Called while a picker is being uploaded; keeps this type's rig alive for this frame.
        public static Texture Request(DroneType type)
        {
            if (!Rigs.TryGetValue(type, out Rig rig))
            {
                // A type that failed once stays failed, so a missing template or a thrown error
                // costs one attempt and one log line, not one per frame.
                if (Failed.Contains(type))
                    return null;
                rig = Create(type);
                if (rig == null)
                {
                    Failed.Add(type);
                    return null;
                }
                Rigs[type] = rig;
            }
            // This stamp keeps the rig alive. The driver's LateUpdate hides any rig whose stamp is
            // older than Time.frameCount.
            rig.LastRequested = Time.frameCount;
            // Re-asserted every frame so that a changed setting takes effect immediately.
            rig.Exposure?.fixedExposure.Override(Plugin.PreviewExposure.Value);
            // Create leaves the rig inactive, and the driver deactivates it between uses, so this
            // turns it back on. The check avoids redundant SetActive calls.
            if (!rig.Root.activeSelf)
                rig.Root.SetActive(true);
            return rig.Texture;
        }

        // Nothing is hidden eagerly: callers stop uploading, and the driver retires the rig for
        // real on the next frame. SetActive(true) on a rig that is mid-retire simply cancels it.
        public static void Hide()
        {
        }

        /// <summary>
        /// Builds the complete rig. It returns null when the model has no template or when any step
        /// throws, and in both cases it destroys the partly built root.
        /// </summary>
        private static Rig Create(DroneType type)
        {
            var rig = new Rig();
            try
            {
                // The driver is shared by all rigs and survives scene loads like the rigs
                // themselves, so it is created only once.
                if (driver == null)
                {
                    driver = new GameObject("VoidDrones_DronePreviewDriver");
                    Object.DontDestroyOnLoad(driver);
                    driver.AddComponent<Driver>();
                }

                rig.Root = new GameObject($"VoidDrones_DronePreview_{type}") { layer = Layer };
                Object.DontDestroyOnLoad(rig.Root);
                rig.Root.transform.position = RigPosition + Vector3.right * (5000f * (int)type);

                rig.Turntable = new GameObject("Turntable") { layer = Layer }.transform;
                rig.Turntable.SetParent(rig.Root.transform, false);

                // A 640×400 colour target with a 24-bit depth buffer. Create() allocates it now
                // instead of on the camera's first render.
                rig.Texture = new RenderTexture(640, 400, 24, RenderTextureFormat.ARGB32) { name = $"VoidDrones_DronePreview_{type}" };
                rig.Texture.Create();

                var cameraObject = new GameObject("Camera") { layer = Layer };
                cameraObject.transform.SetParent(rig.Root.transform, false);
                rig.Camera = cameraObject.AddComponent<Camera>();
                rig.Camera.targetTexture = rig.Texture;
                rig.Camera.cullingMask = 1 << Layer;
                rig.Camera.clearFlags = CameraClearFlags.SolidColor;
                rig.Camera.backgroundColor = new Color(0.02f, 0.06f, 0.07f, 1f);
                rig.Camera.fieldOfView = FieldOfView;
                rig.Camera.nearClipPlane = 0.1f;

                // HDRP reads its clear settings from this component, so the background colour is
                // set here as well as on the Camera.
                var hd = cameraObject.AddComponent<HDAdditionalCameraData>();
                hd.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
                hd.backgroundColorHDR = new Color(0.02f, 0.06f, 0.07f, 1f);
                // The sector sky and the game's own volumes are masked out.
                hd.volumeLayerMask = 1 << Layer;

                // A local volume whose 2000-unit trigger box encloses the whole rig, so only this
                // rig's camera, which sits inside the box, gets its fixed exposure. Priority 1000
                // puts it above other layer-31 volumes.
                var volume = new GameObject("Volume") { layer = Layer };
                volume.transform.SetParent(rig.Root.transform, false);
                var box = volume.AddComponent<BoxCollider>();
                box.isTrigger = true;
                box.size = Vector3.one * 2000f;
                var hdVolume = volume.AddComponent<UnityEngine.Rendering.Volume>();
                hdVolume.isGlobal = false;
                hdVolume.priority = 1000f;
                hdVolume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
                rig.Exposure = hdVolume.profile.Add<Exposure>(true);
                // Fixed exposure makes the preview's brightness independent of automatic exposure.
                // Request re-applies the value on every call.
                rig.Exposure.mode.Override(ExposureMode.Fixed);
                rig.Exposure.fixedExposure.Override(Plugin.PreviewExposure.Value);

                // Directions of two point lights: one above, left and toward the camera, the other
                // right and behind the model. Only the directions matter, because Frame rescales
                // their distance.
                var offsets = new[] { new Vector3(-1f, 1.2f, -1.5f), new Vector3(1.4f, 0.4f, 1f) };
                foreach (var offset in offsets)
                {
                    var light = new GameObject("Light") { layer = Layer };
                    light.transform.SetParent(rig.Root.transform, false);
                    light.transform.localPosition = offset;
                    rig.Lights.Add(light.AddHDLight(HDLightTypeAndShape.Point));
                }

                // A null holder means the type has no template. The root is destroyed, and the
                // returned null puts the type into Failed.
                var (holder, radius) = BuildModel(type, rig.Turntable);
                if (holder == null)
                {
                    Object.Destroy(rig.Root);
                    return null;
                }

                // The radius is floored at 0.5, so an empty or tiny model still gets a usable
                // camera distance and light range.
                Frame(rig, Mathf.Max(0.5f, radius));
                // The rig is built inactive, and Request activates it on the same call that
                // created it.
                rig.Root.SetActive(false);
                Plugin.Log.LogInfo($"Drone preview rig created for {type}");
                return rig;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Drone preview for {type} not available: {ex}");
                if (rig.Root != null)
                    Object.Destroy(rig.Root);
                return null;
            }
        }

        /// <summary>
        /// Places the camera on a fixed diagonal so that a sphere of the given radius fills the
        /// view, then scales the lights to the same radius. With radius 1 and zoom 1 the distance
        /// is 1 / sin 14° ≈ 4.13, times 1.05 ≈ 4.34, and the far plane is 4.34 + 3 = 7.34. Zoom is
        /// floored at 0.5, so the distance at most doubles. Zoom and light settings are read only
        /// when a rig is built.
        /// </summary>
        private static void Frame(Rig rig, float radius)
        {
            const float verticalHalfFov = 14f * Mathf.Deg2Rad;
            float distance = (radius / Mathf.Sin(verticalHalfFov)) * 1.05f / Mathf.Max(0.5f, Plugin.PreviewZoom.Value);
            // The camera looks from slightly above the turntable and from its negative-z side back
            // at the centre.
            var camPosition = new Vector3(0f, 0.35f, -1f).normalized;
            rig.Camera.transform.localPosition = camPosition * distance;
            rig.Camera.transform.localRotation = Quaternion.LookRotation(-camPosition, Vector3.up);
            rig.Camera.farClipPlane = distance + radius * 3f;
            foreach (var light in rig.Lights)
            {
                var t = light.transform;
                // Each light keeps its original direction but moves out to 2.5 radii, for example
                // 2.5 units for radius 1.
                t.localPosition = t.localPosition.normalized * radius * 2.5f;
                // Intensity grows with the radius squared to make up for the inverse-square
                // falloff at the greater distance, so larger models are lit about as brightly.
                light.intensity = Plugin.PreviewLight.Value * radius * radius;
                light.range = radius * 8f;
            }
        }

        // The live prefab in miniature. It is staged under a dormant root, rebuilt onto the rig's
        // layer and centred on its turntable.
        private static (GameObject holder, float radius) BuildModel(DroneType type, Transform turntable)
        {
            var template = DroneAssets.TemplateOf(type);
            if (template == null)
                return (null, 0f);

            // Instantiating under an inactive parent keeps the copy inactive in the hierarchy, so
            // its scripts do not Awake while it is being read.
            var source = new GameObject("VoidDrones_PreviewSource");
            source.SetActive(false);
            var instance = Object.Instantiate(template, source.transform);
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            DroneKitbash.ApplyToDrone(instance);

            var holder = new GameObject($"Model_{type}") { layer = Layer };
            holder.transform.SetParent(turntable, false);

            var parts = new List<Transform>();
            var bounds = default(Bounds);
            bool any = false;
            var root = instance.transform;
            // Inactive renderers are included because every node is inactive in the hierarchy
            // here. ActiveUnder filters them instead, using each node's own active flag.
            foreach (var renderer in instance.GetComponentsInChildren<Renderer>(true))
            {
                // A skinned mesh contributes its shared mesh in its stored pose. Renderers of any
                // other kind yield no mesh and are skipped.
                Mesh mesh = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh
                    : renderer is MeshRenderer ? renderer.GetComponent<MeshFilter>()?.sharedMesh
                    : null;
                if (mesh == null || !renderer.enabled || IsEffect(renderer) || !ActiveUnder(renderer.transform, root))
                    continue;
                // Every part gets its own object showing the prefab's mesh and materials.
                var part = new GameObject(renderer.name) { layer = Layer };
                part.transform.SetParent(holder.transform, false);
                // Position, rotation and scale are re-expressed relative to the instance root,
                // which flattens the hierarchy into direct children of the holder. Scale is
                // divided per axis by the root's scale.
                part.transform.localPosition = root.InverseTransformPoint(renderer.transform.position);
                part.transform.localRotation = Quaternion.Inverse(root.rotation) * renderer.transform.rotation;
                var rootScale = root.lossyScale;
                var local = renderer.transform.lossyScale;
                part.transform.localScale = new Vector3(local.x / rootScale.x, local.y / rootScale.y, local.z / rootScale.z);
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                var copy = part.AddComponent<MeshRenderer>();
                copy.sharedMaterials = renderer.sharedMaterials;
                copy.shadowCastingMode = ShadowCastingMode.Off;
                parts.Add(part.transform);
                // The corners of the mesh's own box, carried into the holder's space.
                var b = mesh.bounds;
                // Each c from 0 to 7 picks a sign per axis from its bits, so c = 5 (binary 101)
                // gives (+x, −y, +z). Bounds starts at the first corner, so the default empty
                // Bounds at the origin is never included.
                for (int c = 0; c < 8; c++)
                {
                    var corner = b.center + Vector3.Scale(b.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    var world = part.transform.localPosition + part.transform.localRotation * Vector3.Scale(corner, part.transform.localScale);
                    if (!any) { bounds = new Bounds(world, Vector3.zero); any = true; }
                    else bounds.Encapsulate(world);
                }
            }

            // Subtracting the bounds centre puts the model's middle on the turntable pivot, so the
            // model spins in place.
            foreach (var part in parts)
                part.localPosition -= bounds.center;

            Object.Destroy(source);
            Plugin.Log.LogInfo($"Drone preview model {type}: {parts.Count} parts, size {bounds.size}");
            // The radius is half the box diagonal: size (2, 1, 2) gives extents (1, 0.5, 1) and a
            // radius of 1.5. With no parts the radius is 0, and Create raises it to 0.5.
            return (holder, bounds.extents.magnitude);
        }

        /// <summary>
        /// Returns true when the node and every ancestor below root are active by their own flag.
        /// Root itself is not checked, because the staging root is inactive on purpose. A node
        /// outside root is checked all the way up.
        /// </summary>
        private static bool ActiveUnder(Transform node, Transform root)
        {
            for (var t = node; t != null && t != root; t = t.parent)
                if (!t.gameObject.activeSelf)
                    return false;
            return true;
        }

        // Particles, trails, lines, visual effects, LOD, shadow and collider meshes and effect
        // materials are left out of the preview.
        private static bool IsEffect(Renderer renderer)
        {
            if (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer
                || renderer.GetComponent<VisualEffect>() != null)
                return true;
            var name = renderer.name;
            // Name checks are case-sensitive substring matches.
            if (name.Contains("LOD1") || name.Contains("LOD2") || name.Contains("Shadow") || name.Contains("Collider"))
                return true;
            var material = renderer.sharedMaterial;
            var shader = material != null && material.shader != null ? material.shader.name : string.Empty;
            // "GlowPalette" is stripped first, so materials that only use that palette are not
            // caught by the "Glow" marker below.
            var materialName = material != null ? material.name.Replace("GlowPalette", "") : string.Empty;
            // Markers are matched case-sensitively against both the shader name and the material
            // name. A renderer with no material is judged only by its type and name.
            foreach (var marker in new[] { "Beam", "Shield", "Glow", "Flare", "VFX", "Particle", "Collider" })
                if (shader.Contains(marker) || materialName.Contains(marker))
                    return true;
            return false;
        }

        // Hides every rig that was not requested this frame and spins the ones that were.
        private class Driver : MonoBehaviour
        {
            /// <summary>
            /// LateUpdate runs after Update in the same frame, so a stamp set during Update this
            /// frame equals Time.frameCount here.
            /// </summary>
            private void LateUpdate()
            {
                foreach (var rig in Rigs.Values)
                {
                    // A rig whose root has been destroyed elsewhere is skipped and left untouched.
                    if (rig.Root == null)
                        continue;
                    if (rig.LastRequested < Time.frameCount)
                    {
                        if (rig.Root.activeSelf)
                            rig.Root.SetActive(false);
                    }
                    else
                    {
                        // Unscaled delta time keeps the spin going while the time scale is 0. At
                        // 30 degrees per second and 60 fps, the turntable turns 0.5 degrees per
                        // frame.
                        rig.Turntable.Rotate(0f, Plugin.PreviewSpinSpeed.Value * Time.unscaledDeltaTime, 0f, Space.Self);
                    }
                }
            }
        }
    }
}
