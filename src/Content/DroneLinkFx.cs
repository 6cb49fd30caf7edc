using System;
using UnityEngine;

namespace VoidDrones.Content
{
    /// <summary>
    /// The drone's entrance, exit and destruction effects, copied from the particle
    /// systems of the drone type's template and played once at the given pose.
    /// Each kind of effect is logged once.
    /// </summary>
    internal static class DroneLinkFx
    {
        /// <summary>
        /// Particle systems are matched by these exact object names in the drone type's template.
        /// </summary>
        private static readonly string[] WarpInParts = { "Warp_PreParticle", "BubbleParticle" };
        private static readonly string[] WarpOutParts = { "SpinDownStars", "Warp_PreParticle" };
        private static readonly string[] DeathParts = { "Particle_Death", "BeamFlash" };
        private const string ExplosionSound = "event:/SFX/Enemy/EnemyExplosion";
        private static readonly System.Collections.Generic.HashSet<string> Logged = new System.Collections.Generic.HashSet<string>();

        public static void WarpIn(DroneType type, Vector3 position, Quaternion rotation) => Play(type, WarpInParts, position, rotation, "warp in");
        public static void WarpOut(DroneType type, Vector3 position, Quaternion rotation) => Play(type, WarpOutParts, position, rotation, "warp out");

        /// <summary>Plays the destruction effect and the explosion sound at the given pose.</summary>
        public static void Destroyed(DroneType type, Vector3 position, Quaternion rotation)
        {
            Play(type, DeathParts, position, rotation, "destroyed");
            // A failed sound leaves the particle effect in place, and the failure is logged only
            // the first time.
            try { FMODUnity.RuntimeManager.PlayOneShot(ExplosionSound, position); }
            catch (Exception e) { if (Logged.Add("sound")) Plugin.Log.LogWarning($"Drone explosion sound {ExplosionSound} failed: {e.Message}"); }
        }

        /// <summary>Copies the named particle systems out of the drone type's template
        /// to the given pose, each a burst that plays once and then tidies itself away.
        /// A particle system inside another of the chosen ones is left to its parent -
        /// playing both would show its burst twice.</summary>
        private static void Play(DroneType type, string[] parts, Vector3 position, Quaternion rotation, string label)
        {
            GameObject template = DroneAssets.TemplateOf(type);
            // A type without a template plays nothing and logs nothing.
            if (template == null) return;
            var played = new System.Collections.Generic.List<string>();
            foreach (ParticleSystem particles in template.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (Array.IndexOf(parts, particles.name) < 0) continue;
                // The parent check finds a chosen particle system above this one, which will
                // already copy this one as its child.
                if (particles.transform.parent != null && particles.transform.parent.GetComponentInParent<ParticleSystem>(true) != null && Array.IndexOf(parts, particles.transform.parent.name) >= 0) continue;
                // Offset and rotation are taken relative to the template's root so they can be
                // re-applied at the given pose.
                Vector3 local = template.transform.InverseTransformPoint(particles.transform.position);
                Quaternion localRotation = Quaternion.Inverse(template.transform.rotation) * particles.transform.rotation;
                // The copy is made under an inactive holder so it cannot start before every
                // component other than the particle systems has been stripped; it is then
                // unparented and the holder destroyed.
                var holder = new GameObject("VoidDrones_FxHolder");
                holder.SetActive(false);
                GameObject copy = UnityEngine.Object.Instantiate(particles.gameObject, holder.transform);
                foreach (Component c in copy.GetComponentsInChildren<Component>(true))
                    if (!(c is Transform) && !(c is ParticleSystem) && !(c is ParticleSystemRenderer)) UnityEngine.Object.DestroyImmediate(c);
                copy.transform.SetParent(null, false);
                // Destroy takes effect at the end of the frame, so the copy is unparented first to
                // survive it.
                UnityEngine.Object.Destroy(holder);
                copy.transform.SetPositionAndRotation(position + rotation * local, rotation * localRotation);
                // The same scale the particles have in the template.
                copy.name = "VoidDrones_" + label + "_" + particles.name;
                // lossyScale is used because the copy no longer has the template's parents to
                // scale it.
                copy.transform.localScale = particles.transform.lossyScale;
                float duration = 0f;
                foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    main.loop = false;
                    main.playOnAwake = false;
                    // Each copy lasts as long as its longest system plus its longest particle
                    // lifetime.
                    duration = Mathf.Max(duration, main.duration + main.startLifetime.constantMax);
                }
                copy.SetActive(true);
                // The systems are played by hand because playOnAwake was turned off.
                copy.GetComponent<ParticleSystem>().Play(true);
                // The lifetime is held between 1 and 6 s whatever the systems report.
                UnityEngine.Object.Destroy(copy, Mathf.Clamp(duration, 1f, 6f));
                played.Add(particles.name);
            }
            // The list of parts is logged only once per effect kind, even when it is empty.
            if (Logged.Add(label)) Plugin.Log.LogInfo($"Drone {label} effect: [{string.Join(", ", played)}]");
        }
    }
}
