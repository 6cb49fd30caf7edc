/*
 * Builds and drives a follow camera for a drone by cloning a Cinemachine virtual camera, stripping
 * it to its Cinemachine core, and giving it a transposer locked to the drone plus an aim stage
 * that copies the drone's rotation. Activate creates the camera on first use and points it at the
 * drone, while ToggleView, SetRearView and UpdateShake recompute offset and damping through
 * ApplyView. Each of these ends in UpdateLens, which lazily builds a fish-eye and vignette volume
 * and switches it, with the matching HDRP frame-setting overrides on the rendering camera, on or
 * off. All state is static, so one camera and one lens volume are shared by every activation and
 * survive scene loads.
 */
using System.Linq;
using CG.Client.Player.HUD;
using Cinemachine;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace VoidDrones.Content
{
    // Follow camera for the Drone Bay: a copy of the ship's turret scope camera set to chase the
    // drone from behind. The prefab components are stripped and re-added in code so the copy can't
    // carry the turret scene's lens, noise, zoom or post-processing.
    internal static class DroneChaseCamera
    {
        /// <summary>
        /// Used for all six transposer damping axes in chase mode; first person uses zero so the
        /// camera stays rigidly on the drone.
        /// </summary>
        private const float ChaseDamping = 0.15f;
        private const FrameSettingsField LensDistortionField = (FrameSettingsField)85;
        private const FrameSettingsField VignetteField = (FrameSettingsField)87;

        /// <summary>
        /// Index order matters: lensCameraHadBit[i] records the prior override bit for
        /// LensFields[i].
        /// </summary>
        private static readonly FrameSettingsField[] LensFields = { LensDistortionField, VignetteField };
        /// <summary>
        /// Records whether the current lensCamera already had each override bit set, so that
        /// restoring clears only the bits this code turned on.
        /// </summary>
        private static readonly bool[] lensCameraHadBit = new bool[LensFields.Length];

        private static GameObject cameraObject;
        private static CinemachineVirtualCamera vcam;
        private static DroneController target;
        private static RearViewExtension rearExtension;
        /// <summary>
        /// FirstPerson is seeded from config only on the first Activate, so a toggle made later
        /// survives deactivation and reactivation.
        /// </summary>
        private static bool firstPersonInitialized;
        /// <summary>
        /// Unshaken follow offset from ApplyView; UpdateShake jitters around it and returns exactly
        /// to it at zero amplitude.
        /// </summary>
        private static Vector3 baseOffset;

        public static bool FirstPerson { get; private set; }
        public static bool RearView { get; private set; }

        public static void SetRearView(bool rear)
        {
            // First person forces rear view off, and the early return makes a call that changes
            // nothing a silent no-op.
            rear &= !FirstPerson;
            if (rear == RearView)
            {
                return;
            }
            RearView = rear;
            if (rearExtension != null)
            {
                // Before Create has run the extension is null; RearView is still stored so
                // ApplyView uses it once the camera exists.
                rearExtension.Active = rear;
            }
            ApplyView();
            Plugin.Log.LogInfo($"Rear view {(rear ? "on" : "off")} (extension {(rearExtension != null ? "present" : "missing")}, camera {(vcam != null && vcam.isActiveAndEnabled ? "live" : "not live")})");
        }

        public static void Activate(CinemachineVirtualCamera scopeCamera, DroneController drone)
        {
            // Create runs only while no camera exists; a failed Create leaves cameraObject null so
            // the next Activate tries again.
            if (cameraObject == null && !Create(scopeCamera))
            {
                return;
            }
            if (!firstPersonInitialized)
            {
                FirstPerson = Plugin.FirstPersonDefault.Value;
                firstPersonInitialized = true;
            }
            target = drone;
            // Runs after target is set because the first-person offset reads target.Muzzle; with a
            // null target it would fall back to a chase offset.
            ApplyView();
            vcam.Follow = drone.transform;
            vcam.LookAt = drone.transform;
            cameraObject.SetActive(true);
            // Called after SetActive(true) because UpdateLens needs cameraObject.activeSelf to
            // turn the lens on.
            UpdateLens();
        }

        public static void UpdateShake(float amplitude)
        {
            if (vcam == null)
            {
                return;
            }
            // E.g. amplitude 0.2 puts the camera anywhere within 0.2 units of baseOffset on each
            // call; zero or a negative amplitude restores baseOffset exactly.
            vcam.GetCinemachineComponent<CinemachineTransposer>().m_FollowOffset =
                amplitude > 0f ? baseOffset + Random.insideUnitSphere * amplitude : baseOffset;
            UpdateLens();
        }

        public static void ToggleView()
        {
            FirstPerson = !FirstPerson;
            if (FirstPerson)
            {
                // SetRearView returns early if rear view was already off, so the ApplyView below
                // is still needed for that case.
                SetRearView(false);
            }
            ApplyView();
        }

        public static void Deactivate()
        {
            if (cameraObject != null)
            {
                cameraObject.SetActive(false);
            }
            // Clears rear view so the next Activate starts facing forward.
            SetRearView(false);
            target = null;
            // With target null UpdateLens computes inactive, hides the lens volume and restores
            // the rendering camera's frame settings.
            UpdateLens();
        }

        private static void ApplyView()
        {
            if (vcam == null)
            {
                return;
            }
            var transposer = vcam.GetCinemachineComponent<CinemachineTransposer>();
            float damping = FirstPerson ? 0f : ChaseDamping;
            transposer.m_XDamping = transposer.m_YDamping = transposer.m_ZDamping = damping;
            transposer.m_PitchDamping = transposer.m_YawDamping = transposer.m_RollDamping = damping;
            // With LockToTarget these are in the drone's local frame: height 1 and distance 4 give
            // (0,1,-4) behind in chase and (0,1,4) ahead in rear view, where RearViewExtension
            // turns the camera around; first person with muzzle z 0.5 and FirstPersonBack 0.3
            // gives (0,0,0.2).
            baseOffset = FirstPerson && target != null
                ? new Vector3(0f, 0f, target.Muzzle.localPosition.z - Plugin.FirstPersonBack.Value)
                : RearView
                    ? new Vector3(0f, Plugin.CameraHeight.Value, Plugin.CameraDistance.Value)
                    : new Vector3(0f, Plugin.CameraHeight.Value, -Plugin.CameraDistance.Value);
            transposer.m_FollowOffset = baseOffset;
            UpdateLens();
        }

        // Fish-eye and vignette apply only in first person while the chase camera is live.
        private static void UpdateLens()
        {
            // Scale grows with intensity, e.g. the maximum 0.6 gives intensity 0.6 and scale 1.36.
            float fisheye = Mathf.Clamp(Plugin.Fisheye.Value, 0f, 0.6f);
            float vignetteIntensity = Mathf.Clamp01(Plugin.FirstPersonVignette.Value);
            bool active = FirstPerson && target != null && cameraObject != null && cameraObject.activeSelf &&
                          (fisheye > 0f || vignetteIntensity > 0f);
            // The lens is built only when first needed; once creation has failed it is never
            // retried, and this return also skips the frame-setting step.
            if (active && lensObject == null && !CreateLens())
            {
                return;
            }
            if (lens != null)
            {
                // Parameters are rewritten on every call so config changes take effect while the
                // view is live.
                lens.intensity.Override(fisheye);
                lens.scale.Override(1f + fisheye * 0.6f);
            }
            if (vignette != null)
            {
                vignette.intensity.Override(vignetteIntensity);
                vignette.smoothness.Override(0.45f);
                vignette.roundness.Override(1f);
                vignette.color.Override(Color.black);
            }
            if (lensObject != null && lensObject.activeSelf != active)
            {
                lensObject.SetActive(active);
            }
            EnableLensFrameSetting(active);
        }

        private static void EnableLensFrameSetting(bool on)
        {
            // The lens-distortion and vignette frame settings must be on in the rendering
            // camera for the volume to take effect. Whatever was changed on a camera is
            // restored when it is switched away from.
            var cam = on
                ? (CinemachineBrainUpdater.Instance != null ? CinemachineBrainUpdater.Instance.GetCamera() : Camera.main)
                : null;
            var hd = cam != null ? cam.GetComponent<HDAdditionalCameraData>() : null;
            // Same camera, or null both times, returns here; without this, repeated calls would
            // save the already forced bits as the camera's originals.
            if (hd == lensCamera)
            {
                return;
            }
            // Restores the camera being switched away from: only bits that were off before are
            // cleared, and its custom-settings flag is put back.
            if (lensCamera != null)
            {
                for (int i = 0; i < LensFields.Length; i++)
                {
                    if (!lensCameraHadBit[i])
                    {
                        lensCamera.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)LensFields[i]] = false;
                    }
                }
                lensCamera.customRenderingSettings = lensCameraWasCustom;
            }
            lensCamera = hd;
            if (hd == null)
            {
                return;
            }
            // Originals are saved before anything is forced, for the restore above.
            lensCameraWasCustom = hd.customRenderingSettings;
            bool hadOverride = false;
            for (int i = 0; i < LensFields.Length; i++)
            {
                lensCameraHadBit[i] = hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)LensFields[i]];
                hadOverride |= lensCameraHadBit[i];
            }
            hd.customRenderingSettings = true;
            foreach (var field in LensFields)
            {
                hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)field] = true;
                hd.renderingPathCustomFrameSettings.SetEnabled(field, true);
            }
            Plugin.Log.LogInfo(
                $"Fish-eye: lens distortion and vignette frame settings forced on for {cam.name} (custom settings before: {lensCameraWasCustom}, " +
                $"overrides before: {hadOverride})");
        }

        private static bool CreateLens()
        {
            // Latched by the first failed lookup, so later calls fail at once without searching
            // the scene.
            if (lensFailed)
            {
                return false;
            }
            var feed = Object.FindObjectOfType<CameraWeaponFeedEffects>(true);
            // Reads the feed component's private volume field by reflection; a missing component
            // or null field both end in the failure path.
            var source = feed != null ? Traverse.Create(feed).Field("volume").GetValue<Volume>() : null;
            if (source == null)
            {
                lensFailed = true;
                Plugin.Log.LogWarning("Turret feed volume not found; no fish-eye lens");
                return false;
            }
            // Clone the feed volume in an inactive holder, strip every component except the
            // Volume, and only then detach it.
            var holder = new GameObject("VoidDrones_Holder");
            // Instantiating under an inactive parent keeps the clone inactive in the hierarchy
            // while its components are removed.
            holder.SetActive(false);
            var clone = Object.Instantiate(source.gameObject, holder.transform);
            foreach (var component in clone.GetComponentsInChildren<Component>(true))
            {
                if (component is Transform || component is Volume)
                {
                    continue;
                }
                // DestroyImmediate finishes the stripping before the clone is detached and kept.
                Object.DestroyImmediate(component);
            }
            clone.name = "VoidDrones_FisheyeLens";
            clone.SetActive(false);
            // Detached first because DontDestroyOnLoad applies to root objects.
            clone.transform.SetParent(null, true);
            Object.DontDestroyOnLoad(clone);
            Object.Destroy(holder);
            var volume = clone.GetComponent<Volume>();
            // Higher priority than the source so this volume wins where both affect the same
            // settings.
            volume.priority = source.priority + 20f;
            volume.weight = 1f;
            // A new empty profile, so only the two effects added below are carried by this volume.
            volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
            lens = volume.profile.Add<LensDistortion>(true);
            lens.active = true;
            vignette = volume.profile.Add<Vignette>(true);
            vignette.active = true;
            lensObject = clone;
            Plugin.Log.LogInfo($"Fish-eye lens created from {source.name} (layer {clone.layer}, global {volume.isGlobal}, priority {volume.priority})");
            return true;
        }

        private static bool Create(CinemachineVirtualCamera scopeCamera)
        {
            if (scopeCamera == null)
            {
                Plugin.Log.LogWarning("Drone Bay has no scope camera to copy; no chase camera");
                return false;
            }
            cameraObject = Object.Instantiate(scopeCamera.gameObject);
            cameraObject.name = "VoidDrones_ChaseCamera";
            // Unparented so DontDestroyOnLoad can keep it across scenes.
            cameraObject.transform.SetParent(null, true);
            Object.DontDestroyOnLoad(cameraObject);
            StripNonCinemachine(cameraObject);
            vcam = cameraObject.GetComponent<CinemachineVirtualCamera>();
            vcam.enabled = true;
            // The 1000 margin lets the Cinemachine brain choose this camera over the scope camera
            // while both are live.
            vcam.Priority = scopeCamera.Priority + 1000;
            var transposer = vcam.AddCinemachineComponent<CinemachineTransposer>();
            // LockToTarget applies the follow offset in the drone's rotating frame, so the camera
            // stays behind it as it turns.
            transposer.m_BindingMode = CinemachineTransposer.BindingMode.LockToTarget;
            // The aim stage takes the drone's rotation; RearViewExtension acts after this stage.
            vcam.AddCinemachineComponent<CinemachineSameAsFollowTarget>();
            rearExtension = cameraObject.AddComponent<RearViewExtension>();
            Plugin.Log.LogInfo($"Chase camera created from {scopeCamera.name} (priority {vcam.Priority}, fov {vcam.m_Lens.FieldOfView})");
            return true;
        }

        // Keep the Cinemachine core (pipeline, transposer stage, follow target) and drop
        // everything else the turret scene put on the camera: noise profiles, post-process,
        // zoom controller, audio and hit reactions.
        private static void StripNonCinemachine(GameObject root)
        {
            foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Keeps the camera, its extensions, the pipeline and every pipeline stage except
                // Noise.
                if (behaviour is CinemachineVirtualCameraBase || behaviour is CinemachineExtension ||
                    (behaviour is CinemachineComponentBase component && component.Stage != CinemachineCore.Stage.Noise) ||
                    behaviour is CinemachinePipeline)
                {
                    continue;
                }
                Object.DestroyImmediate(behaviour);
            }
            // Iterates backwards because DestroyImmediate removes children at once and shifts
            // later indices.
            for (int i = root.transform.childCount - 1; i >= 0; i--)
            {
                var child = root.transform.GetChild(i);
                // Keeps only children that hold a CinemachinePipeline, which carries the stage
                // components.
                if (child.GetComponent<CinemachinePipeline>() == null)
                {
                    Object.DestroyImmediate(child.gameObject);
                }
            }
        }

        private static GameObject lensObject;
        private static LensDistortion lens;
        private static Vignette vignette;
        private static HDAdditionalCameraData lensCamera;
        private static bool lensCameraWasCustom;
        private static bool lensFailed;

        // Turns the camera around after the aim stage for the rear view.
        internal class RearViewExtension : CinemachineExtension
        {
            /// <summary>
            /// Set by SetRearView; read on every pipeline update.
            /// </summary>
            public bool Active;

            protected override void PostPipelineStageCallback(
                CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
            {
                if (Active && stage == CinemachineCore.Stage.Aim)
                {
                    // A 180° turn about the local up axis after Aim makes a camera placed ahead of
                    // the drone look back towards it.
                    state.RawOrientation = state.RawOrientation * Quaternion.Euler(0f, 180f, 0f);
                }
            }
        }
    }
}
