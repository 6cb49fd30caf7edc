// Stand-in for the game's content (not available here): the small craft the drones are cloned from.
using System.Collections.Generic;
using System.Reflection;
using CG.Space;
using Gameplay.NPC.AI;
using ResourceAssets;
using UnityEngine;
using UnityEngine.VFX;

namespace RuntimeAssets
{
    internal static partial class GameContent
    {
        /// <summary>The base ship caf734f4de3916d44b51b44013e63fca: hull with colour, emissive and ramp-textured materials, an engine
        /// line and sparks, a nose lens flare, an animated turret head, its AI and movement, loot and critical parts.</summary>
        static partial void Ships()
        {
            var craft = ContentKit.Craft<SpaceCraft>("Fighter_METEM_Sentry", "caf734f4de3916d44b51b44013e63fca",
                "Sentry Fighter", "A small, fast METEM fighter.", 3, 400f);
            craft.MaximumSpeed = 180f;
            var root = craft.transform;
            var ai = craft.GetComponent<NpcAI>();
            ai.Movement = craft.gameObject.AddComponent<MovementController>();

            var ramp = new Texture2D(16, 1) { name = "Sentry_Ramp" };
            var hull = ContentKit.Hull("Sentry_Hull_Paneling");
            hull.SetTexture("_BaseColorMap", new Texture2D(8, 8) { name = "Sentry_Hull_BaseColor" });
            hull.SetTexture("_RampTexture", ramp);
            var trim = ContentKit.Material("Sentry_Trim", "HDRP/Lit", ("_BaseColor", new Color(0.8f, 0.3f, 0.1f)), ("_SpecularColor", Color.white));
            var glow = ContentKit.Material("Sentry_GlowPalette", "Shader Graphs/GlowPalette",
                ("Color_fc62a07c58cf4eccb768cc2bdb54fa9a", new Color(1f, 0.5f, 0.1f)), ("_Ramp_Color_Tint", new Color(0.9f, 0.6f, 0.2f)));
            glow.SetTexture("_Gradient_Ramp", ramp);
            var model = ContentKit.Node(root, "GFX_Sentry");
            model.AddComponent<Animator>();
            ContentKit.Piece(model.transform, "GFX_Sentry_Body_LOD0", new Vector3(3f, 1.2f, 8f), Vector3.zero, hull, trim);
            ContentKit.Piece(model.transform, "GFX_Sentry_Wings_LOD0", new Vector3(9f, 0.3f, 2.5f), new Vector3(0f, 0f, -1.5f), hull, glow);
            ContentKit.Piece(model.transform, "GFX_Sentry_Body_LOD1", new Vector3(3f, 1.2f, 8f), Vector3.zero, hull);
            var head = ContentKit.Piece(model.transform, "GFX_Sentry_TurretHead", new Vector3(0.8f, 0.6f, 1.2f), new Vector3(0f, 0.9f, 1f), trim);
            head.AddComponent<LookTowardsAITarget>();

            var trail = ContentKit.Node(root, "Engine_Trail");
            trail.transform.localPosition = new Vector3(0f, 0f, -4.2f);
            var line = trail.AddComponent<LineRenderer>();
            line.sharedMaterial = ContentKit.Material("Sentry_Thrust_Line", "HDRP/Unlit", ("_UnlitColor", new Color(1f, 0.55f, 0.2f)));
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.6f, 0.2f), 0f), new GradientColorKey(new Color(1f, 0.2f, 0f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            line.colorGradient = gradient;
            var sparks = ContentKit.Node(trail.transform, "Engine_Sparks").AddComponent<ParticleSystem>();
            var main = sparks.main;
            main.startColor = new Color(1f, 0.5f, 0.1f);
            sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial = ContentKit.Material("Sentry_Sparks_Particle", "HDRP/Unlit", ("_UnlitColor", new Color(1f, 0.6f, 0.2f)));

            var flareAsset = new VisualEffectAsset { name = "VFX_Nose_LensFlare" };
            flareAsset.exposed.Add(new VFXExposedProperty { name = "Color", type = typeof(Vector4) });
            var flare = ContentKit.Node(root, "Nose_LensFlare");
            flare.transform.localPosition = new Vector3(0f, 0f, 4f);
            flare.AddComponent<VisualEffect>().visualEffectAsset = flareAsset;
            flare.AddComponent<MeshRenderer>().sharedMaterial = ContentKit.Material("Sentry_Flare_VFX", "HDRP/Unlit", ("_UnlitColor", Color.white));
            var engineAsset = new VisualEffectAsset { name = "VFX_Sentry_Engine" };
            engineAsset.exposed.Add(new VFXExposedProperty { name = "Gradient", type = typeof(Gradient) });
            engineAsset.exposed.Add(new VFXExposedProperty { name = "EmissiveColor", type = typeof(Vector4) });
            var engine = ContentKit.Node(trail.transform, "Engine_VFX").AddComponent<VisualEffect>();
            engine.visualEffectAsset = engineAsset;
            engine.SetGradient("Gradient", gradient);
            engine.SetVector4("EmissiveColor", new Vector4(1f, 0.5f, 0.1f, 1f));

            // The three turret wings round the hull (120 degrees apart, the first underneath), each a destroyable part whose
            // mesh has a hull slot and a crystal slot.
            var crystal = ContentKit.Material("FrostMorph_Crystal", "Shader Graphs/Crystal", ("_Ramp_Color_Tint", new Color(0.5f, 0.8f, 1f)), ("_EmissiveColor", new Color(0.3f, 0.7f, 1f)));
            crystal.SetTexture("_Ramp", ramp);
            var limbs = ContentKit.Node(ContentKit.Node(ContentKit.Node(root, "Visuals & Collision - RotationPivot").transform, "LimbRotator_Animator").transform,
                "GFX_EncounterObjects_Specialist_HOLLOW_FrostDebuffer").transform;
            for (var i = 1; i <= 3; i++)
            {
                var wing = ContentKit.Node(limbs, "FrostMorph_TurretWing_DESTROYABLE_00" + i, 12);
                wing.transform.localRotation = Quaternion.Euler(0f, 0f, 120f * (i - 1));
                wing.transform.localPosition = wing.transform.localRotation * new Vector3(0f, -6.66f, -0.21f);
                ContentKit.Piece(wing.transform, "FrostMorph_TurretWing_LOD0", new Vector3(1.5f, 4f, 3f), new Vector3(0f, 2f, 0f), hull, crystal);
                wing.AddComponent<BoxCollider>().size = new Vector3(1.5f, 4f, 3f);
                wing.AddComponent<DestroyableComponent>().HitPoints = 150f;
            }

            // Two crystal props, packed as resources and listed in the resource path table.
            var paths = (Dictionary<GUIDUnion, string>)typeof(ResourcePaths).GetField("guidTable", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ResourcePaths.Instance);
            for (var i = 1; i <= 2; i++)
            {
                var prop = new GameObject("Prop_Crystal_Shard_0" + i);
                prop.SetActive(false);
                ContentKit.Piece(prop.transform, $"Crystal_Shard_0{i}_LOD0", new Vector3(0.5f, 1.2f + 0.4f * i, 0.5f), Vector3.zero, crystal);
                paths[new GUIDUnion(Kit1.Guid(0x140 + i))] = "Props/Crystals/" + prop.name;
                Resources.Packed["Props/Crystals/" + prop.name] = prop;
            }

            // The warp in and out and destruction effects.
            foreach (var effect in new[] { "Warp_PreParticle", "BubbleParticle", "SpinDownStars", "Particle_Death", "BeamFlash" })
                ContentKit.Node(root, effect).AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial =
                    ContentKit.Material(effect + "_Particle", "HDRP/Unlit", ("_UnlitColor", new Color(0.6f, 0.8f, 1f)));

            ContentKit.Node(root, "AI_StateFX").AddComponent<AIBaseStateFX>();
            ContentKit.Node(root, "CriticalParts").AddComponent<CriticalDestroyableComponentController>();
            craft.gameObject.AddComponent<LootOnDeathDropper>().ContainerGuid = new GUIDUnion(Kit1.Guid(0x100));
            ContentKit.Node(root, "HitBox", 12).AddComponent<BoxCollider>().size = new Vector3(3f, 1.2f, 8f);
        }
    }
}
