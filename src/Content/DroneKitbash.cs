using System;
using System.Collections.Generic;
using System.IO;
using CG.Game;
using Gameplay.CompositeWeapons;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ResourceAssets;
using UnityEngine;

namespace VoidDrones.Content
{
    /// <summary>
    /// The shape of a drone bay and of a drone lives in
    /// BepInEx/config/VoidDrones.Layout.json instead of in this file, so a tree can
    /// be reshaped and reloaded without a rebuild.
    ///
    /// The file is two sections. Each is an optional "hide" list of name or mesh
    /// paths (meaning under the node being shaped), an optional ordered "modify"
    /// list of paths with position, rotation, scale and "active", and an optional
    /// "parts" list.
    ///
    ///   "controller" is applied to every node with a DroneBayModule on it.
    ///   "drone"      is applied to every DroneController.
    ///
    /// A part is a node of a prefab the game already ships (what it came from is
    /// "source"), taken from that place ("path", or the first piece whose mesh or
    /// name is "mesh" with "index" to choose among several) and carried over,
    /// tinted ("tint" is multiplied in, "emission" sets the glow). Parts sit under
    /// a holder node beneath the node being shaped.
    /// </summary>
    internal static class DroneKitbash
    {
        private const string HolderName = "VoidDrones_Kitbash";
        private static JObject layout;

        public static string LayoutPath =>
            Path.Combine(BepInEx.Paths.ConfigPath, "VoidDrones.Layout.json");

        public static void ApplyToController(GameObject root) => Apply(root, Section("controller"));
        public static void ApplyToDrone(GameObject root) => Apply(root, Section("drone"));

        // Reads the file again and reapplies it to every bay and drone in the scene,
        // so a layout can be changed without a rebuild.
        public static string Reload()
        {
            // Clearing the cached layout forces Section to read the file again; if reading fails
            // it stays null and nothing is reapplied.
            layout = null;
            Section("controller");
            if (layout == null) return "layout file has errors (see log)";

            int bays = 0, drones = 0;
            // FindObjectsOfType returns only active objects, so a bay module on an inactive object
            // is not reshaped here.
            foreach (DroneBayModule module in UnityEngine.Object.FindObjectsOfType<DroneBayModule>())
            {
                ApplyToController(module.gameObject);
                bays++;
            }
            foreach (DroneController drone in DroneController.ByBay.Values)
            {
                // Entries in ByBay can be destroyed objects; Unity's null check catches them.
                if (drone == null) continue;
                ApplyToDrone(drone.gameObject);
                drones++;
            }
            return "layout reloaded: " + bays + " controller(s), " + drones + " drone(s)";
        }

        private static JObject Section(string name)
        {
            if (layout == null) Load();
            // A missing section, or one that is not a JSON object, gives null, and Apply then only
            // restores.
            return layout?[name] as JObject;
        }

        private static void Load()
        {
            try
            {
                // The default file is written only when none exists, so an edited layout is never
                // overwritten.
                if (!File.Exists(LayoutPath))
                {
                    File.WriteAllText(LayoutPath, DefaultLayout);
                    Plugin.Log.LogInfo("Created default layout " + LayoutPath);
                }
                layout = JObject.Parse(File.ReadAllText(LayoutPath));
                Plugin.Log.LogInfo("Loaded layout " + LayoutPath);
            }
            catch (Exception e)
            {
                layout = null;
                Plugin.Log.LogError("Layout " + LayoutPath + " could not be read: " + e.Message);
            }
        }

        /// <summary>
        /// One node's edit, writing what it did to the log.
        /// Whatever an earlier edit changed is put back first, so applying again
        /// changes nothing but what is asked for.
        /// </summary>
        private static void Apply(GameObject root, JObject section)
        {
            if (root == null) return;
            KitbashState state = root.GetComponent<KitbashState>() ?? root.AddComponent<KitbashState>();
            // Every earlier edit is undone before anything new is read, so an apply with no
            // section (or a file that failed to load) still leaves the node as it was first found.
            state.Restore();
            if (section == null) return;
            List<string> report = new List<string>();
            try
            {
                foreach (JToken name in section["hide"] as JArray ?? new JArray())
                {
                    foreach (Transform node in FindAll(root.transform, name.ToString()))
                    {
                        foreach (Renderer renderer in node.GetComponentsInChildren<Renderer>(true))
                        {
                            // Renderers already off are skipped, so Restore never turns on one the
                            // game itself had disabled.
                            if (!renderer.enabled) continue;
                            renderer.enabled = false;
                            state.Hidden.Add(renderer);
                        }
                        report.Add("hid " + node.name);
                    }
                }
                foreach (JObject modify in section["modify"] as JArray ?? new JArray())
                {
                    Transform node = FindNode(root.transform, modify);
                    if (node == null) { report.Add("modify: " + Describe(modify) + " NOT FOUND"); continue; }
                    // Remember keeps only the first state seen for a node, so two modify entries
                    // on one node still restore to the state before either.
                    state.Remember(node);
                    ApplyTransform(node, modify);
                    // "active" is applied only when present; a missing key leaves the node's
                    // active state alone.
                    if (modify["active"] != null) node.gameObject.SetActive(modify.Value<bool>("active"));
                    report.Add("modified " + node.name);
                }
                JArray parts = section["parts"] as JArray ?? new JArray();
                if (parts.Count > 0)
                {
                    // A fresh holder is made each time; Restore above has already destroyed the
                    // previous one, so parts never pile up across reloads.
                    state.Holder = new GameObject(HolderName);
                    // The holder takes the layer of the first renderer under the node, and each
                    // part copies it, so the copies sit on the same layer as the pieces around
                    // them; with no renderer it falls back to the node's own layer.
                    state.Holder.layer = FirstRendererLayer(root);
                    state.Holder.transform.SetParent(root.transform, false);
                    foreach (JObject part in parts) report.Add(AddPart(state.Holder.transform, part));
                }
            }
            catch (Exception e) { report.Add("ERROR " + e.Message); }
            Plugin.Log.LogInfo("Layout on " + root.name + ": " + string.Join("; ", report));
        }

        /// <summary>A copy of one game part, so it can be seen rather than put on a ship.</summary>
        private static string AddPart(Transform holder, JObject entry)
        {
            // With no "source" the part is taken from the bay template; the NOT FOUND message
            // still shows the raw value, which may be empty.
            string source = entry.Value<string>("source") ?? "bay";
            GameObject prefab = ResolvePrefab(source);
            if (prefab == null) return "part: source " + entry.Value<string>("source") + " NOT FOUND";
            Transform node = FindNode(prefab.transform, entry);
            Mesh mesh = null;
            Material[] materials = null;
            if (node != null)
            {
                SkinnedMeshRenderer skinned = node.GetComponent<SkinnedMeshRenderer>();
                // A skinned mesh is copied onto a plain MeshFilter, so it shows in its bind pose
                // without bones.
                mesh = node.GetComponent<MeshFilter>()?.sharedMesh ?? skinned?.sharedMesh;
                materials = node.GetComponent<Renderer>()?.sharedMaterials;
            }
            if (mesh == null || materials == null) return "part: " + Describe(entry) + " in " + prefab.name + " has no mesh";

            GameObject copy = new GameObject("Part_" + mesh.name) { layer = holder.gameObject.layer };
            copy.transform.SetParent(holder, false);
            copy.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = copy.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = Tinted(materials, entry);
            ApplyTransform(copy.transform, entry);
            return "added " + mesh.name + " from " + prefab.name;
        }

        // A copy of the material, never a tint of the original: the original is
        // shared with everything else in the scene that uses it.
        private static Material[] Tinted(Material[] materials, JObject entry)
        {
            Color? tint = ReadColour(entry["tint"]);
            Color? glow = ReadColour(entry["emission"]);
            // With neither colour given, the original shared materials are used as they are.
            if (tint == null && glow == null) return materials;
            Material[] copies = new Material[materials.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                Material original = materials[i];
                // A null slot stays null in the copy so the material indices still line up with
                // the mesh's submeshes.
                if (original == null) continue;
                Material copy = new Material(original) { name = original.name + "_Kitbash" };
                if (tint != null)
                {
                    foreach (string name in new[] { "_BaseColor", "_Color", "_UnlitColor" })
                        if (copy.HasProperty(name)) copy.SetColor(name, copy.GetColor(name) * tint.Value);
                }
                if (glow != null)
                {
                    foreach (string name in new[] { "_EmissiveColor", "_EmissionColor" })
                        if (copy.HasProperty(name)) copy.SetColor(name, glow.Value);
                    copy.EnableKeyword("_EMISSION");
                }
                copies[i] = copy;
            }
            return copies;
        }

        /// <summary>
        /// What a "source" means: this ship's own prefabs ("bay", "drone"), or the
        /// id of a prefab the game ships, as 32 hex digits.
        /// </summary>
        public static GameObject ResolvePrefab(string source)
        {
            if (source == "bay") return DroneBayAssets.CoreTemplate;
            if (source == "drone") return DroneAssets.Template;
            // Anything other than "bay", "drone" or 32 hex digits resolves to nothing.
            if (!TryParseGuid(source, out GUIDUnion guid)) return null;

            // The prefab kinds are tried in a fixed order and the first with an asset wins.
            CloneStarObjectDef cloneStar = CloneStarObjectContainer.Instance.TryGetByGuid(guid, out CloneStarObjectDef cloneStarDef) ? cloneStarDef : null;
            if (cloneStar?.Asset != null) return cloneStar.Asset.gameObject;

            CompositeWeapon recipe;
            if (TryGetRecipe(guid, out recipe))
            {
                var core = recipe.CoreElement;
                if (core?.Asset != null) return core.Asset.gameObject;
            }

            WeaponPivotDef pivot = WeaponPivotContainer.Instance.TryGetByGuid(guid, out WeaponPivotDef pivotDef) ? pivotDef : null;
            if (pivot?.Asset != null) return pivot.Asset.gameObject;
            WeaponCasingDef casing = WeaponCasingContainer.Instance.TryGetByGuid(guid, out WeaponCasingDef casingDef) ? casingDef : null;
            if (casing?.Asset != null) return casing.Asset.gameObject;
            WeaponBarrelDef barrel = WeaponBarrelContainer.Instance.TryGetByGuid(guid, out WeaponBarrelDef barrelDef) ? barrelDef : null;
            if (barrel?.Asset != null) return barrel.Asset.gameObject;
            WeaponScopeDef scope = WeaponScopeContainer.Instance.TryGetByGuid(guid, out WeaponScopeDef scopeDef) ? scopeDef : null;
            if (scope?.Asset != null) return scope.Asset.gameObject;
            return null;
        }

        public static bool TryParseGuid(string text, out GUIDUnion guid)
        {
            guid = default;
            // Only bare hex is accepted, so a GUID written with dashes or braces is rejected.
            if (string.IsNullOrEmpty(text) || text.Length != 32) return false;
            foreach (char letter in text) if (!Uri.IsHexDigit(letter)) return false;
            guid = new GUIDUnion(text);
            return true;
        }

        public static bool TryGetRecipe(GUIDUnion guid, out CompositeWeapon recipe)
        {
            recipe = null;
            CompositeWeaponDataDef recipeDef = CompositeWeaponDataContainer.Instance.TryGetByGuid(guid, out CompositeWeaponDataDef def) ? def : null;
            if (recipeDef?.Asset != null) recipe = recipeDef.Asset.Data;
            return recipe != null;
        }

        /// <summary>
        /// Where a layout entry points into a tree: a name path under the tree,
        /// through "path", else the "index"-th piece in it whose mesh or name is
        /// the "mesh". In path spelling "/" separates pieces.
        /// </summary>
        private static Transform FindNode(Transform root, JObject entry)
        {
            string path = entry.Value<string>("path");
            // With a "path" given, "mesh" and "index" are ignored, and a path that does not exist
            // gives null rather than a search.
            if (!string.IsNullOrEmpty(path)) return root.Find(path);
            string mesh = entry.Value<string>("mesh");
            // Index 0 is the first match in tree order; a negative or too large index gives null.
            int index = entry.Value<int?>("index") ?? 0;
            List<Transform> matches = FindAll(root, mesh);
            return index >= 0 && index < matches.Count ? matches[index] : null;
        }

        /// <summary>Every piece the name or mesh picks out, in tree order.</summary>
        private static List<Transform> FindAll(Transform root, string pathOrMesh)
        {
            List<Transform> found = new List<Transform>();
            if (string.IsNullOrEmpty(pathOrMesh)) return found;
            // A path match wins outright and stops the search, so only one node is returned even
            // if names elsewhere also match.
            Transform byPath = root.Find(pathOrMesh);
            if (byPath != null) { found.Add(byPath); return found; }
            // Inactive nodes are searched too, and the root itself is included, so the root can
            // match by its own name or mesh.
            foreach (Transform node in root.GetComponentsInChildren<Transform>(true))
            {
                Mesh mesh = node.GetComponent<MeshFilter>()?.sharedMesh ?? node.GetComponent<SkinnedMeshRenderer>()?.sharedMesh;
                if (node.name == pathOrMesh || (mesh != null && mesh.name == pathOrMesh)) found.Add(node);
            }
            return found;
        }

        private static void ApplyTransform(Transform node, JObject entry)
        {
            Vector3? position = ReadVector(entry["position"]);
            Vector3? rotation = ReadVector(entry["rotation"]);
            Vector3? scale = ReadVector(entry["scale"]);
            if (position != null) node.localPosition = position.Value;
            // Rotation is set as local Euler angles in degrees, so [0, 0, 90] turns the node a
            // quarter turn about its own Z axis.
            if (rotation != null) node.localEulerAngles = rotation.Value;
            if (scale != null) node.localScale = scale.Value;
        }

        /// <summary>Three numbers in a JSON array, in the node's own coordinates.</summary>
        private static Vector3? ReadVector(JToken token)
        {
            JArray values = token as JArray;
            // Fewer than three numbers counts as absent, so the value is left unchanged; extra
            // numbers are ignored.
            if (values == null || values.Count < 3) return null;
            return new Vector3(values[0].Value<float>(), values[1].Value<float>(), values[2].Value<float>());
        }

        /// <summary>Three 0-1 numbers in a JSON array.</summary>
        private static Color? ReadColour(JToken token)
        {
            Vector3? rgb = ReadVector(token);
            // Alpha is always 1, so a tint never changes transparency.
            return rgb == null ? (Color?)null : new Color(rgb.Value.x, rgb.Value.y, rgb.Value.z, 1f);
        }

        private static int FirstRendererLayer(GameObject root)
        {
            Renderer renderer = root.GetComponentInChildren<Renderer>(true);
            return renderer != null ? renderer.gameObject.layer : root.layer;
        }

        private static string Describe(JObject entry) => entry.Value<string>("path") ?? entry.Value<string>("mesh") ?? "?";

        private const string DefaultLayout = """
        {
          "_help": "See VoidDrones/Content/DroneKitbash.cs or NOTES.md. Edit, then type /drones layout in game to reload.",
          "controller": {
            "hide": [],
            "modify": [],
            "parts": []
          },
          "drone": {
            "_comment": "Plane layout: centre (bottom) wing removed, the other two turned horizontal, 6.66 m out (their original distance).",
            "hide": [],
            "modify": [
              {
                "path": "Visuals & Collision - RotationPivot/LimbRotator_Animator/GFX_EncounterObjects_Specialist_HOLLOW_FrostDebuffer/FrostMorph_TurretWing_DESTROYABLE_001",
                "active": false
              },
              {
                "path": "Visuals & Collision - RotationPivot/LimbRotator_Animator/GFX_EncounterObjects_Specialist_HOLLOW_FrostDebuffer/FrostMorph_TurretWing_DESTROYABLE_002",
                "position": [-6.66, 0, -0.21],
                "rotation": [0, 0, 270]
              },
              {
                "path": "Visuals & Collision - RotationPivot/LimbRotator_Animator/GFX_EncounterObjects_Specialist_HOLLOW_FrostDebuffer/FrostMorph_TurretWing_DESTROYABLE_003",
                "position": [6.66, 0, -0.21],
                "rotation": [0, 0, 90]
              }
            ],
            "parts": []
          }
        }

        """;
    }

    /// <summary>Puts a modified node back to how it was found.</summary>
    internal class KitbashState : MonoBehaviour
    {
        public readonly List<Renderer> Hidden = new List<Renderer>();
        public GameObject Holder;
        /// <summary>
        /// The active flag is kept with the transform because a modify entry can switch a node off,
        /// and Restore has to switch it back.
        /// </summary>
        private readonly List<(Transform Node, Vector3 Position, Quaternion Rotation, Vector3 Scale, bool Active)> originals =
            new List<(Transform, Vector3, Quaternion, Vector3, bool)>();

        public void Remember(Transform node)
        {
            // Only the first state seen for a node is kept, so later edits cannot overwrite the
            // true original.
            if (!originals.Exists(o => o.Node == node))
                originals.Add((node, node.localPosition, node.localRotation, node.localScale, node.gameObject.activeSelf));
        }

        public void Restore()
        {
            // Renderers destroyed since hiding are skipped.
            foreach (Renderer renderer in Hidden) if (renderer != null) renderer.enabled = true;
            Hidden.Clear();
            foreach (var original in originals)
            {
                // Nodes destroyed since they were remembered are skipped rather than restored.
                if (original.Node == null) continue;
                original.Node.localPosition = original.Position;
                original.Node.localRotation = original.Rotation;
                original.Node.localScale = original.Scale;
                original.Node.gameObject.SetActive(original.Active);
            }
            originals.Clear();
            // Destroy runs at the end of the frame, so for that frame the old holder can sit next
            // to the new one Apply creates.
            if (Holder != null) { UnityEngine.Object.Destroy(Holder); Holder = null; }
        }
    }
}
