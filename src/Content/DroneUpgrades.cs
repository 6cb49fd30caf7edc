/*
 * Defines three drone upgrades as carryable mods cloned from vanilla weapon mods and registers
 * them with the game's asset, description, crafting, unlock and loot systems. It also reads which
 * upgrades sit in a drone bay's mod sockets and restyles a live drone to match them. Register must
 * run before anything looks the upgrades up by GUID, and it uses ReadVanillaStyle to pick up the
 * keyword colour that the descriptions embed. ApplyVisuals then calls the wing, armour and
 * thruster builders. Those builders share caches of generated materials and textures that last for
 * the whole session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CG.Objects;
using CG.Ship.Hull;
using Client.Player.Interactions;
using Gameplay.CompositeWeapons;
using Photon.Pun;
using ResourceAssets;
using UI.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using VoidManager.Utilities;
using Logger = VoidManager.Utilities.Logger;

namespace VoidDrones.Content
{
    // Drone upgrades are carryable mods cloned from vanilla weapon mods. Fitted into a drone
    // bay's mod rack they change the bay's drone.
    internal static class DroneUpgrades
    {
        /// <summary>
        /// Rich-text colour used for every bonus percentage in the descriptions.
        /// </summary>
        private const string BonusColour = "#3DDC5A";

        /// <summary>
        /// Fixed asset GUID of each upgrade. The same GUID is used for the cloned prefab, for every
        /// container entry made in RegisterUpgrade, and for matching socket payloads in Installed.
        /// </summary>
        private static readonly Dictionary<DroneUpgrade, GUIDUnion> Guids = new Dictionary<DroneUpgrade, GUIDUnion>
        {
            [DroneUpgrade.Plating] = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b361"), // level 1
            [DroneUpgrade.Wings] = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b362"), // level 2
            [DroneUpgrade.Thrusters] = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b363") // level 3
        };

        /// <summary>
        /// Set only after a successful Register, so a run that found no vanilla mods can be retried
        /// later.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// Fallback highlight colour for keywords, used until ReadVanillaStyle finds one in a
        /// vanilla description.
        /// </summary>
        private static string keywordColour = "#FFC21A";

        // Description formatting follows the game's own mod text: bonuses in green,
        // keywords in the highlight colour read from a vanilla mod.
        public static string NameOf(DroneUpgrade upgrade)
        {
            // Any value other than Plating or Wings falls through to the thrusters name.
            switch (upgrade)
            {
                case DroneUpgrade.Plating: return "Drone Reinforced Plating";
                case DroneUpgrade.Wings: return "Drone Extended Wings";
                default: return "Drone Overcharged Thrusters";
            }
        }

        private static string Keyword(string text)
        {
            // Wraps text in a rich-text colour tag using the current keywordColour, so it must run
            // after ReadVanillaStyle to use the vanilla colour.
            return "<color=" + keywordColour + ">" + text + "</color>";
        }

        private static string Stat(string name, float fraction)
        {
            // Turns a fraction into a signed whole percentage, so 0.25 becomes "+25%" and -0.1
            // becomes "-10%". The sign is written out explicitly and the magnitude comes from
            // Mathf.Abs.
            return string.Format("{0}: <color={1}>{2}{3:0}%</color>", name, BonusColour,
                fraction >= 0f ? "+" : "-", Mathf.Abs(fraction) * 100f);
        }

        private static string DescriptionOf(DroneUpgrade upgrade)
        {
            // The intro is built on each call, so it reflects keywordColour at the time the
            // description is generated.
            var intro = "Place in the " + Keyword("Mod Rack") + " on an installed " +
                Keyword("Void Drone Controller") + ".\n\n";
            switch (upgrade)
            {
                // The values come from the plugin's config entries when the description is built,
                // during registration.
                case DroneUpgrade.Plating: return intro + Stat("Drone Hull", Plugin.UpgradePlatingHealth.Value);
                case DroneUpgrade.Wings:
                    return intro + Stat("Drone Speed", Plugin.UpgradeWingsSpeed.Value) + "\n" +
                        Stat("Drone Turning", Plugin.UpgradeWingsTurn.Value);
                default:
                    // The cooldown is negated so that a cooldown cut reads as a negative: a
                    // configured 0.2 shows as "Boost Cooldown: -20%", still in the bonus colour.
                    return intro + Stat("Boost Cooldown", -Plugin.UpgradeThrusterCooldown.Value) + "\n" +
                        Stat("Boost Duration", Plugin.UpgradeThrusterDuration.Value);
            }
        }

        // The vanilla mod descriptions share their wording; copy the first colour of the body
        // text so ours always match the current game version.
        private static void ReadVanillaStyle(CarryableDef baseDef)
        {
            try
            {
                // Finds the description entry whose asset GUID matches the vanilla mod being
                // cloned. Null entries and entries without a Ref are skipped.
                var description = CloneStarObjectContainer.Instance.AssetDescriptions
                    .FirstOrDefault(d => d?.Ref != null && d.Ref.AssetGuid == baseDef.Ref.AssetGuid);
                var body = description?.ContextInfo?.BodyText;
                // Without body text, keywordColour keeps its current value.
                if (string.IsNullOrEmpty(body)) return;
                // Newlines are escaped so the whole description fits on one log line.
                Plugin.Log.LogInfo("Vanilla mod description (" + description.ContextInfo.HeaderText + "): " +
                    body.Replace("\n", "\\n"));
                // Takes the first colour tag in the body, either a hex value of six to eight
                // digits with an optional leading # or a lowercase colour name.
                var colour = Regex.Match(body, "<color=(#?[0-9A-Fa-f]{6,8}|[a-z]+)>");
                if (colour.Success) keywordColour = colour.Groups[1].Value;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Vanilla mod description not read: " + e.Message); }
        }

        // Boot-log summary for one upgrade.
        public static string BonusOf(DroneUpgrade upgrade)
        {
            // Same signed-percentage format as Stat, but without the colour markup, for plain log
            // output.
            string pct(float fraction) { return string.Format("{0}{1:0}%", fraction >= 0f ? "+" : "-", Mathf.Abs(fraction) * 100f); }
            switch (upgrade)
            {
                case DroneUpgrade.Plating: return pct(Plugin.UpgradePlatingHealth.Value) + " HULL";
                case DroneUpgrade.Wings: return pct(Plugin.UpgradeWingsSpeed.Value) + " SPEED, " + pct(Plugin.UpgradeWingsTurn.Value) + " TURNING";
                // Cooldown is negated here as well, so a reduction reads as a minus figure.
                default: return pct(Plugin.UpgradeThrusterDuration.Value) + " BOOST, " + pct(-Plugin.UpgradeThrusterCooldown.Value) + " COOLDOWN";
            }
        }

        public static void Register(List<(string tree, int tier, CraftableDataList list)> fabricatorLists)
        {
            // Repeat calls after a successful registration do nothing, which keeps the GUIDs from
            // being registered twice.
            if (registered) return;

            // Only CarryableMod assets in the Mods purchase category are used. Sorting by asset
            // name makes the choice of base mod independent of the container's order.
            var vanillaMods = CarryableContainer.Instance.AssetDescriptions
                .Where(def => def?.Asset is CarryableMod && def.Category == PurchasableItemSubCategory.Mods)
                .OrderBy(def => def.Asset.name)
                .ToList();
            if (vanillaMods.Count == 0)
            {
                Plugin.Log.LogError("No vanilla weapon mods found; the drone upgrades are not registered");
                return;
            }
            // The first mod in name order supplies the description style for all upgrades.
            ReadVanillaStyle(vanillaMods[0]);

            // Each upgrade clones the next vanilla mod in name order and takes the next level.
            var notes = new List<string>();
            // index++ passes the old value as the array position and the new value as the level.
            // So the first key uses vanillaMods[0] at level 1. With only two vanilla mods, three
            // upgrades would use mods 0, 1 and 1 at levels 1, 2 and 3, because Min caps the
            // position at the last mod.
            var index = 0;
            foreach (var upgrade in Guids.Keys)
            {
                var baseDef = vanillaMods[Mathf.Min(index++, vanillaMods.Count - 1)];
                notes.Add(RegisterUpgrade(upgrade, index, baseDef, fabricatorLists));
            }

            // Marked only after every upgrade has been registered, so an exception part way
            // through leaves the flag false.
            registered = true;
            Plugin.Log.LogInfo("Registered drone upgrades: " + string.Join("; ", notes));
        }

        private static string RegisterUpgrade(DroneUpgrade upgrade, int level, CarryableDef baseDef,
            List<(string tree, int tier, CraftableDataList list)> fabricatorLists)
        {
            // Throws if the upgrade has no entry in Guids.
            var guid = Guids[upgrade];
            var displayName = NameOf(upgrade);

            // The clone carries no stat modifiers of its own.
            var asset = PrefabCloner.Clone(((ResourceAssetDef<CarryableObject>)baseDef).Asset.gameObject,
                "Mod_VoidDrones_" + upgrade, guid);
            // Replacing the modifier list removes the vanilla mod's stat changes from the clone.
            // Any effect on the drone comes from Installed being read, not from the mod's own
            // stats.
            asset.GetComponent<CarryableMod>().Modifiers = new List<StatMod>();
            // The clone is registered under its GUID, both as a virtual resource and as a runtime
            // asset, before any container entry points to it.
            VirtualResources.Add(guid, asset);
            RuntimeAssetsRegister.Instance.RegisterAsset(guid, asset,
                SessionModificationEffect.SaveModificationsRequireRestart,
                new RuntimeAssetInfo { Name = asset.name, DisplayName = displayName });

            // This container entry supplies the icon, name and description shown for the mod in
            // the game's UI.
            CloneStarObjectContainer.Instance.RegisterRuntimeAsset(guid, new CloneStarObjectDef
            {
                Ref = new CloneStarObjectRef { AssetGuid = guid },
                ContextInfo = ContextInfo.Create(IconFactory.UpgradeIcon(upgrade), displayName, DescriptionOf(upgrade))
            });

            var carryableDef = new CarryableDef
            {
                Ref = new CarryableRef { AssetGuid = guid }
            };
            // Taking the base mod's purchase category files the upgrade alongside the vanilla
            // mods.
            carryableDef.SetPurchaseCategory(baseDef.Category);
            CarryableContainer.Instance.RegisterRuntimeAsset(guid, carryableDef);

            // Registered for saves before its crafting entry is created.
            DroneBayAssets.RegisterForSaves(guid);
            var craftableDef = new CraftableItemDef
            {
                Ref = new CraftableItemRef { AssetGuid = guid }
            };
            // Copies the vanilla mod's crafting rules when it has a crafting entry. Otherwise it
            // falls back to fabricator crafting for 200 metal, recyclable for 100 metal.
            craftableDef.SetCraftingRules(
                CraftingDataContainer.Instance.TryGetByGuid(baseDef.AssetGuid, out var vanillaCraftable)
                    ? vanillaCraftable.CraftingRules
                    : new CraftingRules
                    {
                        CanBeRecycled = true,
                        CraftingMethod = CraftMethod.CraftableAtFabricator,
                        Creation = new ResourceCurrency(CG.Ship.Object.ResourceType.Metal, 200),
                        Recycle = new ResourceCurrency(CG.Ship.Object.ResourceType.Metal, 100)
                    });
            CraftingDataContainer.Instance.RegisterRuntimeAsset(guid, craftableDef);

            DroneBayAssets.RegisterAlwaysUnlocked(guid, baseDef.AssetGuid, CG.Ship.Object.RarityType.Common);
            // The level is passed on as level - 1, so level 1 reaches DroneUnlocks.Offer as 0.
            DroneUnlocks.Offer(fabricatorLists, guid, displayName, level - 1);

            DroneLoot.AddMirror(baseDef.AssetGuid, guid, displayName);
            // The loot rule matches vanilla mods whose VanillaModLevel equals this upgrade's
            // level; the lambda captures level for each upgrade separately.
            DroneLoot.AddRule(guid, "any level " + level + " weapon mod", g => DroneLoot.VanillaModLevel(g) == level);
            // Note for the boot log naming the upgrade, its level, its GUID and the clone's asset
            // name.
            return displayName + " (level " + level + ") " + guid + " from " + asset.name;
        }

        // The upgrades installed in a bay's mod rack.
        public static HashSet<DroneUpgrade> Installed(DroneBayModule bay)
        {
            // Returns an empty set for a null bay. Two sockets holding the same upgrade count
            // once, because the result is a set.
            var result = new HashSet<DroneUpgrade>();
            if (bay == null) return result;
            // Passing true also searches inactive children, so sockets on disabled objects are
            // still read.
            foreach (var socket in bay.GetComponentsInChildren<ModSocket>(true))
            {
                var payload = socket != null ? socket.Payload : null;
                if (payload == null) continue;
                foreach (var pair in Guids)
                {
                    // A payload is compared against every GUID. Payloads that are not drone
                    // upgrades add nothing.
                    if (payload.assetGuid == pair.Value) result.Add(pair.Key);
                }
            }
            return result;
        }

        public static HashSet<DroneUpgrade> ForBay(int bayViewId)
        {
            // Resolves a networked bay from its PhotonView ID. An unknown ID, or a view without a
            // DroneBayModule, yields an empty set through Installed's null check.
            var photonView = PhotonView.Find(bayViewId);
            return Installed(photonView != null ? photonView.GetComponent<DroneBayModule>() : null);
        }

        /// <summary>
        /// Texture property that Armoured sets to plain white on its copies.
        /// </summary>
        private const string EnemyBaseMap = "Texture2D_975c8cbf3e5d46c58be2515afcff4bea";

        /// <summary>
        /// Shared lit armour material, built once by ArmourMaterial.
        /// </summary>
        private static Material armour;
        // Material colour properties that carry a drone colour, armoured copies built from
        // materials and their effect textures recoloured, all cached.
        private static readonly string[] TintProperties =
        {
            "_UnlitColor", "_BaseColor", "_Color", "Color_fc62a07c58cf4eccb768cc2bdb54fa9a",
            "Color_c5718ee6b2914da69567e9c4738e4754"
        };
        /// <summary>
        /// Keyed on the source material and glow colour pair, so each drone colour gets its own
        /// copy of a given material.
        /// </summary>
        private static readonly Dictionary<(Material source, Color glow), Material> ArmouredMaterials =
            new Dictionary<(Material source, Color glow), Material>();
        private static readonly Dictionary<(Texture source, Color colour), Texture2D> RecolouredGlows =
            new Dictionary<(Texture source, Color colour), Texture2D>();
        /// <summary>
        /// Cache of nozzle materials, one per colour.
        /// </summary>
        private static readonly Dictionary<Color, Material> NozzleMaterials = new Dictionary<Color, Material>();

        // Refits a live drone's looks for the given upgrades.
        public static string ApplyVisuals(DroneController drone, HashSet<DroneUpgrade> upgrades)
        {
            // Each builder returns a short note, and the notes are joined for logging. An empty
            // upgrade set changes nothing and returns an empty string.
            var parts = new List<string>();
            if (upgrades.Contains(DroneUpgrade.Wings)) parts.Add(BigWings(drone.transform));
            // The armour glow takes the strong tint of the drone type's palette.
            if (upgrades.Contains(DroneUpgrade.Plating)) parts.Add(ArmourShell(drone.transform, DroneTypeDef.Get(drone.Type).Palette.StrongTint));
            if (upgrades.Contains(DroneUpgrade.Thrusters)) parts.Add(EngineGlow(drone));
            return string.Join(", ", parts);
        }

        // Wings visibly larger: each wing assembly scaled up.
        private static string BigWings(Transform drone)
        {
            int done = 0;
            // Only active transforms are searched, so wings on inactive objects are left
            // unchanged.
            foreach (var transform in drone.GetComponentsInChildren<Transform>(false))
            {
                if (!transform.name.StartsWith("FrostMorph_TurretWing_DESTROYABLE")) continue;
                // Multiplies the wing's current scale by the configured factor.
                transform.localScale *= Plugin.UpgradeWingsScale.Value;
                // Pushed outward so the larger wings clear the hull.
                transform.localPosition = new Vector3(
                    transform.localPosition.x * 1.2f, transform.localPosition.y, transform.localPosition.z);
                done++;
            }
            return "wings x" + Plugin.UpgradeWingsScale.Value.ToString("0.##") + " (" + done + ")";
        }

        // Hull plating: lit hull materials take the shared armour material; tinted materials
        // get an armoured copy whose glow takes the drone's strong colour. Effect materials stay.
        private static string ArmourShell(Transform drone, Color glow)
        {
            // Only active, enabled mesh or skinned renderers count. Objects named with the
            // VoidDrones_ prefix are skipped, so nozzles from EngineGlow are never armoured.
            var hull = drone.GetComponentsInChildren<Renderer>(false)
                .Where(r => r.enabled && (r is MeshRenderer || r is SkinnedMeshRenderer)
                    && !r.name.StartsWith("VoidDrones_")).ToList();
            var material = ArmourMaterial();
            int slots = 0, parts = 0;
            foreach (var renderer in hull)
            {
                // Unity returns a copy of the material array, which is edited here and assigned
                // back only if a slot changed.
                var materials = renderer.sharedMaterials;
                bool touched = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    var source = materials[i];
                    // Null slots, effect materials and GlowPalette materials keep their original
                    // material.
                    if (source == null || IsEffectMaterial(source) || source.name.Contains("GlowPalette")) continue;
                    // HDRP lit surfaces take the base armour; other tinted materials an
                    // armoured copy with the drone's strong colour in their glow.
                    if (source.shader != null && source.shader.name == "HDRP/Lit")
                    {
                        materials[i] = material;
                    }
                    else if (HasTint(source))
                    {
                        materials[i] = Armoured(source, glow);
                    }
                    else continue;
                    // Counted only for the two replaced cases; the continue above skips untouched
                    // slots.
                    slots++;
                    touched = true;
                }
                if (touched)
                {
                    renderer.sharedMaterials = materials;
                    parts++;
                }
            }
            return "armour on " + parts + " parts (" + slots + " slots)";
        }

        private static bool IsEffectMaterial(Material material)
        {
            // "GlowPalette" is removed before the "Glow" test, so that word alone does not mark a
            // material as an effect. ArmourShell handles it separately.
            var name = material.name.Replace("GlowPalette", "");
            // A missing shader is treated as an empty name, so only the material name is tested.
            var shader = material.shader != null ? material.shader.name : "";
            return name.Contains("Glow") || name.Contains("VFX") || name.Contains("Beam")
                || name.Contains("Shield") || name.Contains("Flare") || name.Contains("Crystal")
                || name.Contains("Collider") || shader.Contains("VFX")
                || shader.Contains("Crystal") || shader.Contains("Beam") || shader.Contains("Glow");
        }

        private static bool HasTint(Material material)
        {
            // True if the material has any one of the listed colour properties.
            return TintProperties.Any(material.HasProperty);
        }

        // Armoured copy of a material: one per material and colour, with the armour colour
        // and its effect textures recoloured to the drone's strong colour.
        private static Material Armoured(Material source, Color glow)
        {
            // A cached copy that Unity has destroyed compares equal to null and is rebuilt.
            if (ArmouredMaterials.TryGetValue((source, glow), out var existing) && existing != null) return existing;
            // DontUnloadUnusedAsset keeps the copy alive through unused-asset cleanup while it
            // sits in the cache.
            var copy = new Material(source)
            {
                name = source.name + "_Armoured",
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            var colour = new Color(0.2f, 0.21f, 0.23f, 1f);
            foreach (var property in TintProperties)
            {
                // Each tint property takes the dark armour colour but keeps its own alpha, so
                // transparency is unchanged.
                if (copy.HasProperty(property))
                    copy.SetColor(property, new Color(colour.r, colour.g, colour.b, copy.GetColor(property).a));
            }
            if (copy.HasProperty(EnemyBaseMap)) copy.SetTexture(EnemyBaseMap, Texture2D.whiteTexture);
            foreach (var property in new[] { "_EmissiveColorMap", "_EmissionMap" })
            {
                if (!copy.HasProperty(property)) continue;
                var texture = copy.GetTexture(property);
                // A slot with no texture is left as it is.
                if ((object)texture == null) continue;
                var recoloured = Recoloured(texture, glow);
                // If recolouring fails, the copy keeps the original emissive texture.
                if (recoloured != null) copy.SetTexture(property, recoloured);
            }
            // The copy is cached under the source and colour, even when some textures could not be
            // recoloured.
            ArmouredMaterials[(source, glow)] = copy;
            return copy;
        }

        // An effect texture with its colour replaced by the given one, keeping the
        // texture's brightness pattern. Built through a blit as the source texture may
        // not be readable.
        private static Texture2D Recoloured(Texture source, Color colour)
        {
            if (RecolouredGlows.TryGetValue((source, colour), out var existing) && existing != null) return existing;
            try
            {
                // Capped at 2048 pixels on each side to bound the size of the readback buffer.
                int width = Mathf.Min(source.width, 2048), height = Mathf.Min(source.height, 2048);
                var scratch = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // The previously active render target is saved, so it can be restored after
                // ReadPixels, which reads from the active target.
                var previous = RenderTexture.active;
                Graphics.Blit(source, scratch);
                RenderTexture.active = scratch;
                // Created with mipmaps and a linear colour flag of false, meaning sRGB, to match
                // the sRGB scratch target.
                var readable = new Texture2D(width, height, TextureFormat.RGBA32, true, false)
                {
                    name = source.name + "_Recoloured",
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };
                readable.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(scratch);
                var pixels = readable.GetPixels32();
                // The peak has a floor of 0.001, which guards the division against a black colour.
                // Dividing by the peak scales the target so its strongest channel is 1.
                float peak = Mathf.Max(colour.r, Mathf.Max(colour.g, Mathf.Max(colour.b, 0.001f)));
                var target = colour / peak;
                for (int i = 0; i < pixels.Length; i++)
                {
                    var p = pixels[i];
                    // Each pixel keeps its brightest channel as intensity and takes the target's
                    // hue. With colour (0.5, 0.25, 0), the target is (1, 0.5, 0), so a pixel whose
                    // brightest channel is 200 becomes (200, 100, 0). Alpha is kept.
                    float level = Mathf.Max(p.r, Mathf.Max(p.g, p.b));
                    pixels[i] = new Color32((byte)(level * target.r), (byte)(level * target.g), (byte)(level * target.b), p.a);
                }
                readable.SetPixels32(pixels);
                readable.wrapMode = source.wrapMode;
                readable.filterMode = source.filterMode;
                // Rebuilds the mipmaps and drops the CPU-side copy, so the texture can no longer
                // be read back.
                readable.Apply(true, true);
                RecolouredGlows[(source, colour)] = readable;
                return readable;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Glow texture " + source.name + " not recoloured: " + e.Message);
                // Failures return null and are not cached, so the same texture is tried again on
                // the next call.
                return null;
            }
        }

        private static Material ArmourMaterial()
        {
            // Built once per session and shared by every armoured drone.
            if (armour != null) return armour;
            armour = new Material(Shader.Find("HDRP/Lit"))
            {
                name = "VoidDrones_DroneArmour",
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            armour.SetColor("_BaseColor", new Color(0.16f, 0.17f, 0.19f, 1f));
            armour.SetFloat("_Metallic", 0.9f);
            armour.SetFloat("_Smoothness", 0.55f);
            try
            {
                // Validation lets HDRP set its shader keywords after the properties are set in
                // code. If it fails, the warning is logged and the material is still returned.
                HDMaterial.ValidateMaterial(armour);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Drone armour material not validated: " + e.Message);
            }
            return armour;
        }

        // Thruster nozzles, each with a point light behind it, at the rear of the parts under
        // each wing, coloured to the drone type.
        private static string EngineGlow(DroneController drone)
        {
            var colour = DroneTypeDef.Get(drone.Type).Palette.StrongTint;
            var root = drone.transform;
            // Each active, enabled mesh is paired with its bounds in drone space. Meshes whose
            // bounds cannot be read, and this code's own VoidDrones_ objects, are dropped.
            var hull = root.GetComponentsInChildren<MeshRenderer>(false)
                .Where(r => r.enabled && !r.name.StartsWith("VoidDrones_"))
                .Select(r => new { r, found = MeshBounds(root, r, out Vector3 min, out Vector3 max), min, max }).Where(p => p.found).ToList();
            // The engines are the crystal parts, picked by IsGlowing.
            var engines = hull.Where(p => IsGlowing(p.r)).ToList();

            // Under each wing: the crystal parts below it, else the crystals on its side,
            // else the wing's own parts.
            var found = new List<(Vector3 point, string note)>();
            foreach (var wing in root.GetComponentsInChildren<Transform>(false))
            {
                if (!wing.name.StartsWith("FrostMorph_TurretWing_DESTROYABLE")) continue;
                // The sign of the wing's local x gives its side. Mathf.Sign returns 1 for zero, so
                // a centred wing counts as the positive side.
                float side = Mathf.Sign(root.InverseTransformPoint(wing.position).x);
                var under = engines.Where(p => p.r.transform.IsChildOf(wing)).ToList();
                // The side fallback compares each crystal's centre x against the wing's side.
                // These parts are still noted as "crystals".
                if (under.Count == 0) under = engines.Where(p => Mathf.Sign((p.min.x + p.max.x) * 0.5f) == side).ToList();
                var note = "crystals";
                if (under.Count == 0)
                {
                    under = hull.Where(p => p.r.transform.IsChildOf(wing)).ToList();
                    note = "wing";
                }
                // A wing with no part found under it gets no nozzle.
                if (under.Count == 0) continue;
                // The rearmost part under the wing sets the depth; the nozzle sits against its rear.
                var crystal = under.OrderBy(p => p.min.z).First();
                var centre = (crystal.min + crystal.max) * 0.5f;
                // The inset is clamped to 0 through 1 and taken as a fraction of the part's depth.
                // For a part running from z -6 to -2 with an inset of 0.25, the anchor is z -6 +
                // 0.25 × 4 = -5.
                float inset = Mathf.Clamp01(Plugin.UpgradeThrusterInset.Value) * (crystal.max.z - crystal.min.z);
                found.Add((new Vector3(centre.x, centre.y, crystal.min.z + inset),
                    note + " " + crystal.r.name));
            }
            // A drone without wing parts still gets one on each side of the hull rear.
            if (found.Count == 0)
            {
                // Two fixed points are used, 2 units either side of the centre line at z -5 in
                // drone space.
                found.Add((new Vector3(-2f, 0f, -5f), "fixed"));
                found.Add((new Vector3(2f, 0f, -5f), "fixed"));
            }

            var material = NozzleMaterial(colour);
            foreach (var flare in found)
            {
                var at = flare.point;
                var nozzle = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // The primitive's collider is destroyed so the nozzle has no collision. Destroy
                // takes effect at the end of the frame.
                UnityEngine.Object.Destroy(nozzle.GetComponent<Collider>());
                nozzle.name = "VoidDrones_ThrusterNozzle";
                nozzle.transform.SetParent(root, false);
                // The nozzle sits 2 units forward of the anchor and the light 1.5 units behind it,
                // so with an anchor at z -5 they are at -3 and -6.5.
                nozzle.transform.localPosition = new Vector3(at.x, at.y, at.z + 2f);
                // A 90° turn about x lays the cylinder's long axis along the drone's z axis.
                nozzle.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                nozzle.transform.localScale = new Vector3(2.2f, 2f, 2.2f);
                var nozzleRenderer = nozzle.GetComponent<MeshRenderer>();
                nozzleRenderer.sharedMaterial = material;
                nozzleRenderer.shadowCastingMode = ShadowCastingMode.Off;

                var lightObject = new GameObject("VoidDrones_EngineGlow");
                lightObject.transform.SetParent(root, false);
                lightObject.transform.localPosition = new Vector3(at.x, at.y, at.z - 1.5f);
                var light = lightObject.AddHDLight(HDLightTypeAndShape.Point);
                light.color = colour;
                light.intensity = Plugin.UpgradeThrusterLight.Value;
                // Intensity comes from config, and the range is fixed at 35 units.
                light.range = 35f;
            }
            // The log note lists each nozzle point and its source, then each crystal's z and x
            // extent.
            return found.Count + " thruster nozzles at "
                + string.Join(", ", found.Select(n => string.Format("back end ({0:0.0}, {1:0.0}, {2:0.0}) on {3}", n.point.x, n.point.y, n.point.z, n.note)))
                + "; "
                + engines.Count + " crystals: " + string.Join(", ", engines.Select(
                    p => p.r.name + " z " + p.min.z.ToString("0.0") + ".." + p.max.z.ToString("0.0")
                        + " x " + p.min.x.ToString("0.0") + ".." + p.max.x.ToString("0.0")));
        }

        // A mesh's extent in the drone's local space, from the corners of its mesh bounds.
        private static bool MeshBounds(Transform root, MeshRenderer renderer, out Vector3 min, out Vector3 max)
        {
            // Both outputs are zero when the method returns false.
            min = max = Vector3.zero;
            var meshFilter = renderer.GetComponent<MeshFilter>();
            if (meshFilter == null || meshFilter.sharedMesh == null) return false;
            var bounds = meshFilter.sharedMesh.bounds;
            // The bits of i choose each corner's sign on x, y and z. For example, i = 5 (binary
            // 101) gives (+1, -1, +1). Each corner is moved into the drone's space, so the result
            // covers the part's position, rotation and scale.
            for (int i = 0; i < 8; i++)
            {
                var corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                    (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var local = root.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                // The first corner seeds both min and max.
                if (i == 0) { min = max = local; continue; }
                min = Vector3.Min(min, local);
                max = Vector3.Max(max, local);
            }
            return true;
        }

        internal static bool IsGlowing(MeshRenderer r)
        {
            // A renderer counts as glowing if any material, or its shader name, contains
            // "Crystal".
            return r.sharedMaterials.Any(m => m != null && (m.name.Contains("Crystal")
                || (m.shader != null && m.shader.name.Contains("Crystal"))));
        }

        // One unlit, strongly emissive material per colour.
        private static Material NozzleMaterial(Color colour)
        {
            // One material per colour. A destroyed cached entry is rebuilt.
            if (NozzleMaterials.TryGetValue(colour, out var existing) && existing != null) return existing;
            var material = new Material(Shader.Find("HDRP/Unlit"))
            {
                name = "VoidDrones_ThrusterNozzle",
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            material.SetColor("_UnlitColor", colour);
            // The emission is 80 times the colour, so the nozzle glows far brighter than its unlit
            // base colour.
            material.SetColor("_EmissiveColor", colour * 80f);
            try
            {
                HDMaterial.ValidateMaterial(material);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Thruster nozzle material not validated: " + e.Message);
            }
            // Cached even when validation failed.
            NozzleMaterials[colour] = material;
            return material;
        }
    }
}
