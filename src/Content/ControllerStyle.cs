/*
 * Restyles a drone controller core in place and adds models to it. Apply first has
 * AdoptBeamcasterSeat copy the Beamcaster's seat and shell meshes under a new shell child and move
 * the core's chair points, screen, clickers and lever to match. AddCrystals then places crystal
 * models under that shell. After that, Apply walks every renderer and light to hide, paint or tint
 * them. Because of this order, the copied parts are repainted with the core's own, while the
 * crystals are skipped by the Untouched filter. Three pieces of static state live for the whole
 * process: the shard cache per material, the single invisible mask material and the set of core
 * names already logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gameplay.CompositeWeapons;
using HarmonyLib;
using CG.Client.Ship;
using CG.Client.Ship.Hull;
using CG.Client.Ship.Interactions;
using Gameplay;
using ResourceAssets;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace VoidDrones.Content
{
    /// <summary>
    /// Makes the drone controller read as the game's Beamcaster controller: its own machinery is
    /// hidden, the metal is painted silver (or black on the copied shell), glowing parts and lights
    /// take the drone's tint, the Beamcaster's seat replaces the old one and crystals are added.
    /// Cosmetic only.
    /// </summary>
    internal static class ControllerStyle
    {
        /// <summary>
        /// Name of the child that holds every copied Beamcaster part. It also marks a core as done:
        /// AdoptBeamcasterSeat stops when the child is present, and AddCrystals needs it to exist
        /// before it places anything.
        /// </summary>
        private const string ShellName = "VoidDrones_BeamcasterShell";
        /// <summary>The copied MK2 interior, whose back wall material slots are painted black.</summary>
        private const string FrameName = "VoidDrones_GFX_Weapon_Core_S_Ray_Interior_MK2_LOD0";

        /// <summary>Recipe of the Beamcaster the seat and shell are copied from.</summary>
        private const string SeatSourceRecipe = "8c8b749b85d84524b84522731d829bb4";

        /// <summary>
        /// Backing field for Invisible. It is created on first use and then shared by every masked
        /// crystal.
        /// </summary>
        private static Material invisible;

        /// <summary>
        /// Styles one core. It can be called again on the same core: the seat and crystal steps
        /// detect their earlier work and skip it, while the paint and tint pass runs again over the
        /// current materials.
        /// </summary>
        public static void Apply(GameObject core, DroneTypeDef type)
        {
            // The whole restyle is switched off by configuration, and then nothing on the core
            // changes.
            if (!Plugin.ControllerStyle.Value)
            {
                return;
            }

            DronePalette palette = type.Palette;
            // Must run before AddCrystals, because AddCrystals looks for the shell and its copied
            // glass and returns "crystals skipped" without them.
            string seatNotes = AdoptBeamcasterSeat(core);
            seatNotes = seatNotes + ", " + AddCrystals(core, type);
            // Reuses a keeper that is already on the core, so repeated calls add to one record
            // instead of stacking components.
            DroneTintKeeper keeper = core.GetComponent<DroneTintKeeper>() ?? core.AddComponent<DroneTintKeeper>();
            keeper.Tint = palette.StrongTint;

            int glows = 0;
            var hidden = new List<string>();
            int silver = 0;
            int lit = 0;
            string frameSlots = "not found";
            // Includes inactive children, so parts that switch on later are styled too. The shell
            // copies made above are in this list as well.
            foreach (Renderer renderer in core.GetComponentsInChildren<Renderer>(true))
            {
                // Effects keep their own look.
                if (renderer is ParticleSystemRenderer || renderer is TrailRenderer
                    || renderer is LineRenderer || renderer.GetComponent<UnityEngine.VFX.VisualEffect>() != null)
                {
                    continue;
                }

                string path = PathOf(renderer.transform, core.transform);
                // Anything whose path mentions a crystal, screen, diode, magazine or mod rack is
                // left as it is. This covers the crystals just added, whose names contain
                // "Crystal".
                if (ContainsAny(path, Untouched))
                {
                    continue;
                }
                // Only the core's own models count as machinery: their path starts at its
                // GFX_Weapon_Core child. Copies under the shell start with the shell's name and
                // are never hidden here.
                if (InMachinery(path) && !ContainsAny(path, KeepInMachinery))
                {
                    renderer.enabled = false;
                    // Both flags are set, so the model stays hidden even if other code sets
                    // enabled again.
                    renderer.forceRenderingOff = true;
                    hidden.Add(path);
                    continue;
                }

                // The MK2 upgrade is its own renderer, with the black back wall on it.
                bool isMk2Frame = renderer.name == FrameName;
                if (isMk2Frame)
                {
                    // Only recorded for the log line, so the back wall material names in the
                    // configuration can be checked against the real slots.
                    frameSlots = DescribeSlots(renderer);
                }

                // Unity's materials property gives this renderer its own instances, so the
                // painting below does not reach other objects that share the asset.
                foreach (Material material in renderer.materials)
                {
                    if (material == null)
                    {
                        continue;
                    }
                    // Back wall slots of the copied MK2 frame are painted black and skip every
                    // later branch. Silver counts every painted material, black ones included.
                    if (isMk2Frame && !IsGlow(material) && ContainsAny(material.name, BackWallMaterials))
                    {
                        if (MakePaint(material, Black, 0.6f, 0.55f))
                        {
                            silver++;
                        }
                        continue;
                    }
                    if (IsGlow(material) || Glows(material))
                    {
                        // Glow materials are first handed to the keeper, before any branch below
                        // recolours them; its return value is added to the glows count.
                        glows += keeper.AddGlow(material, false);
                    }
                    // The gold floor trim is matched by the name of its shell copy, so it is only
                    // tinted once AdoptBeamcasterSeat has copied it.
                    if (material.name.IndexOf("Paneling", StringComparison.OrdinalIgnoreCase) >= 0
                        || renderer.name == "VoidDrones_GFX_Weapon_Core_S_Ray_Floor_GoldDetail")
                    {
                        // Panelling and the gold floor trim take the tint as paint.
                        MakePaint(material, palette.StrongTint, 1f, 0.8f);
                        lit++;
                    }
                    // Decals, glass and signs keep their colour, only their glow is tinted.
                    else if (!ContainsAny(renderer.name, BlackParts) && ContainsAny(material.name, new[] { "decal", "Glass", "sign" }))
                    {
                        if (Glows(material) && MakeGlow(material, palette.StrongTint, true))
                        {
                            lit++;
                        }
                    }
                    else if (ContainsAny(renderer.name, BlackParts) && !IsGlow(material))
                    {
                        if (MakePaint(material, Black, 0.6f, 0.55f))
                        {
                            silver++;
                        }
                        // Paint it black, but keep what glows glowing in the tint.
                        if (Glows(material))
                        {
                            MakeGlow(material, palette.StrongTint, true);
                            lit++;
                        }
                    }
                    else if (IsGlow(material))
                    {
                        if (MakeGlow(material, palette.StrongTint))
                        {
                            lit++;
                        }
                    }
                    else
                    {
                        // Default branch: any other material turns silver, with its emission left
                        // on, and keeps its glow in the tint when it has one.
                        if (MakeSilver(material, false))
                        {
                            silver++;
                        }
                        if (Glows(material) && MakeGlow(material, palette.StrongTint, true))
                        {
                            lit++;
                        }
                    }
                }
            }

            int colored = 0;
            // Every light outside the magazine, mod rack, defects and diode paths takes the tint
            // at full alpha and is recorded with the keeper.
            foreach (Light light in core.GetComponentsInChildren<Light>(true))
            {
                if (!ContainsAny(PathOf(light.transform, core.transform),
                    new[] { "MagazinePivot", "ModRackPivot", "Defects", "Diode" }))
                {
                    light.color = new Color(palette.StrongTint.r, palette.StrongTint.g, palette.StrongTint.b, 1f);
                    keeper.AddLight(light);
                    colored++;
                }
            }
            // Let the powered light sources pick up the new colours.
            foreach (PoweredLightSource source in core.GetComponentsInChildren<PoweredLightSource>(true))
                source.Initialize();

            // The summary is logged once for each core name for the life of the process. A later
            // core with the same name logs nothing.
            string instance = core.name;
            if (Logged.Add(instance))
            {
                Plugin.Log.LogInfo($"Controller style on {instance}: hid {hidden.Count} machinery renderers, {silver} materials " +
                    $"silver, {lit} glowing {palette.StrongTint}, {colored} lights tinted, {glows} glow colours kept. Seat: {seatNotes}. " +
                    $"MK2 frame (black: {Plugin.BackWallMaterials.Value}): {frameSlots}. Hidden: {string.Join(", ", hidden)}");
            }
        }

        /// <summary>
        /// Replaces the drone core's seat with the Beamcaster's: the old seat models are hidden,
        /// the holder, seat and shell parts are copied at the Beamcaster's own pose under a new
        /// shell, the chair point, seated point, screen, clickers and unseated point are moved to
        /// the Beamcaster's spots, and the deconstruct lever is moved with the seat's click box
        /// trimmed around it.
        /// </summary>
        private static string AdoptBeamcasterSeat(GameObject core)
        {
            // The first failure returns a note instead of throwing, and the core keeps its old
            // seat.
            GameObject source = DroneKitbash.ResolvePrefab(SeatSourceRecipe);
            if (source == null)
                return "Beamcaster core not found";

            var beamModule = core.GetComponent<CompositeWeaponModule>();
            Transform takenChair = beamModule != null && beamModule.TakeoverChair != null
                ? beamModule.TakeoverChair.transform
                : null;
            Transform sourceHolder = FindByName(source.transform, "SeatHolder");
            Transform sourceSeat = sourceHolder != null ? sourceHolder.Find("Seat") : null;
            Transform sourceChair = sourceSeat != null ? FindByPrefix(sourceSeat, "Interactive_Chair") : null;
            if (takenChair == null || sourceSeat == null || sourceChair == null)
            {
                return $"seat not found (controller chair {takenChair != null}, Beamcaster seat {sourceSeat != null}, chair {sourceChair != null})";
            }
            // Checked after the lookups, so a missing source still reports why it failed even on a
            // core that was already done.
            if (core.transform.Find(ShellName) != null)
            {
                return "already applied";
            }

            var notes = new List<string>();
            int hiddenSeat = 0;
            // Starts at the core's layer. Each hidden seat model overwrites it, so the shell ends
            // up on the layer of the last old seat model found.
            int layer = core.layer;
            // Hide model of the old seat
            foreach (MeshRenderer renderer in core.GetComponentsInChildren<MeshRenderer>(true))
            {
                string path = PathOf(renderer.transform, core.transform);
                // Paths that mention a screen are kept visible, and so is anything already under
                // the shell, so the copied seat is not hidden.
                if (ContainsAny(path, new[] { "Seat", "Chair" }) && !ContainsAny(path, new[] { "Screen", ShellName }))
                {
                    layer = renderer.gameObject.layer;
                    renderer.enabled = false;
                    renderer.forceRenderingOff = true;
                    hiddenSeat++;
                }
            }
            notes.Add($"old seat hidden ({hiddenSeat} models)");

            // The shell sits at the core's origin with no rotation. Copies posed relative to the
            // Beamcaster's root therefore land at the same relative spot in the core.
            var shell = new GameObject(ShellName) { layer = layer };
            shell.transform.SetParent(core.transform, false);
            // Only the holder's and seat's own meshes are copied, not their children. The parts in
            // ShellParts are then copied one by one by name; any that are missing are skipped.
            int added = CopyMeshAt(sourceHolder, source.transform, shell.transform)
                + CopyMeshAt(sourceSeat, source.transform, shell.transform);
            foreach (string part in ShellParts)
            {
                Transform node = FindByName(source.transform, part);
                if (node != null)
                {
                    added += CopyMeshAt(node, source.transform, shell.transform);
                }
            }
            notes.Add($"{added} Beamcaster models added");

            // Prefers the first descendant named Interactive_Chair…. It falls back to the takeover
            // chair only when that object carries the same prefix.
            Transform chairPoint = FindByPrefix(core.transform, "Interactive_Chair")
                ?? (takenChair.name.StartsWith("Interactive_Chair") ? takenChair : null);
            if (chairPoint != null)
            {
                MoveToSourcePose(chairPoint, sourceChair, source.transform, core.transform);
                notes.Add("chair point " + chairPoint.name + " moved");
            }

            Transform seatedPoint = FindByName(core.transform, "SeatedPoint");
            Transform sourceSeatedPoint = FindByName(sourceChair, "SeatedPoint");
            if (seatedPoint != null && sourceSeatedPoint != null)
            {
                // A seated point under the chair point has already moved with it, so only a free
                // one gets its own pose.
                if (chairPoint == null || !seatedPoint.IsChildOf(chairPoint))
                {
                    MoveToSourcePose(seatedPoint, sourceSeatedPoint, source.transform, core.transform);
                    notes.Add("seated point moved");
                }
            }
            notes.Add("chair component on " + takenChair.name);

            Transform sourceScreen = FindByName(sourceSeat, "Module_PoweredTargetingScreen");
            Transform ownScreen = FindByName(core.transform, "Module_PoweredTargetingScreen");
            // A core with its own screen has it moved. A core without one gets visual copies of
            // the Beamcaster's screen under the shell instead.
            if (sourceScreen != null && ownScreen != null)
            {
                MoveToSourcePose(ownScreen, sourceScreen, source.transform, core.transform);
                notes.Add("screen moved");
            }
            else if (sourceScreen != null)
            {
                notes.Add($"screen added ({CopyVisuals(sourceScreen, source.transform, shell.transform)} parts)");
            }

            // Every source transform with one of the two prefixes moves the first own transform
            // with the same prefix. When several source parts match, the same own part is moved
            // each time and ends at the last pose.
            foreach (Transform part in source.transform.GetComponentsInChildren<Transform>(true))
            {
                if (part.name.StartsWith("ChairClicker") || part.name.StartsWith("UnseatedPoint"))
                {
                    Transform own = FindByPrefix(core.transform, part.name.StartsWith("ChairClicker") ? "ChairClicker" : "UnseatedPoint");
                    if (own != null)
                    {
                        MoveToSourcePose(own, part, source.transform, core.transform);
                        notes.Add(own.name + " moved");
                    }
                }
            }

            // Move the deconstruct lever to the Beamcaster's spot and keep the seat's own
            // click box from covering it.
            var sourceLever = source.GetComponentInChildren<ModuleDeconstructButton>(true);
            var ownLever = core.GetComponentInChildren<ModuleDeconstructButton>(true);
            if (sourceLever != null && ownLever != null)
            {
                // The lever moves first, so the trim below works from its new world position.
                MoveToSourcePose(ownLever.transform, sourceLever.transform, source.transform, core.transform);
                notes.Add("deconstruct lever " + ownLever.name + " moved");
                Transform clicker = FindByPrefix(core.transform, "ChairClicker");
                if (clicker != null)
                {
                    notes.Add(TrimClickerAround(clicker, ownLever.transform.position));
                }
            }
            else
            {
                notes.Add("deconstruct lever not moved (source " + (sourceLever != null ? "found" : "missing")
                    + ", own " + (ownLever != null ? "found" : "missing") + ")");
            }

            return string.Join(", ", notes);
        }

        /// <summary>Material names of the MK2 frame painted black, from the configuration.</summary>
        private static string[] BackWallMaterials
        {
            get
            {
                // Splits the configured list on commas and trims each name. For example, "Wall,
                // Back ,," gives Wall and Back. An empty setting gives no names, and then no MK2
                // slot is painted black.
                return Plugin.BackWallMaterials.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(name => name.Trim())
                    .Where(name => name.Length > 0)
                    .ToArray();
            }
        }

        /// <summary>Lists a renderer's material slots with their sub-mesh size and centre.</summary>
        private static string DescribeSlots(Renderer renderer)
        {
            // A mesh without a filter still lists its slots, only without the size and centre
            // figures. Bounds are in the mesh's own space.
            Mesh mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            Material[] materials = renderer.sharedMaterials;
            var slots = new List<string>();
            for (int slot = 0; slot < materials.Length; slot++)
            {
                string bounds = mesh != null && slot < mesh.subMeshCount
                    ? $" size {mesh.GetSubMesh(slot).bounds.size:F1} at {mesh.GetSubMesh(slot).bounds.center:F1}"
                    : "";
                slots.Add($"{slot} {(materials[slot] != null ? materials[slot].name : "none")}{bounds}");
            }
            return string.Join("; ", slots);
        }

        /// <summary>
        /// Adds crystals to the shell: three fanned out behind the crown, two lying by the seat
        /// and one above the screen, none placed inside the screen.
        /// </summary>
        private static string AddCrystals(GameObject core, DroneTypeDef type)
        {
            // Needs the shell and its copied glass from AdoptBeamcasterSeat, plus the drone's
            // template. An existing crystal holder means the step has already run.
            Transform shell = core.transform.Find(ShellName);
            Transform glass = shell?.Find("VoidDrones_GFX_Weapon_Core_S_Ray_Glass");
            GameObject template = DroneAssets.TemplateOf(type.Type);
            if (shell == null || glass == null || template == null || shell.Find("VoidDrones_Crystals") != null)
            {
                return "crystals skipped";
            }

            // The drone's own crystal slot, with any crystal meshes the game has as shards.
            Crystal wing = FindCrystal(template);
            if (wing == null)
            {
                return "no crystal slot found on the drone";
            }
            // Returns the cached list for this material when there is one. When no shards exist,
            // each Shard call below falls back to the wing.
            List<Crystal> shards = FindCrystalShards(wing);

            Mesh glassMesh = glass.GetComponent<MeshFilter>().sharedMesh;
            // All placement below works in the core's local space, with the centre of the glass
            // bounds as the reference point.
            Vector3 glassCenter = core.transform.InverseTransformPoint(glass.TransformPoint(glassMesh.bounds.center));
            Transform chair = FindByPrefix(core.transform, "Interactive_Chair");
            // Without a chair, the seat is taken to be 2 units behind the glass.
            Vector3 seatPosition = chair != null ? core.transform.InverseTransformPoint(chair.position) : glassCenter + Vector3.back * 2f;
            Vector3 backward = seatPosition - glassCenter;
            backward.y = 0f;
            // Direction from the glass to the seat, flattened to the floor. A gap under 0.1 units
            // falls back to Vector3.back, since normalising it would be unstable.
            backward = backward.sqrMagnitude > 0.01f ? backward.normalized : Vector3.back;
            // The horizontal direction across the seat, perpendicular to backward. The fan and the
            // lying crystals are offset to either side along it.
            Vector3 across = Vector3.Cross(Vector3.up, backward).normalized;
            Quaternion facing = Quaternion.LookRotation(backward, Vector3.up);

            var holder = new GameObject("VoidDrones_Crystals") { layer = shell.gameObject.layer };
            holder.transform.SetParent(shell, false);
            float size = Plugin.CrystalSize.Value;
            int placed = 0;
            int blocked = 0;

            // No crystal may sit inside the screen.
            Transform screen = FindByName(core.transform, "Module_PoweredTargetingScreen")
                ?? FindByPrefix(shell, "VoidDrones_Screen_On");
            List<Bounds> screenBoxes = ScreenBoxes(core.transform);
            // Local function that shares screenBoxes, holder and the blocked counter. A crystal is
            // refused when its centre is less than half its size from any screen box. For example,
            // with size 1 a centre 0.4 from a box is refused.
            int PlaceClear(Crystal crystal, Vector3 position, Quaternion rotation, float crystalSize)
            {
                foreach (Bounds box in screenBoxes)
                {
                    if (box.SqrDistance(position) < crystalSize * crystalSize * 0.25f)
                    {
                        blocked++;
                        return 0;
                    }
                }
                return Place(holder.transform, crystal, position, rotation, crystalSize);
            }

            // Fan: the outermost one angles inward, the others flare outward.
            Vector3 crownMiddle = glassCenter;
            Transform crown = shell.Find("VoidDrones_GFX_Weapon_Core_S_Ray_Interior_LOD0");
            Mesh crownMesh = crown != null ? crown.GetComponent<MeshFilter>()?.sharedMesh : null;
            if (crownMesh != null)
            {
                // Its most rearward reach, but no more than part of the way to the seat.
                float farthest = 0f;
                // Projects the 8 corners of the crown's bounds onto the backward direction.
                // Farthest starts at 0, so the middle never moves in front of the glass centre.
                Bounds bounds = crownMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                        (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    Vector3 world = core.transform.InverseTransformPoint(crown.TransformPoint(local));
                    farthest = Mathf.Max(farthest, Vector3.Dot(world - glassCenter, backward));
                }
                // Capped at 60% of the distance to the seat. For example, with the seat 2 behind
                // and the crown reaching 1.5, the middle sits at min(1.5, 1.2) = 1.2.
                farthest = Mathf.Min(farthest, Vector3.Dot(seatPosition - glassCenter, backward) * 0.6f);
                crownMiddle = glassCenter + backward * farthest;
            }
            // The three fan crystals sit CrystalDepth beyond the crown middle, at -1.2, 0 and +1.2
            // across, each with its own tilt. Shard indices 0 to 4 cycle through however many
            // shards were found.
            placed += PlaceClear(Shard(shards, 0, wing), crownMiddle + backward * Plugin.CrystalDepth.Value - across * 1.2f + Vector3.up * -0.2f,
                facing * Quaternion.Euler(0f, 0f, -14f), size);
            placed += PlaceClear(Shard(shards, 1, wing), crownMiddle + backward * Plugin.CrystalDepth.Value + Vector3.up * 0.25f,
                facing * Quaternion.Euler(0f, 30f, 4f), size);
            placed += PlaceClear(Shard(shards, 2, wing), crownMiddle + backward * Plugin.CrystalDepth.Value + across * 1.2f + Vector3.up * -0.1f,
                facing * Quaternion.Euler(0f, 60f, 18f), size);

            // Lying crystals beside the seat.
            Vector3 seatFloor = new Vector3(seatPosition.x, -0.28f + size * 0.25f, seatPosition.z);
            placed += PlaceClear(Shard(shards, 3, wing), seatFloor - across * 1.1f,
                facing * Quaternion.Euler(0f, 0f, 20f), size);
            placed += PlaceClear(Shard(shards, 4, wing), seatFloor + across * 1.1f,
                facing * Quaternion.Euler(0f, 0f, -20f), size);

            // A power core above the screen.
            if (screen != null)
            {
                // The power core goes 0.75 above the screen and 0.35 toward the glass. It calls
                // Place directly, so the screen-box check does not apply to it.
                Vector3 lamp = core.transform.InverseTransformPoint(screen.position) + Vector3.up * 0.75f - backward * 0.35f;
                var pod = new GameObject("VoidDrones_PowerCore") { layer = holder.layer };
                pod.transform.SetParent(holder.transform, false);
                pod.transform.localPosition = lamp;
                // Uses the drone's own mesh, with every slot but the crystal masked invisible, at
                // 55% of the crystal size.
                placed += Place(pod.transform, wing, Vector3.zero, Quaternion.Euler(90f, 0f, 0f), size * 0.55f);
            }

            // The note lists the shard mesh names, or says the wing plating is used.
            return $"{placed} crystals added, {blocked} skipped at the screen ({screenBoxes.Count} screen parts) " +
                $"(shards:{(shards.Count > 0 ? string.Join("/", shards.ConvertAll(s => s.Mesh.name)) : "none found, using the wing plating")}; core: slot {wing.Slot} of {wing.Mesh.name})";
        }

        /// <summary>Bounding boxes, in the core's space, of every mesh whose path mentions a screen.</summary>
        private static List<Bounds> ScreenBoxes(Transform core)
        {
            var boxes = new List<Bounds>();
            foreach (MeshFilter filter in core.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter.sharedMesh;
                if (mesh == null || PathOf(filter.transform, core).IndexOf("Screen", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                Bounds bounds = mesh.bounds;
                // Each box is axis-aligned in core space. It starts at the transformed centre and
                // grows to hold all 8 transformed corners, so a rotated mesh gives a box larger
                // than the mesh.
                var box = new Bounds(core.InverseTransformPoint(filter.transform.TransformPoint(bounds.center)), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                        (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    box.Encapsulate(core.InverseTransformPoint(filter.transform.TransformPoint(local)));
                }
                boxes.Add(box);
            }
            return boxes;
        }

        /// <summary>
        /// The first crystal material slot on the drone's meshes (LOD1 and LOD2 skipped), with
        /// every other slot masked off by the invisible material. Null when there is none.
        /// </summary>
        private static Crystal FindCrystal(GameObject drone)
        {
            foreach (Renderer renderer in drone.GetComponentsInChildren<Renderer>(true))
            {
                Mesh mesh = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                // LOD1 and LOD2 meshes are skipped, so only the most detailed mesh supplies the
                // slot.
                if (mesh == null || mesh.name.Contains("LOD1") || mesh.name.Contains("LOD2"))
                {
                    continue;
                }
                Material[] materials = renderer.sharedMaterials;
                // Slots past the mesh's sub-mesh count are ignored, because GetSubMesh needs a
                // valid index.
                for (int slot = 0; slot < materials.Length && slot < mesh.subMeshCount; slot++)
                {
                    if (materials[slot] == null || materials[slot].name.IndexOf("Crystal", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    var materialsFor = new Material[materials.Length];
                    for (int m = 0; m < materialsFor.Length; m++)
                    {
                        materialsFor[m] = m == slot ? materials[slot] : Invisible;
                    }
                    // Bounds come from the crystal sub-mesh alone, so Place centres and sizes only
                    // the visible crystal part.
                    return new Crystal { Mesh = mesh, Materials = materialsFor, Slot = slot, Bounds = mesh.GetSubMesh(slot).bounds };
                }
            }
            return null;
        }

        /// <summary>Scatters crystals (a mesh chosen round robin plus position, rotation and size)
        /// over a holder, all in one material.</summary>
        internal static int PlaceCrystals(Transform parent, Material material, IList<(Vector3 position, Quaternion rotation, float size)> spots)
        {
            // Wraps the material as a one-slot wing, which shares the per-material cache with
            // AddCrystals.
            List<Crystal> shards = FindCrystalShards(new Crystal { Materials = new[] { material }, Slot = 0 });
            if (shards.Count == 0)
            {
                return 0;
            }
            int added = 0;
            for (int i = 0; i < spots.Count; i++)
            {
                // Meshes are reused round robin. For example, with 7 spots and 5 shards, spots 5
                // and 6 use shards 0 and 1.
                added += Place(parent, shards[i % shards.Count], spots[i].position, spots[i].rotation, spots[i].size);
            }
            return added;
        }

        /// <summary>The crystal material a core type uses.</summary>
        internal static Material CrystalMaterialOf(DroneType type)
        {
            GameObject template = DroneAssets.TemplateOf(type);
            Crystal crystal = template != null ? FindCrystal(template) : null;
            // Null when there is no template or no crystal slot on it.
            return crystal != null ? crystal.Materials[crystal.Slot] : null;
        }

        private static Crystal Shard(List<Crystal> shards, int index, Crystal fallback)
        {
            // For example, index 4 with 2 shards picks shard 0.
            return shards.Count > 0 ? shards[index % shards.Count] : fallback;
        }

        /// <summary>
        /// Shared by every call for the life of the process. An empty result is cached too, so the
        /// search runs once per material.
        /// </summary>
        private static readonly Dictionary<Material, List<Crystal>> ShardCache = new Dictionary<Material, List<Crystal>>();

        /// <summary>
        /// Up to five crystal meshes from the resources whose names in the resource guid table
        /// mention a crystal, all drawn in the wing's crystal material. Cached per material.
        /// </summary>
        private static List<Crystal> FindCrystalShards(Crystal wing)
        {
            // Requires a real slot index on the wing. The shards made below carry -1 and are never
            // passed back in here.
            Material material = wing.Materials[wing.Slot];
            if (ShardCache.TryGetValue(material, out List<Crystal> cached))
                return cached;

            var found = new List<Crystal>();
            var candidates = new List<string>();
            try
            {
                // Reads the private guidTable field of the game's resource paths through Harmony's
                // Traverse. Its string values are treated as resource paths for Resources.Load.
                var table = Traverse.Create(ResourcePaths.Instance).Field("guidTable").GetValue() as
                    System.Collections.IDictionary;
                var seen = new HashSet<Mesh>();
                foreach (object value in table?.Values ?? new object[0])
                {
                    string name = value as string;
                    if (string.IsNullOrEmpty(name) || name.IndexOf("crystal", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    candidates.Add(name);
                    GameObject prefab = Resources.Load<GameObject>(name);
                    if (prefab == null)
                    {
                        continue;
                    }
                    foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
                    {
                        Mesh mesh = filter.sharedMesh;
                        // A mesh counts as a shard only if it has "Crystal" in its name, at most
                        // 6000 vertices, no LOD1 or LOD2 tag, and has not been seen before.
                        if (mesh == null || seen.Contains(mesh) || mesh.vertexCount > 6000
                            || mesh.name.IndexOf("Crystal", StringComparison.OrdinalIgnoreCase) < 0
                            || mesh.name.Contains("LOD1") || mesh.name.Contains("LOD2"))
                        {
                            continue;
                        }
                        seen.Add(mesh);
                        // Every sub-mesh is drawn in the one crystal material. Slot -1 marks that
                        // no slot is singled out.
                        var materials = new Material[Mathf.Max(1, mesh.subMeshCount)];
                        for (int m = 0; m < materials.Length; m++)
                        {
                            materials[m] = material;
                        }
                        found.Add(new Crystal { Mesh = mesh, Materials = materials, Slot = -1, Bounds = mesh.bounds });
                        if (found.Count >= 5)
                        {
                            break;
                        }
                    }
                    if (found.Count >= 5)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // A failed search still keeps and caches any shards found before the error.
                Plugin.Log.LogWarning($"Crystal shard search failed: {e.Message}");
            }
            Plugin.Log.LogInfo($"Crystal shards: {found.Count} found ({string.Join(", ", found.ConvertAll(s => s.Mesh.name))}) " +
                $"from {candidates.Count} 'crystal' resources: {string.Join(", ", candidates.GetRange(0, Mathf.Min(20, candidates.Count)))}");
            ShardCache[material] = found;
            return found;
        }

        private static int Place(Transform parent, Crystal crystal, Vector3 position, Quaternion rotation, float size)
        {
            var holder = new GameObject("VoidDrones_Crystal") { layer = parent.gameObject.layer };
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = position;
            holder.transform.localRotation = rotation;
            // Scales the model so its bounds diagonal equals size. The 0.01 floor avoids dividing
            // by zero on a flat or empty mesh.
            float scale = size / Mathf.Max(0.01f, crystal.Bounds.size.magnitude);
            var model = new GameObject("VoidDrones_CrystalModel") { layer = holder.layer };
            model.transform.SetParent(holder.transform, false);
            model.transform.localScale = Vector3.one * scale;
            // Offsets the model so its bounds centre sits on the holder's origin. For example,
            // with a diagonal of 2, size 0.5 and centre (0,1,0), the scale is 0.25 and the offset
            // is (0,-0.25,0).
            model.transform.localPosition = -crystal.Bounds.center * scale;
            model.AddComponent<MeshFilter>().sharedMesh = crystal.Mesh;
            Renderer renderer = model.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = crystal.Materials;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return 1;
        }

        /// <summary>A fully transparent HDRP material, for masking a slot off a shared mesh.</summary>
        private static Material Invisible
        {
            get
            {
                if (invisible != null)
                {
                    return invisible;
                }
                // Created once and flagged so that unloading unused assets leaves it in place.
                invisible = new Material(Shader.Find("HDRP/Unlit")) { name = "VoidDrones_Invisible", hideFlags = HideFlags.DontUnloadUnusedAsset };
                invisible.SetColor("_UnlitColor", new Color(0f, 0f, 0f, 0f));
                // A zero alpha with alpha clipping at 0.5 discards every pixel of the slots it
                // covers.
                invisible.SetFloat("_AlphaCutoffEnable", 1f);
                invisible.SetFloat("_AlphaCutoff", 0.5f);
                invisible.EnableKeyword("_ALPHATEST_ON");
                try
                {
                    // Lets HDRP set up the shader keywords for these settings. If that throws, the
                    // warning is logged and the material is still returned.
                    HDMaterial.ValidateMaterial(invisible);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Invisible material not validated: {e.Message}");
                }
                return invisible;
            }
        }

        /// <summary>
        /// Copies a node's own mesh under the parent, at the pose the node has relative to the
        /// source root. Returns 1 when copied, 0 when the node has no mesh.
        /// </summary>
        private static int CopyMeshAt(Transform node, Transform sourceRoot, Transform parent)
        {
            var renderer = node != null ? node.GetComponent<MeshRenderer>() : null;
            var mesh = node != null ? node.GetComponent<MeshFilter>()?.sharedMesh : null;
            if (renderer == null || mesh == null)
            {
                return 0;
            }
            // The "VoidDrones_" prefix is what the BlackParts and FrameName names match in Apply.
            var copy = new GameObject("VoidDrones_" + node.name) { layer = parent.gameObject.layer };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = sourceRoot.InverseTransformPoint(node.position);
            copy.transform.localRotation = Quaternion.Inverse(sourceRoot.rotation) * node.rotation;
            // World scale of the source node becomes the local scale of the copy.
            copy.transform.localScale = node.lossyScale;
            copy.AddComponent<MeshFilter>().sharedMesh = mesh;
            copy.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            return 1;
        }

        /// <summary>
        /// Trims the seat's tap collider so the lever is free: each BoxCollider under the clicker
        /// that holds the lever's position (with a small margin) is cut back on the side that
        /// keeps the most of it, along any axis, as long as at least a fifth remains.
        /// </summary>
        private static string TrimClickerAround(Transform clicker, Vector3 leverWorld)
        {
            var notes = new List<string>();
            foreach (BoxCollider box in clicker.GetComponentsInChildren<BoxCollider>(true))
            {
                Vector3 lossy = box.transform.lossyScale;
                Vector3 lever = box.transform.InverseTransformPoint(leverWorld);
                Vector3 min = box.center - box.size * 0.5f;
                Vector3 max = box.center + box.size * 0.5f;
                // A margin of 0.12 world units, turned into the box's local units for each axis.
                // For example, a world scale of 2 on x gives 0.06 local.
                Vector3 margin = new Vector3(0.12f / Mathf.Max(1e-4f, Mathf.Abs(lossy.x)),
                    0.12f / Mathf.Max(1e-4f, Mathf.Abs(lossy.y)), 0.12f / Mathf.Max(1e-4f, Mathf.Abs(lossy.z)));
                bool inside = true;
                for (int axis = 0; axis < 3; axis++)
                {
                    inside &= lever[axis] > min[axis] - margin[axis] && lever[axis] < max[axis] + margin[axis];
                }
                if (!inside)
                {
                    continue;
                }
                float best = -1f;
                var bestMin = min;
                var bestMax = max;
                // Tries both cuts on every axis: keeping the part below the lever, or the part
                // above it. Each kept part must be longer than 20% of the box on that axis. Only
                // the single largest piece is kept, so the box is cut on one axis only.
                for (int axis = 0; axis < 3; axis++)
                {
                    float extent = max[axis] - min[axis];
                    float belowRemain = lever[axis] - margin[axis] - min[axis];
                    float aboveRemain = max[axis] - (lever[axis] + margin[axis]);
                    // For example, a box from -1 to 1 with the lever at 0.5 and margin 0.1 keeps
                    // 1.4 below and 0.4 above. Since 0.4 is not over the 20% limit of 0.4, the
                    // maximum becomes 0.4.
                    if (belowRemain > best && belowRemain > extent * 0.2f)
                    {
                        best = belowRemain;
                        bestMin = min;
                        bestMax = max;
                        bestMax[axis] = lever[axis] - margin[axis];
                    }
                    if (aboveRemain > best && aboveRemain > extent * 0.2f)
                    {
                        best = aboveRemain;
                        bestMin = min;
                        bestMax = max;
                        bestMin[axis] = lever[axis] + margin[axis];
                    }
                }
                if (best < 0f)
                {
                    notes.Add($"{box.name} not trimmed (lever too central)");
                    continue;
                }
                Vector3 original = box.size;
                box.center = (bestMin + bestMax) * 0.5f;
                box.size = bestMax - bestMin;
                notes.Add($"{box.name} click box {original:F2} -> {box.size:F2}");
            }
            return notes.Count > 0 ? string.Join(", ", notes) : "seat click box clear of the deconstruct lever";
        }

        /// <summary>Puts one of our parts at the same pose relative to our own root as the
        /// corresponding original part has relative to its root.</summary>
        private static void MoveToSourcePose(Transform own, Transform source, Transform sourceRoot, Transform ownRoot)
        {
            // The pose is read relative to the source root before reparenting, so it does not
            // depend on where the source root sits in the world.
            Vector3 localPosition = sourceRoot.InverseTransformPoint(source.position);
            Quaternion localRotation = Quaternion.Inverse(sourceRoot.rotation) * source.rotation;
            // The part becomes a direct child of the core's root, leaving its old parent. The
            // local pose set next replaces the world pose kept by the reparent.
            own.SetParent(ownRoot, true);
            own.localPosition = localPosition;
            own.localRotation = localRotation;
        }

        /// <summary>
        /// Copies every active mesh under a source part, each at the same spot relative to our
        /// parent as it has relative to the source parent.
        /// </summary>
        private static int CopyVisuals(Transform part, Transform sourceParent, Transform ownParent)
        {
            int copied = 0;
            // Passing false skips inactive renderers. The part's own renderer is included.
            foreach (MeshRenderer renderer in part.GetComponentsInChildren<MeshRenderer>(false))
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                Mesh mesh = filter?.sharedMesh;
                if (mesh == null)
                {
                    continue;
                }
                var copy = new GameObject("VoidDrones_" + renderer.name) { layer = ownParent.gameObject.layer };
                copy.transform.SetParent(ownParent, false);
                copy.transform.localPosition = sourceParent.InverseTransformPoint(renderer.transform.position);
                copy.transform.localRotation = Quaternion.Inverse(sourceParent.rotation) * renderer.transform.rotation;
                copy.transform.localScale = renderer.transform.lossyScale;
                copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                copy.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                copied++;
            }
            return copied;
        }

        private static Transform FindByPrefix(Transform root, string prefix)
        {
            // Searches depth first from the root itself, case-sensitively, and returns the first
            // name that starts with the prefix.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.StartsWith(prefix))
                {
                    return t;
                }
            }
            return null;
        }

        private static Transform FindByName(Transform root, string name)
        {
            // Exact, case-sensitive match on the first transform found depth first, the root
            // itself included.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name)
                {
                    return t;
                }
            }
            return null;
        }

        private static bool InMachinery(string path)
        {
            // Paths are relative to the core, so this matches the core's own GFX_Weapon_Core model
            // and everything under it.
            return path.StartsWith("GFX_Weapon_Core", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Judged by material name only. Glows below checks the actual emissive colour instead.
        /// </summary>
        private static bool IsGlow(Material material)
        {
            string name = material.name;
            return name.IndexOf("Emissive", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Glow", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Lamp", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Silver at full metallic and 0.85 smoothness, passing killGlow through.
        /// </summary>
        public static bool MakeSilver(Material material, bool killGlow)
        {
            return MakePaint(material, Silver, 1f, 0.85f, killGlow);
        }

        /// <summary>
        /// Paints a material in a flat colour with the given metallic and smoothness. Materials
        /// without a metallic property are only painted when they use a carryable shader and
        /// are not lamps, emissives, decals, diodes or glass.
        /// </summary>
        public static bool MakePaint(Material material, Color colour, float metallic, float smoothness, bool killGlow = false, bool keepGrain = false)
        {
            if (material == null)
            {
                return false;
            }
            // Materials without a metallic property keep their alpha and texture, and only change
            // colour and smoothness.
            if (!material.HasProperty("_Metallic"))
            {
                if (!material.shader.name.Contains("Carryable") || !material.HasProperty("_BaseColor")
                    || ContainsAny(material.name, new[] { "Lamp", "Emissive", "decal", "Diode", "Glass" }))
                {
                    return false;
                }
                Color baseColor = material.GetColor("_BaseColor");
                material.SetColor("_BaseColor", new Color(colour.r, colour.g, colour.b, baseColor.a));
                if (material.HasProperty("_Smoothness"))
                {
                    material.SetFloat("_Smoothness", smoothness);
                }
                return true;
            }
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", colour);
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", colour);
            }
            // Unless keepGrain is set, the albedo texture is cleared so the flat colour is not
            // tinted by it.
            if (!keepGrain && material.HasProperty("_BaseColorMap"))
            {
                // Clears the albedo texture so the flat colour is not tinted by it; keepGrain
                // keeps it, so its grain shows under the colour.
                material.SetTexture("_BaseColorMap", null);
            }
            if (killGlow && material.HasProperty("_EmissiveColor")
                && material.name.IndexOf("Diode", StringComparison.OrdinalIgnoreCase) < 0)
            {
                material.SetColor("_EmissiveColor", Color.black);
                if (material.HasProperty("_EmissiveColorMap"))
                {
                    material.SetTexture("_EmissiveColorMap", null);
                }
            }
            material.SetFloat("_Metallic", metallic);
            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", smoothness);
            }
            // Remap ranges are pinned to the target values. Otherwise a mask texture could still
            // spread them: metallic becomes a single value, and smoothness is kept within ±0.05,
            // so 0.85 gives 0.8 to 0.9.
            if (material.HasProperty("_MetallicRemapMin"))
            {
                material.SetFloat("_MetallicRemapMin", metallic);
                material.SetFloat("_MetallicRemapMax", metallic);
            }
            if (material.HasProperty("_SmoothnessRemapMin"))
            {
                material.SetFloat("_SmoothnessRemapMin", smoothness - 0.05f);
                material.SetFloat("_SmoothnessRemapMax", smoothness + 0.05f);
            }
            return true;
        }

        private static bool Glows(Material material)
        {
            // Counts as glowing when any emissive channel is above 0.01.
            return material.HasProperty("_EmissiveColor")
                && material.GetColor("_EmissiveColor").maxColorComponent > 0.01f;
        }

        /// <summary>
        /// Recolours a material's glow, keeping at least its current intensity. With
        /// <paramref name="emissionOnly"/> only the emissive colour changes.
        /// </summary>
        public static bool MakeGlow(Material material, Color colour, bool emissionOnly = false)
        {
            bool changed = false;
            if (emissionOnly && material.HasProperty("_EmissiveColor"))
            {
                // Keeps the brightness at 1 or more. For example, an emissive maximum of 4 gives
                // colour × 4, while 0.5 gives colour × 1.
                float strength = Mathf.Max(1f, material.GetColor("_EmissiveColor").maxColorComponent);
                material.SetColor("_EmissiveColor", colour * strength);
                return true;
            }
            // With emissionOnly set but no _EmissiveColor, execution reaches here and does the
            // full recolour.
            if (material.HasProperty("_EmissiveColor"))
            {
                Color emissive = material.GetColor("_EmissiveColor");
                float strength = Mathf.Max(1f, emissive.maxColorComponent);
                material.SetColor("_EmissiveColor", colour * strength);
                changed = true;
            }
            if (material.HasProperty("_EmissiveColorLDR"))
            {
                material.SetColor("_EmissiveColorLDR", colour);
                changed = true;
            }
            foreach (string property in new[] { "_UnlitColor", "_BaseColor", "_Color" })
            {
                if (material.HasProperty(property))
                {
                    Color current = material.GetColor(property);
                    // Keeps each colour's alpha and, when it is above 1, its current brightness.
                    material.SetColor(property, new Color(colour.r, colour.g, colour.b, current.a) * Mathf.Max(1f, current.maxColorComponent));
                    changed = true;
                }
            }
            return changed;
        }

        private static bool ContainsAny(string text, string[] parts)
        {
            foreach (string part in parts)
            {
                // Case-insensitive substring test. It returns false when there are no parts.
                if (text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static string PathOf(Transform t, Transform root)
        {
            var names = new List<string>();
            // Collects names from the transform up to, but not including, the root. The root
            // itself gives an empty path.
            for (; t != null && t != root; t = t.parent)
            {
                names.Add(t.name);
            }
            names.Reverse();
            return string.Join("/", names);
        }

        private static readonly HashSet<string> Logged = new HashSet<string>();
        /// <summary>
        /// Path fragments that Apply leaves untouched, matched case-insensitively.
        /// </summary>
        private static readonly string[] Untouched = new[]
        {
            "MagazinePivot", "ModRackPivot", "Defects", "Diode", "Screen", "EmpoweredWeapon", "ClassAbility", "Crystal",
        };
        /// <summary>
        /// Machinery paths containing these fragments stay visible.
        /// </summary>
        private static readonly string[] KeepInMachinery = new[] { "Screen" };
        /// <summary>
        /// Source node names copied into the shell by exact name.
        /// </summary>
        private static readonly string[] ShellParts = new[]
        {
            "RotaterY", "RotaterY-Detail", "GFX_Weapon_Core_S_Ray_Glass", "GFX_Weapon_Core_S_Ray_Interior_LOD0",
            "GFX_Weapon_Core_S_Ray_Interior_MK2_LOD0", "GFX_Weapon_Core_S_Ray_Floor_GoldDetail",
        };
        /// <summary>
        /// Names of shell copies, matched as substrings, whose non-glowing materials Apply paints
        /// black.
        /// </summary>
        private static readonly string[] BlackParts = new[]
        {
            "VoidDrones_SeatHolder", "VoidDrones_Seat", "VoidDrones_RotaterY", "VoidDrones_GFX_Weapon_Core_S_Ray_Glass",
            "VoidDrones_GFX_Weapon_Core_S_Ray_Interior_LOD0",
        };
        /// <summary>
        /// Light grey-blue metal for MakeSilver.
        /// </summary>
        public static readonly Color Silver = new Color(0.8f, 0.82f, 0.86f, 1f);
        /// <summary>
        /// Near black used for the shell and the MK2 back wall.
        /// </summary>
        public static readonly Color Black = new Color(0.04f, 0.04f, 0.05f, 1f);

        /// <summary>A crystal mesh with the materials to draw it, its slot and its bounds.</summary>
        private sealed class Crystal
        {
            public Mesh Mesh;
            /// <summary>Per slot for the crystal placement, all the crystal material for stand-ins.</summary>
            public Material[] Materials;
            /// <summary>
            /// The crystal slot on a drone's mesh, or -1 when every slot uses the crystal material.
            /// </summary>
            public int Slot;
            /// <summary>
            /// Bounds of the crystal slot's sub-mesh, or of the whole mesh for shards. Place uses
            /// them to centre and scale the model.
            /// </summary>
            public Bounds Bounds;
        }
    }
}
