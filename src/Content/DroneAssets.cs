using System;
using System.Collections.Generic;
using CG;
using CG.Space;
using Gameplay.NPC.AI;
using ResourceAssets;
using UnityEngine;
using UnityEngine.VFX;

namespace VoidDrones.Content
{
    /// <summary>
    /// Registers our drones as runtime assets so they can be spawned like every other resource. Each drone type is a
    /// clone of one of the game's ships, recoloured and stripped of parts that make no sense for a drone.
    /// </summary>
    internal static class DroneAssets
    {
        /// <summary>Faction given to the drones: the players' side.</summary>
        public const int PlayerFaction = 1;

        /// <summary>The game ship the drones are cloned from.</summary>
        internal static readonly GUIDUnion BaseShipGuid = new GUIDUnion("caf734f4de3916d44b51b44013e63fca");

        /// <summary>Colour properties that take the palette's tint.</summary>
        private static readonly HashSet<string> TintProperties = new HashSet<string>
        {
            "_BaseColor", "_Color", "_UnlitColor", "_Ramp_Color_Tint", "_ColorTint"
        };

        /// <summary>Colour properties that always take the palette's strong tint; the properties above take it too when
        /// the material has a colour map.</summary>
        private static readonly HashSet<string> StrongTintProperties = new HashSet<string>
        {
            "Color_fc62a07c58cf4eccb768cc2bdb54fa9a",
            "Color_c5718ee6b2914da69567e9c4738e4754",
            "_EmissiveColor"
        };

        private static readonly Dictionary<DroneType, GameObject> Templates = new Dictionary<DroneType, GameObject>();
        private static readonly HashSet<string> LoggedMaterials = new HashSet<string>();
        /// <summary>
        /// Set only after every type registered; a missing base ship leaves it false so a later
        /// call can retry.
        /// </summary>
        private static bool registered;

        public const string DisplayName = "Drone";
        private const string Description = "Friendly drone launched from a Drone Bay.";

        /// <summary>The kinetic drone's template, or null before registration.</summary>
        public static GameObject Template => Templates.TryGetValue(DroneType.Kinetic, out var t) ? t : null;

        /// <summary>The template of the given drone type, or null if it is not registered.</summary>
        public static GameObject TemplateOf(DroneType type) =>
            Templates.TryGetValue(type, out var t) ? t : null;

        /// <summary>Registers one drone asset per drone type after the Clone Star objects container is loaded.</summary>
        public static void Register()
        {
            // Register may be called more than once; without this guard each call would clone and
            // register every drone type again.
            if (registered)
            {
                return;
            }

            var container = ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef>.Instance;
            var sourceDef = container.GetAssetDefById(BaseShipGuid, false);
            var source = sourceDef?.Asset as SpaceCraft;
            // The cast also yields null when the def exists but its asset is not a SpaceCraft.
            if (source == null)
            {
                Plugin.Log.LogError($"Drone base ship {BaseShipGuid} not found; drone not registered");
                return;
            }

            foreach (var definition in DroneTypeDef.All)
            {
                RegisterType(definition, sourceDef, source, container);
            }

            registered = true;
        }

        private static void RegisterType(DroneTypeDef type, CloneStarObjectDef sourceDef, SpaceCraft source,
            ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef> container)
        {
            GUIDUnion guid = type.DroneGuid;
            // The clone carries the type's own GUID, so each drone type is a distinct asset from
            // the base ship and from the others.
            GameObject template = PrefabCloner.Clone(source.gameObject, "Drone_VoidDrones_" + type.Label, guid);
            // Indexed by type, so a repeated DroneType in DroneTypeDef.All replaces the earlier
            // template here.
            Templates[type.Type] = template;

            // Friendly from the moment it registers.
            template.GetComponent<SpaceCraft>().Faction = PlayerFaction;

            // The type index travels on the controller as an int cast of the enum value.
            template.AddComponent<DroneController>().TypeIndex = (int)type.Type;

            // Any client may take over the drone's network objects.
            foreach (var view in template.GetComponentsInChildren<Photon.Pun.PhotonView>(true))
            {
                // Includes inactive children so disabled network objects are covered too.
                view.OwnershipTransfer = Photon.Pun.OwnershipOption.Takeover;
            }

            // Recolouring runs before the trail material is captured, so the captured line
            // material is already the tinted or desaturated copy.
            int recolored = Recolor(template, type.Palette);
            WhitenParticles(template);
            // Only the first registered type supplies the trail material; later types keep it.
            if (TrailMaterial == null)
            {
                CaptureTrailMaterial(template);
            }

            // Idle animations and FX are frozen in the pose the prefab opens in.
            FreezeAnimatedParts(template);
            RemoveLoot(template);

            string displayName = type.Label + " Drone";
            // Registered with both the virtual resources and the runtime asset register under the
            // same GUID.
            VirtualResources.Add(guid, template);
            RuntimeAssetsRegister.Instance.RegisterAsset(guid, template, SessionModificationEffect.Extend, new RuntimeAssetInfo
            {
                Name = template.name,
                DisplayName = displayName
            });

            // Same Clone Star container as the base ship, with its own context info.
            container.RegisterRuntimeAsset(guid, new CloneStarObjectDef
            {
                Ref = new CloneStarObjectRef { AssetGuid = guid },
                ContextInfo = Client.Player.Interactions.ContextInfo.Create(sourceDef.ContextInfo?.Icon, displayName, Description)
            });

            var levelObjects = ResourceAssetContainer<LevelScalingObjectContainer, OrbitObject, LevelScalingObjectDef>.Instance;
            // Level scaling is copied from the base ship only when it has an entry; otherwise the
            // drone gets none.
            if (levelObjects.TryGetByGuid(BaseShipGuid, out var sourceScaling))
            {
                levelObjects.RegisterRuntimeAsset(guid, new LevelScalingObjectDef { AssetGuid = guid, LevelData = sourceScaling.LevelData });
            }

            Plugin.Log.LogInfo($"Registered {displayName} {guid} (from {source.name}, faction {PlayerFaction}, {recolored} materials recolored)");
        }

        /// <summary>Replaces every renderer material (except on VFX graphs) with a copy, made once per material:
        /// particle materials are desaturated, all others tinted with the palette.</summary>
        /// <returns>The number of materials recoloured.</returns>
        internal static int Recolor(GameObject root, DronePalette palette)
        {
            // One copy per source material: renderers sharing a material share the same copy, and
            // the returned count is distinct materials, not slots.
            var cache = new Dictionary<Material, Material>();
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers that carry a VisualEffect keep their materials untouched.
                if (renderer.GetComponent<VisualEffect>() != null)
                {
                    continue;
                }

                bool particles = renderer is ParticleSystemRenderer;
                // sharedMaterials returns an array copy, so the edited array must be assigned back
                // below for the change to apply.
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    var material = materials[i];
                    if (material == null)
                    {
                        continue;
                    }

                    if (!cache.TryGetValue(material, out var copy))
                    {
                        copy = new Material(material)
                        {
                            name = material.name + "_VoidDrones",
                            hideFlags = HideFlags.DontUnloadUnusedAsset
                        };
                        if (particles)
                        {
                            Desaturate(copy);
                        }
                        else
                        {
                            Tint(copy, palette);
                        }

                        cache[material] = copy;
                    }

                    materials[i] = copy;
                }

                renderer.sharedMaterials = materials;
            }

            return cache.Count;
        }

        /// <summary>Tints the material's colour properties with the palette (strong tint, hue shift or plain tint) and
        /// replaces its ramp textures with the palette's ramp. Each material is logged once.</summary>
        private static void Tint(Material material, DronePalette palette)
        {
            var shader = material.shader;
            var recorded = new List<string>();
            // Checked once per material; it decides whether the plain tint properties also take
            // the strong tint.
            bool hasColourMap = HasColourMap(material);
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color)
                {
                    continue;
                }

                string colorProperty = shader.GetPropertyName(i);
                // Mask, specular and transmittance colours are left alone so they keep their
                // non-colour meaning.
                if (colorProperty.Contains("Mask") || colorProperty.Contains("Specular") || colorProperty.Contains("Transmittance"))
                {
                    continue;
                }

                var current = material.GetColor(colorProperty);
                // Hue is discarded; only saturation picks the branch and value feeds the strong
                // tint.
                Color.RGBToHSV(current, out _, out var saturation, out var value);

                Color tinted;
                string how;
                if (StrongTintProperties.Contains(colorProperty) || (hasColourMap && TintProperties.Contains(colorProperty)))
                {
                    // The strong tint keeps only brightness: a colour of value 0.8 becomes grey
                    // 0.8 times the strong tint.
                    tinted = new Color(value, value, value, current.a) * palette.StrongTint;
                    how = "strong tint";
                }
                else if (saturation >= 0.15f)
                {
                    // Chromatic colours keep their tone and take the new hue.
                    tinted = palette.HueShift(current);
                    how = "hue";
                }
                else if (TintProperties.Contains(colorProperty))
                {
                    tinted = current * palette.WhiteTint;
                    how = "tint";
                }
                else
                {
                    // Near-grey colours on properties in neither set keep their original value.
                    continue;
                }

                // Each branch restores the source alpha, since multiplying by a palette colour can
                // change it.
                tinted.a = current.a;
                material.SetColor(colorProperty, tinted);
                recorded.Add($"{colorProperty}=({current.r:0.##},{current.g:0.##},{current.b:0.##}) {how}");
            }

            var textures = new List<string>();
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture)
                {
                    continue;
                }

                string texProperty = shader.GetPropertyName(i);
                var value = material.GetTexture(texProperty);
                // Only ramp and gradient textures are replaced; all other maps keep their own colour.
                bool isRamp = texProperty.IndexOf("Ramp", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || texProperty.IndexOf("Gradient", System.StringComparison.OrdinalIgnoreCase) >= 0;
                // Empty ramp slots stay empty; only assigned ramps are swapped for the palette's.
                if (isRamp && value != null)
                {
                    material.SetTexture(texProperty, palette.Ramp);
                }

                textures.Add(texProperty + "=" + (value != null ? value.name : "none") + (isRamp && value != null ? " replaced" : ""));
            }

            // Material copies of different drone types share a name, so only the first type's copy
            // is logged.
            if (LoggedMaterials.Add(material.name))
            {
                Plugin.Log.LogInfo($"Drone material {material.name} ({shader.name}): colour properties {string.Join(", ", recorded)}; textures {string.Join(", ", textures)}");
            }
        }

        /// <summary>Whether the material has a colour texture (base colour, main texture, albedo, diffuse...) assigned.</summary>
        private static bool HasColourMap(Material material)
        {
            var shader = material.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture)
                {
                    continue;
                }

                var property = shader.GetPropertyName(i);
                var value = material.GetTexture(property);
                if (value == null)
                {
                    continue;
                }

                // Both property name and texture name are matched, so a suggestive name in either
                // counts as a colour map.
                var name = property + " " + value.name;
                // Matching is case sensitive.
                if (name.Contains("BaseColor") || name.Contains("MainTex") || name.Contains("ColorMap")
                    || name.Contains("Basemap") || name.Contains("Albedo") || name.Contains("Diffuse"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Strips the colour from every colour property of a material except masks, keeping value and alpha.</summary>
        internal static void Desaturate(Material material)
        {
            var shader = material.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color)
                {
                    continue;
                }

                var property = shader.GetPropertyName(i);
                if (property.Contains("Mask"))
                {
                    continue;
                }

                material.SetColor(property, White(material.GetColor(property)));
            }
        }

        private static Color White(Color color)
        {
            Color.RGBToHSV(color, out _, out _, out var value);
            // Saturation is forced to zero, so the result is grey at the original brightness: (1,
            // 0.5, 0) gives (1, 1, 1).
            var grey = Color.HSVToRGB(0f, 0f, value);
            grey.a = color.a;
            return grey;
        }

        /// <summary>Strips the colour from the template's particle systems (start colour and colour over lifetime), line
        /// renderers and trail renderers.</summary>
        internal static void WhitenParticles(GameObject root)
        {
            var log = new List<string>();
            foreach (var particleSystem in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particleSystem.main;
                var startColor = main.startColor;
                startColor.color = White(startColor.color);
                startColor.colorMin = White(startColor.colorMin);
                startColor.colorMax = White(startColor.colorMax);
                // Gradients are replaced only when present, so unused gradient slots stay null.
                if (startColor.gradient != null)
                {
                    startColor.gradient = WhiteGradient(startColor.gradient);
                }
                if (startColor.gradientMin != null)
                {
                    startColor.gradientMin = WhiteGradient(startColor.gradientMin);
                }
                if (startColor.gradientMax != null)
                {
                    startColor.gradientMax = WhiteGradient(startColor.gradientMax);
                }
                // The particle module structs are copies; assigning back is what applies the
                // change.
                main.startColor = startColor;

                var overTime = particleSystem.colorOverLifetime;
                // A disabled colour-over-lifetime module is left as it is.
                if (overTime.enabled)
                {
                    var overTimeColor = overTime.color;
                    if (overTimeColor.gradient != null)
                    {
                        overTimeColor.gradient = WhiteGradient(overTimeColor.gradient);
                    }
                    overTimeColor.color = White(overTimeColor.color);
                    overTime.color = overTimeColor;
                }

                log.Add(particleSystem.gameObject.name);
            }

            foreach (var line in root.GetComponentsInChildren<LineRenderer>(true))
            {
                line.colorGradient = WhiteGradient(line.colorGradient);
                log.Add(line.gameObject.name + " (line)");
            }

            foreach (var trail in root.GetComponentsInChildren<TrailRenderer>(true))
            {
                trail.colorGradient = WhiteGradient(trail.colorGradient);
                log.Add(trail.gameObject.name + " (trail)");
            }

            Plugin.Log.LogInfo($"Drone particles whitened: [{string.Join(", ", log)}]");
        }

        /// <summary>A copy of the gradient with its colour keys desaturated; alpha keys and mode are kept.</summary>
        private static Gradient WhiteGradient(Gradient gradient)
        {
            var colorKeys = gradient.colorKeys;
            for (int i = 0; i < colorKeys.Length; i++)
            {
                colorKeys[i].color = White(colorKeys[i].color);
            }

            // Built as a new Gradient so the source gradient object is not mutated.
            var result = new Gradient { mode = gradient.mode };
            result.SetKeys(colorKeys, gradient.alphaKeys);
            return result;
        }

        /// <summary>Desaturated copy of the first line renderer material found on a template, used for thrust trails.</summary>
        public static Material TrailMaterial { get; private set; }

        private static void CaptureTrailMaterial(GameObject root)
        {
            foreach (var line in root.GetComponentsInChildren<LineRenderer>(true))
            {
                // Line renderers without a material are skipped; if none has one, TrailMaterial
                // stays null.
                if (line.sharedMaterial == null)
                {
                    continue;
                }

                TrailMaterial = new Material(line.sharedMaterial)
                {
                    name = "VoidDrones_ThrustTrail",
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };
                Desaturate(TrailMaterial);
                Plugin.Log.LogInfo($"Thrust trail material from {line.gameObject.name} ({line.sharedMaterial.shader.name})");
                return;
            }
        }

        /// <summary>Removes the loot dropper (matched by type name) and the critical destroyable component controller
        /// from the template.</summary>
        private static void RemoveLoot(GameObject root)
        {
            foreach (var component in root.GetComponentsInChildren<Component>(true))
            {
                // A missing script shows as a null component and is skipped.
                if (component == null)
                {
                    continue;
                }

                // Matched by type name, as the shown code has no type to compare against.
                if (component.GetType().Name == "LootOnDeathDropper")
                {
                    Plugin.Log.LogInfo($"Drone: removed LootOnDeathDropper on {component.gameObject.name}");
                    // DestroyImmediate removes the component from the template at once, before the
                    // template is registered.
                    UnityEngine.Object.DestroyImmediate(component);
                }
                else if (component is CriticalDestroyableComponentController)
                {
                    Plugin.Log.LogInfo($"Drone: removed CriticalDestroyableComponentController on {component.gameObject.name}");
                    UnityEngine.Object.DestroyImmediate(component);
                }
            }
        }

        /// <summary>Disables animators, animations, AI state FX, target trackers, lens flares and rotating/spinning parts,
        /// and logs every component type on the template.</summary>
        internal static void FreezeAnimatedParts(GameObject root)
        {
            var log = new List<string>();
            var components = new SortedDictionary<string, int>();
            foreach (var component in root.GetComponentsInChildren<Component>(true))
            {
                if (component == null)
                {
                    continue;
                }

                var typeName = component.GetType().Name;
                // Counts every component type for the log, whether or not it is frozen.
                components[typeName] = components.TryGetValue(typeName, out int count) ? count + 1 : 1;
                bool animated = component is Animator
                    || component is Animation
                    || component is AIBaseStateFX
                    || component is LookTowardsAITarget
                    || typeName == "NpcAggroLensFlare"
                    || typeName.Contains("Rotat") || typeName.Contains("Spin");
                // Only Behaviours can be disabled; matching components of other kinds are counted
                // but left running.
                if (!animated || !(component is Behaviour behaviour))
                {
                    continue;
                }

                behaviour.enabled = false;
                log.Add($"{typeName} on {component.gameObject.name}");
            }

            Plugin.Log.LogInfo($"Drone frozen parts: [{string.Join(", ", log)}]");

            var all = new List<string>();
            foreach (var kv in components)
            {
                all.Add($"{kv.Key} x{kv.Value}");
            }

            Plugin.Log.LogInfo($"Drone component types: {string.Join(", ", all)}");
        }
    }
}
