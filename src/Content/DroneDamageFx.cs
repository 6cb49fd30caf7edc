/*
 * Gives each drone visible damage and the ship's own engine sounds. DroneDamageFx builds two
 * particle emitters under the drone once at Start, then every 0.2 s sets their emission rates from
 * the craft's health fraction, sharing two lazily created HDRP materials across all drones.
 * DroneShipSounds reads FMOD event references off the current player ship's components, partly
 * through Harmony's Traverse on private fields, and caches them in static fields until the ship
 * changes. DroneEngineAudio calls Resolve in its Start, runs the engine loop, and each frame turns
 * the drone's velocity change into throttle and pitch, starting and stopping the thrust and boost
 * instances when their conditions flip.
 */
using CG.Space;
using Cinemachine;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace VoidDrones.Content
{
    // sparks from about half health, smoke from about a quarter, growing worse as the drone gets closer to being lost.
    // the particle systems are parented to the drone, so they ride along with it.
    public class DroneDamageFx : MonoBehaviour
    {
        /// <summary>
        /// Has to be assigned before Start runs; if it is still null then, the component disables
        /// itself and never shows effects.
        /// </summary>
        public DroneController Drone;
        private ParticleSystem sparks, smoke;
        private float nextCheck;
        /// <summary>
        /// Shared by every drone and built on first use; both stay null when the HDRP/Unlit shader
        /// cannot be found, which makes Emitter return null and SetRate skip that system.
        /// </summary>
        private static Material sparkMaterial, smokeMaterial;

        private void Start()
        {
            if (!Plugin.DamageEffects.Value || Drone == null)
            {
                enabled = false;
                return;
            }
            // Sparks are short-lived, fast and small; smoke lives five times longer, drifts slowly
            // and starts far larger.
            sparks = Emitter("VoidDrones_DamageSparks", SparkMaterial(), 0.5f, 6f, 16f, 0.15f, 0.4f, 2.5f);
            smoke = Emitter("VoidDrones_DamageSmoke", SmokeMaterial(), 2.5f, 1f, 3f, 2.5f, 5f, 1.5f);
        }

        private void Update()
        {
            // Rates are only recomputed five times a second, not every frame.
            if (Time.time < nextCheck || Drone == null || Drone.Craft == null) return;
            nextCheck = Time.time + 0.2f;
            float maxHp = Drone.Craft.MaxHitPoints.Value;
            float hpFraction = maxHp > 0f ? Mathf.Clamp01(Drone.Craft.HitPoints / maxHp) : 1f;
            // Zero maximum health counts as full health, so no effects show. At 10% health sparks
            // are Lerp(4, 40, 0.8) = 32.8 per second and smoke Lerp(3, 12, 0.6) = 8.4; at exactly
            // 25% smoke is off because the test is strictly below.
            SetRate(sparks, hpFraction < 0.5f ? Mathf.Lerp(4f, 40f, (0.5f - hpFraction) / 0.5f) : 0f);
            SetRate(smoke, hpFraction < 0.25f ? Mathf.Lerp(3f, 12f, (0.25f - hpFraction) / 0.25f) : 0f);
        }

        private static void SetRate(ParticleSystem system, float rate)
        {
            if (system == null) return;
            // The module is a struct handle onto the system, so writing through this local copy
            // still changes the live particle system.
            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = rate;
        }

        private ParticleSystem Emitter(string name, Material material, float lifetime, float speedMin, float speedMax, float sizeMin, float sizeMax, float radius)
        {
            if (material == null) return null;
            var holder = new GameObject(name);
            holder.transform.SetParent(transform, false);
            ParticleSystem system = holder.AddComponent<ParticleSystem>();
            // A freshly added system starts playing with default settings, and Unity does not
            // allow main.duration to be set while it plays, so it is stopped and cleared first.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = system.main;
            main.duration = 1f;
            main.loop = true;
            main.startLifetime = lifetime;
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            // World space leaves each particle where it was emitted, so the emitter follows the
            // drone while the sparks and smoke trail behind it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 300;
            main.gravityModifier = 0f;

            ParticleSystem.EmissionModule emission = system.emission;
            // Nothing is emitted until Update raises the rate.
            emission.rateOverTime = 0f;

            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;

            // smoke swells as it drifts off, sparks shrink away
            ParticleSystem.SizeOverLifetimeModule size = system.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.6f), new Keyframe(1f, name.Contains("Smoke") ? 1.6f : 0.1f)));

            ParticleSystemRenderer renderer = holder.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off;

            system.Play();
            return system;
        }

        private static Material SparkMaterial()
        {
            // The emissive colour is the base colour scaled 60 times, so the sparks are self-lit
            // far above the smoke, which gets no emission.
            if (sparkMaterial == null) sparkMaterial = Unlit("VoidDrones_DamageSparks", new Color(1f, 0.55f, 0.15f, 1f), 60f, false);
            return sparkMaterial;
        }

        private static Material SmokeMaterial()
        {
            if (smokeMaterial == null) smokeMaterial = Unlit("VoidDrones_DamageSmoke", new Color(0.12f, 0.12f, 0.13f, 0.35f), 0f, true);
            return smokeMaterial;
        }

        private static Material Unlit(string name, Color colour, float emissive, bool transparent)
        {
            Shader shader = Shader.Find("HDRP/Unlit");
            if (shader == null) return null;
            // The flag keeps the cached material from being unloaded as an unused asset while the
            // static field still points at it.
            var material = new Material(shader) { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            material.SetColor("_UnlitColor", colour);
            if (emissive > 0f) material.SetColor("_EmissiveColor", colour * emissive);
            if (transparent)
            {
                // In HDRP, surface type 1 is transparent and blend mode 0 is alpha blending; depth
                // writes are off and the queue is set to the transparent range.
                material.SetFloat("_SurfaceType", 1f);
                material.SetFloat("_BlendMode", 0f);
                material.SetFloat("_ZWrite", 0f);
                material.renderQueue = 3000;
            }
            try
            {
                // Validation sets HDRP keywords and passes from the properties above; if it
                // throws, the warning is logged and the material is still returned.
                HDMaterial.ValidateMaterial(material);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning(name + " material not validated: " + e.Message);
            }
            return material;
        }
    }

    internal static class DroneShipSounds
    {
        /// <summary>
        /// The Has flags say whether each reference was found on the current ship; a reference is
        /// only used when its flag is true.
        /// </summary>
        public static FMODUnity.EventReference Engine, Thrust, Boost;
        public static bool HasEngine, HasThrust, HasBoost;
        // the ship the sounds were looked up on. a different ship resolves them again, so a new ship does not leave
        // the drones on the old ship's event references for the rest of the session
        private static Object resolvedFor;

        public static void Resolve()
        {
            PlayerControlledShip ship = CG.Game.ClientGame.Current?.PlayerShip;
            // Called from every drone's Start, so after the first drone only a changed ship does
            // the lookup again.
            if (ship == null || resolvedFor == (Object)ship) return;
            resolvedFor = ship;
            // Only the flags are cleared; the old references stay in the fields but go unused
            // until the flags are set again.
            HasEngine = HasThrust = HasBoost = false;
            Transform root = ship.Transform;

            // engine loop from the ship's movement audio
            var movement = root.GetComponentInChildren<PlayerShipMovementAudio>(true);
            FMODUnity.StudioEventEmitter engine = movement != null
                ? Traverse.Create(movement).Field("engineMoveAudio").GetValue<FMODUnity.StudioEventEmitter>() : null;
            HasEngine = Take(engine, ref Engine);

            // thrust loop from the ship's thrusters, the boost from whatever plays on engaging it
            foreach (var input in root.GetComponentsInChildren<VFX.ThrusterEffectPlayerInput>(true))
            {
                // The first thruster whose emitter has a usable event wins.
                if (!Take(Traverse.Create(input).Field("sfxEmitter").GetValue<FMODUnity.StudioEventEmitter>(), ref Thrust)) continue;
                HasThrust = true;
                break;
            }
            var emitters = new List<(FMODUnity.StudioEventEmitter emitter, string path)>();
            foreach (var e in root.GetComponentsInChildren<FMODUnity.StudioEventEmitter>(true))
            {
                if (e != null && !e.EventReference.IsNull) emitters.Add((e, PathOf(e.EventReference)));
            }
            if (!HasThrust)
            {
                // Fallback for thrust: the first emitter whose event path contains "thrust" and
                // does not contain "void", case ignored.
                var thrustEmitter = emitters.FirstOrDefault(e => e.path.IndexOf("thrust", System.StringComparison.OrdinalIgnoreCase) >= 0
                    && e.path.IndexOf("void", System.StringComparison.OrdinalIgnoreCase) < 0);
                if (thrustEmitter.emitter != null)
                {
                    Thrust = thrustEmitter.emitter.EventReference;
                    HasThrust = true;
                }
            }
            // prefer the thrusters' activation event, else anything named boost
            var boostEmitter = emitters.FirstOrDefault(e => e.path.EndsWith("/ThrusterActivate", System.StringComparison.OrdinalIgnoreCase));
            if (boostEmitter.emitter == null) boostEmitter = emitters.FirstOrDefault(e => e.path.IndexOf("boost", System.StringComparison.OrdinalIgnoreCase) >= 0);
            if (boostEmitter.emitter != null && !HasBoost)
            {
                Boost = boostEmitter.emitter.EventReference;
                HasBoost = true;
            }
            // Distinct drops repeated name=path pairs, so each emitter type appears once in the
            // log.
            Plugin.Log.LogInfo($"Drone sounds from {ship.name}: engine {Describe(HasEngine, Engine)}, thrust {Describe(HasThrust, Thrust)}, boost {Describe(HasBoost, Boost)}. Ship emitters: " +
                string.Join(", ", emitters.Select(e => e.emitter.name + "=" + e.path).Distinct()));
        }

        private static bool Take(FMODUnity.StudioEventEmitter emitter, ref FMODUnity.EventReference target)
        {
            if (emitter == null || emitter.EventReference.IsNull) return false;
            target = emitter.EventReference;
            return true;
        }

        public static string PathOf(FMODUnity.EventReference reference)
        {
            try
            {
                // When the event's path cannot be read, the GUID string stands in so logs and name
                // matching still have something to work with.
                if (FMODUnity.RuntimeManager.GetEventDescription(reference).getPath(out string path) == FMOD.RESULT.OK && !string.IsNullOrEmpty(path)) return path;
            }
            catch
            {
                // description not resolvable; fall through to the identifier
            }
            return reference.Guid.ToString();
        }

        private static string Describe(bool found, FMODUnity.EventReference reference)
        {
            if (!found) return "none";
            bool spatial = false;
            try
            {
                // If the description cannot be read, spatial stays false and the event is reported
                // as two-dimensional.
                FMODUnity.RuntimeManager.GetEventDescription(reference).is3D(out spatial);
            }
            catch
            {
                // description not resolvable; reported as two-dimensional
            }
            return PathOf(reference) + " (" + (spatial ? "3D" : "2D, faded by distance") + ")";
        }
    }

    // the ship's own loops, attached to each drone so they move with it. two-dimensional events are not spatialised
    // by FMOD; those are faded against DroneAudio.ListenerOverride on their own instance.
    public class DroneEngineAudio : MonoBehaviour
    {
        private DroneController drone;
        private FMOD.Studio.EventInstance engine, thrust, boost;
        /// <summary>
        /// Kept from the previous frame so Update can work out acceleration from the change in
        /// velocity.
        /// </summary>
        private Vector3 lastVelocity;
        private bool thrusting, boosting;
        /// <summary>
        /// Zero means not yet set, which makes the first Update jump straight to the target pitch.
        /// </summary>
        private float pitch;

        // two-dimensional events do not fade with distance, so they are faded by hand between these
        private const float FadeStart = 40f;
        /// <summary>
        /// Between these the volume falls linearly: at 245 m it is (245 - 40) / 410 = 0.5 of full,
        /// and it is silent beyond 450 m.
        /// </summary>
        private const float FadeEnd = 450f;

        private void Start()
        {
            drone = GetComponent<DroneController>();
            DroneShipSounds.Resolve();
            if (DroneShipSounds.HasEngine)
            {
                engine = Create(DroneShipSounds.Engine);
                engine.start();
            }
            // Seeded here so the first frame does not read a jump from zero velocity as hard
            // acceleration.
            lastVelocity = Velocity;
        }

        private Vector3 Velocity => drone != null && drone.Craft != null ? drone.Craft.Velocity : Vector3.zero;

        private FMOD.Studio.EventInstance Create(FMODUnity.EventReference reference)
        {
            FMOD.Studio.EventInstance instance = FMODUnity.RuntimeManager.CreateInstance(reference);
            // Attaching makes the instance follow the drone's transform, which is what lets
            // three-dimensional events pan and attenuate.
            FMODUnity.RuntimeManager.AttachInstanceToGameObject(instance, transform);
            instance.setPitch(Plugin.EnginePitch.Value);
            instance.setVolume(Volume(instance));
            return instance;
        }

        private float Volume(FMOD.Studio.EventInstance instance)
        {
            float volume = Plugin.EngineVolume.Value;
            FMOD.Studio.EventDescription description;
            instance.getDescription(out description);
            // only the two-dimensional ones are ours to fade; the spatial events carry their own attenuation
            if (description.is3D(out bool spatial) == FMOD.RESULT.OK && !spatial)
            {
                Transform listener = DroneAudio.ListenerOverride != null ? DroneAudio.ListenerOverride
                    : Camera.main != null ? Camera.main.transform : null;
                // With neither an override nor a main camera, the event plays at full configured
                // volume.
                if (listener != null)
                {
                    float distance = Vector3.Distance(listener.position, transform.position);
                    volume *= 1f - Mathf.Clamp01((distance - FadeStart) / (FadeEnd - FadeStart));
                }
            }
            return volume;
        }

        private void Update()
        {
            if (drone == null || Time.deltaTime <= 0f) return;

            Vector3 velocity = Velocity;
            float acceleration = (velocity - lastVelocity).magnitude / Time.deltaTime;
            lastVelocity = velocity;

            // Full throttle is reaching MaxSpeed within AccelerationTime: MaxSpeed 100 and 2 s
            // gives 50 per second squared, so accelerating at 25 gives throttle 0.5. The time is
            // floored at 0.05 s and the result at 1.
            float maxAcceleration = Mathf.Max(1f, drone.MaxSpeed / Mathf.Max(0.05f, Plugin.AccelerationTime.Value));
            float throttle = Mathf.Clamp01(acceleration / maxAcceleration);
            float turn = drone.TurnSpeed;

            foreach (FMOD.Studio.EventInstance instance in new[] { engine, thrust, boost })
            {
                // Volume is refreshed every frame because the listener distance changes; unset
                // instances fail isValid and are skipped.
                if (instance.isValid()) instance.setVolume(Volume(instance));
            }
            float speed01 = Mathf.Clamp01(velocity.magnitude / Mathf.Max(1f, drone.MaxSpeed));
            // With EnginePitch 1 at half of MaxSpeed the target is 1.075, or about 1.204 while
            // boosting.
            float target = Plugin.EnginePitch.Value * Mathf.Lerp(0.85f, 1.3f, speed01) * (boosting ? 1.12f : 1f);
            // Pitch glides towards the target at 0.8 per second instead of jumping, so speed
            // changes do not step audibly.
            pitch = Mathf.MoveTowards(pitch <= 0f ? target : pitch, target, Time.deltaTime * 0.8f);

            if (engine.isValid())
            {
                engine.setPitch(pitch);
                engine.setParameterByName("HelmHorizontalSpeed", velocity.magnitude);
                engine.setParameterByName("HelmTurnSpeed", turn * Mathf.Deg2Rad);
                engine.setParameterByName("HelmHorizontalIncrease", throttle);
                // Turn speed is sent both in radians and as a 0-1 share of 90 degrees per second.
                engine.setParameterByName("HelmTurnINcrease", Mathf.Clamp01(turn / 90f));
            }

            // A new thrust instance is created each time throttle rises above 0.15 and is stopped
            // and released when it falls back.
            bool wantThrust = DroneShipSounds.HasThrust && throttle > 0.15f;
            if (wantThrust != thrusting)
            {
                thrusting = wantThrust;
                if (thrusting) { thrust = Create(DroneShipSounds.Thrust); thrust.start(); }
                else Stop(ref thrust);
            }

            bool wantBoost = DroneShipSounds.HasBoost && drone.IsBoostingForAudio;
            if (wantBoost != boosting)
            {
                boosting = wantBoost;
                // a one-shot that is fired every frame it is active queues events faster than FMOD finishes them
                if (boosting) { Stop(ref boost); boost = Create(DroneShipSounds.Boost); boost.start(); }
                else Stop(ref boost);
            }
        }

        private static void Stop(ref FMOD.Studio.EventInstance instance)
        {
            if (!instance.isValid()) return;
            // Stops with a fade, frees the instance once it finishes, and clears the handle so
            // isValid turns false and another Stop does nothing.
            instance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            instance.release();
            instance.clearHandle();
        }

        private void OnDestroy()
        {
            // Releases all three instances when the drone goes away, so no loop keeps playing
            // without its drone.
            Stop(ref engine);
            Stop(ref thrust);
            Stop(ref boost);
        }
    }
}
