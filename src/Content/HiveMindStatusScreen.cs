/*
 * Builds a status display on the Hive Mind module's tile panel and keeps it current. Half a second
 * after start it places a text quad in one of three spots, each overriding the last: just above
 * the tiles, on small indicator meshes found over the tile top, or on a strip-shaped piece above
 * the tiles. It then adds a black backing and a dark frame as children of that quad. Both mesh
 * scans project each child mesh's bounding-box corners onto the panel's along, up and normal axes
 * and test them against the tile footprint. Every quarter second, LateUpdate rechecks power and
 * camera distance, hides the screen when the module is unpowered, and rewrites the text only while
 * the camera is within 20 units.
 */
using System;
using System.Text;
using CG.Game;
using CG.Ship.Modules;
using CG.Ship.Modules.AutoMechanic;
using CG.Space;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Gameplay.Ship.VoidJump;
using Object = UnityEngine.Object;

namespace VoidDrones.Content;

/// <summary>
/// A live display on the Hive Mind's front: current focus, helm state, current task,
/// and how close the void drive is to its jump. The screen is hidden whenever the module
/// is unpowered, and its text only updates while the camera is near.
///
/// The screen is parented to the tile panel, above the input tiles.
/// </summary>
public class HiveMindStatusScreen : MonoBehaviour
{
    TextScreenRig rig;
    GameObject screen;
    HiveMindCommandMap map;
    CellModule module;
    /// <summary>
    /// Unscaled time at which the next power and distance check runs; starting at zero, the first
    /// check happens on the first LateUpdate after Build.
    /// </summary>
    float nextUpdate;
    /// <summary>
    /// Set only at the end of a successful Build; if the tile panel is never found, this stays
    /// false and LateUpdate does nothing.
    /// </summary>
    bool built;
    /// <summary>
    /// Texture width in pixels; together with the 150-pixel height it fixes the quad's aspect
    /// ratio.
    /// </summary>
    const int ScreenPixels = 1056;

    void Start()
    {
        module = GetComponent<CellModule>();
        // Build runs once, half a second later; if it fails it is not retried.
        Invoke(nameof(Build), 0.5f);
    }

    void Build()
    {
        // The box and axes are treated as panel-local: the scans below compare them with points
        // brought into the panel's space through InverseTransformPoint.
        if (!HiveMindVisuals.TryGetTileFrame(gameObject, out var panel, out var box, out var normal, out var up,
            out var along, out var width, out var height, out var depth))
        {
            Plugin.Log.LogWarning("Hive Mind status screen: tile panel not found");
            return;
        }

        rig = new TextScreenRig("VoidDrones_HiveMindStatus", ScreenPixels, 150, new Color(0.03f, 0.01f, 0.05f, 1f));
        rig.FixedSize(26f, 0f);
        var material = HiveMindVisuals.DisplayOf(gameObject, rig.Texture, "HiveMindStatus");

        // Height follows the texture aspect: with width 1.0 and a configured factor of 0.8,
        // horizontal is 0.8 and vertical is 0.8 × 150 / 1056 ≈ 0.114.
        float horizontal = width * Plugin.HiveMindScreenWidth.Value;
        float vertical = horizontal * 150f / ScreenPixels;

        // By default the screen sits just above the tiles; if indicator meshes stand there,
        // it rests on top of them instead, just in front of their front face.
        float tilePad = vertical * 0.06f;
        // The screen is centred along the panel; its base starts at the tile top plus the
        // configured gap, and its depth is the box centre plus the full depth minus the configured
        // inset.
        float panelAlong = Vector3.Dot(box.center, along);
        float screenBase = Vector3.Dot(box.center, up) + height * 0.5f + Plugin.HiveMindScreenGap.Value;
        float flush = Vector3.Dot(box.center, normal) + depth - Plugin.HiveMindScreenDepth.Value;
        if (FindIndicators(panel, box, normal, up, along, width, height, out float indicatorTop,
                           out float indicatorFront, out string indicatorNames))
        {
            screenBase = indicatorTop + tilePad;
            // Sits 0.004 past the smallest normal coordinate among the indicator meshes, as
            // returned by FindIndicators.
            flush = indicatorFront + 0.004f;
            Plugin.Log.LogInfo($"Hive Mind status screen rests on the indicators ({indicatorNames}): "
                               + $"top {indicatorTop:0.000}, panel {indicatorFront:0.000}");
        }
        // The centre is raised by half the screen height so that screenBase is the screen's bottom
        // edge.
        Vector3 centre = along * panelAlong + up * (screenBase + vertical * 0.5f) + normal * flush;

        // A strip-shaped piece above the tiles, if one exists, takes the screen instead,
        // sized to the strip's width.
        if (FindMountPanel(panel, box, normal, up, along, width, height, out Vector3 mountCentre, out float mountWidth,
                           out float mountFront, out string mountName))
        {
            horizontal = mountWidth;
            vertical = horizontal * 150f / ScreenPixels;
            // Keeps the strip's along and up position but swaps its normal coordinate for the
            // strip's front plus 0.004.
            centre = mountCentre - normal * Vector3.Dot(mountCentre, normal) + normal * (mountFront + 0.004f);
            Plugin.Log.LogInfo($"Hive Mind status screen mounted on {mountName} ({mountWidth:0.00} wide)");
        }

        screen = new GameObject("VoidDrones_HiveMindStatusScreen")
        {
            layer = panel.gameObject.layer
        };
        // Parenting without keeping world pose makes the panel-local centre and axes computed
        // above usable directly.
        screen.transform.SetParent(panel, false);
        screen.transform.localPosition = centre;
        // The quad's forward axis points along -normal, with up as its vertical.
        screen.transform.localRotation = Quaternion.LookRotation(-normal, up);
        screen.transform.localScale = new Vector3(horizontal, vertical, 1f);
        screen.AddComponent<MeshFilter>().sharedMesh = HiveMindVisuals.Quad;
        var renderer = screen.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;

        // A flat black plane behind the text, and a slightly larger dark frame behind that.
        Vector3 local = screen.transform.localPosition;
        // The backings sit 0.0015 and 0.003 behind the text, so the black plane lies between text
        // and frame; each is slightly larger (2%/4%, then 6%/12%). A glow of 0 leaves them unlit
        // by emission.
        Backing("VoidDrones_HiveMindStatusBlack", panel, local - normal * 0.0015f, normal, up,
                horizontal * 1.02f, vertical * 1.04f, Solid(new Color(0f, 0f, 0f, 1f), 0f));
        Backing("VoidDrones_HiveMindStatusFrame", panel, local - normal * 0.003f, normal, up,
                horizontal * 1.06f, vertical * 1.12f, Solid(new Color(0.01f, 0.01f, 0.012f, 1f), 0f));

        // The command map is built only when enabled in config, after the screen's final centre
        // and height are known.
        if (Plugin.HiveMindMap.Value)
        {
            map = new HiveMindCommandMap();
            map.Build(gameObject, panel, box, normal, up, along, width, height, centre, vertical, material);
        }
        built = true;
        Plugin.Log.LogInfo($"Hive Mind status screen: {horizontal:0.00} x {vertical:0.00} (decal space) "
                           + $"above the tiles");
    }

    /// <summary>
    /// Scans the module's child meshes for small pieces over the tile footprint near the
    /// tile top, and reports the highest top and the rearmost face among them.
    /// </summary>
    bool FindIndicators(Transform decal, Bounds box, Vector3 normal, Vector3 up, Vector3 along,
                        float alongSize, float upSize, out float top, out float back, out string names)
    {
        // Sentinel starting values; they stay unchanged and the method returns false if no mesh
        // qualifies.
        top = float.MinValue;
        back = float.MaxValue;
        // Despite its name, this is the tile top: the box centre plus half the tile height.
        float centreUp = Vector3.Dot(box.center, up) + upSize * 0.5f;
        float centreAlong = Vector3.Dot(box.center, along);
        float frontDepth = Vector3.Dot(box.center, normal);
        var found = new System.Collections.Generic.List<string>();
        var seen = new System.Collections.Generic.List<string>();
        // Inactive children are skipped; every enabled child renderer is checked.
        foreach (var filter in GetComponentsInChildren<MeshFilter>(false))
        {
            var renderer = filter.GetComponent<Renderer>();
            // Skips meshless or hidden pieces, the panel and anything under it, and objects whose
            // names start with VoidDrones_, so the screen and its backings never count.
            if (filter.sharedMesh == null || renderer == null || !renderer.enabled
                || filter.transform == decal || filter.transform.IsChildOf(decal)
                || filter.name.StartsWith("VoidDrones_")) continue;
            var bounds = filter.sharedMesh.bounds;
            var min = Vector3.positiveInfinity;
            var max = Vector3.negativeInfinity;
            // Bits 0, 1 and 2 of corner pick the sign on x, y and z; for example, corner 5 gives
            // (+, −, +). Each corner goes mesh-local → world → panel-local, then is projected onto
            // along/up/normal to give x/y/z.
            for (int corner = 0; corner < 8; corner++)
            {
                var local = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                    (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                var inDecal = decal.InverseTransformPoint(filter.transform.TransformPoint(local));
                var coords = new Vector3(Vector3.Dot(inDecal, along), Vector3.Dot(inDecal, up),
                                         Vector3.Dot(inDecal, normal));
                min = Vector3.Min(min, coords);
                max = Vector3.Max(max, coords);
            }
            // True when the piece's span along the panel overlaps the tile width.
            bool overTile = max.x > centreAlong - alongSize * 0.5f && min.x < centreAlong + alongSize * 0.5f;

            var size = max - min;
            // The piece's bottom must lie within half a tile height of the tile top, and its depth
            // range must reach within one tile height of the box centre's normal coordinate.
            bool overIndicators = Mathf.Abs(min.y - centreUp) < upSize * 0.5f && max.z > frontDepth - upSize
                                  && min.z < frontDepth + upSize;
            // This wider window only feeds the log line below; it does not affect the result.
            if (overTile && max.y > centreUp - upSize && min.y < centreUp + upSize * 2f)
                seen.Add($"{filter.name} x {min.x:0.00}..{max.x:0.00} y {min.y:0.000}..{max.y:0.000} "
                         + $"z {min.z:0.000}..{max.z:0.000}");
            if (!overTile) continue;

            // Rejects pieces taller than 0.8 tile heights or wider than 1.2 tile widths, which are
            // too big to count as indicators.
            if (!overIndicators || size.y > upSize * 0.8f || size.x > alongSize * 1.2f) continue;
            found.Add(filter.name);
            top = Mathf.Max(top, max.y);
            back = Mathf.Min(back, min.z);
        }
        names = string.Join(", ", found);
        Plugin.Log.LogInfo($"Hive Mind status screen: tiles top {centreUp:0.000}, front {frontDepth:0.000}; "
                           + $"meshes around the tile top: " + (seen.Count > 0 ? string.Join("; ", seen) : "none"));
        // Returns true once any piece qualifies; top and back then hold the highest top and
        // smallest normal coordinate among those pieces.
        return found.Count > 0;
    }

    /// <summary>
    /// Looks above the tiles for a strip-shaped piece centred on the panel, and picks the
    /// one whose front stands furthest out.
    /// </summary>
    bool FindMountPanel(Transform decal, Bounds box, Vector3 normal, Vector3 up, Vector3 along,
                        float alongSize, float upSize, out Vector3 centre, out float width, out float front,
                        out string name)
    {
        centre = Vector3.zero;
        width = front = 0f;
        // An empty name doubles as the not-found flag checked on return.
        name = "";
        float centreUp = Vector3.Dot(box.center, up) + upSize * 0.5f;
        float centreAlong = Vector3.Dot(box.center, along);

        var candidates = new System.Collections.Generic.List<string>();
        float bestFront = float.MinValue;
        foreach (var filter in GetComponentsInChildren<MeshFilter>(false))
        {
            var renderer = filter.GetComponent<Renderer>();
            if (filter.sharedMesh == null || renderer == null || !renderer.enabled
                || filter.transform == decal || filter.transform.IsChildOf(decal)
                || filter.name.StartsWith("VoidDrones_")) continue;
            var bounds = filter.sharedMesh.bounds;
            var min = Vector3.positiveInfinity;
            var max = Vector3.negativeInfinity;
            for (int corner = 0; corner < 8; corner++)
            {
                var local = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                    (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                var inDecal = decal.InverseTransformPoint(filter.transform.TransformPoint(local));
                var coords = new Vector3(Vector3.Dot(inDecal, along), Vector3.Dot(inDecal, up),
                                         Vector3.Dot(inDecal, normal));
                min = Vector3.Min(min, coords);
                max = Vector3.Max(max, coords);
            }
            var size = max - min;
            var middle = (min + max) * 0.5f;
            // The piece's middle must lie between the tile top and four tile heights above it.
            bool aboveTiles = middle.y > centreUp && middle.y < centreUp + upSize * 4f;
            bool centred = Mathf.Abs(middle.x - centreAlong) < alongSize * 0.25f;
            // With tile width 1.0, a piece 1.2 wide and 0.3 tall whose middle is 0.1 off centre
            // passes: width is between 0.6 and 2.5, and the offset is under 0.25.
            bool stripShaped = size.x > alongSize * 0.6f && size.x < alongSize * 2.5f && size.y < upSize * 6f;
            if (!aboveTiles || !centred || !stripShaped) continue;

            candidates.Add($"{filter.name} w{size.x:0.00} h{size.y:0.00} front {max.z:0.00}");
            // A strict comparison means that on a tie the first piece found is kept.
            if (max.z > bestFront)
            {
                bestFront = max.z;
                width = size.x;
                front = max.z;
                // The centre is rebuilt in panel-local space from its three projections.
                centre = along * middle.x + up * middle.y + normal * middle.z;
                name = filter.name;
            }
        }
        Plugin.Log.LogInfo("Hive Mind status screen mount candidates: "
                           + (candidates.Count > 0 ? string.Join("; ", candidates) : "none"));
        return name.Length > 0;
    }

    void OnDestroy()
    {
        // Both may be null when Build returned early or the map was disabled.
        rig?.Destroy();
        map?.Destroy();
    }

    void Backing(string name, Transform parent, Vector3 localPosition, Vector3 normal, Vector3 up,
                 float width, float height, Material material)
    {
        var backing = new GameObject(name)
        {
            layer = parent.gameObject.layer
        };
        // Placed under the panel in panel-local coordinates first, then moved under the screen
        // with world pose kept. It therefore follows the screen's SetActive and must be called
        // after the screen exists.
        backing.transform.SetParent(screen.transform.parent, false);
        backing.transform.localPosition = localPosition;
        backing.transform.localRotation = Quaternion.LookRotation(-normal, up);
        backing.transform.localScale = new Vector3(width, height, 1f);
        backing.AddComponent<MeshFilter>().sharedMesh = HiveMindVisuals.Quad;
        var renderer = backing.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        backing.transform.SetParent(screen.transform, true);
    }

    static Material Solid(Color colour, float glow)
    {
        // A new material is made for each call; DontUnloadUnusedAsset keeps it from being freed by
        // unused-asset unloading.
        var material = new Material(Shader.Find("HDRP/Unlit"))
        {
            name = "VoidDrones_HiveMindScreenPart",
            hideFlags = HideFlags.DontUnloadUnusedAsset
        };
        material.SetColor("_UnlitColor", colour);
        // Emission is set only for a positive glow; both current callers pass 0.
        if (glow > 0f)
            material.SetColor("_EmissiveColor", colour * glow);
        // A validation failure is only logged, and the material is still returned.
        try
        {
            HDMaterial.ValidateMaterial(material);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Hive Mind screen material not validated: " + e.Message);
        }
        return material;
    }

    void LateUpdate()
    {
        if (!built) return;
        // Animation runs every frame; only the checks below are throttled.
        if (rig.Active) rig.Animate();
        map?.Animate();
        // Uses unscaled time, so the checks still run while the game's time scale is zero.
        if (Time.unscaledTime < nextUpdate) return;
        nextUpdate = Time.unscaledTime + 0.25f;

        var camera = Camera.main;
        // 400 is 20 squared, so "near" means within 20 units of the screen.
        bool near = camera != null && (camera.transform.position - screen.transform.position).sqrMagnitude < 400f;
        bool powered = module != null && module.IsPowered;
        // Deactivating the screen also hides both backings, since they are its children.
        screen.SetActive(powered);
        rig.Active = near & powered;
        map?.Update(powered, near);
        // Returning here also keeps camera from being used when null, since Active needs near, and
        // near needs a camera.
        if (!rig.Active) return;

        // 64 is 8 squared: the hint shows only within 8 units.
        if ((camera.transform.position - screen.transform.position).sqrMagnitude < 64f)
            FirstUseHints.Show(Hint.HiveMind);
        rig.SetText(StatusText());
    }

    string StatusText()
    {
        PlayerControlledShip ship = ClientGame.Current?.PlayerShip;
        var text = new StringBuilder();

        var action = GetComponentInChildren<AutoMechanicAction>(true);
        // Focus is clamped to 0–2 to index FocusNames, and defaults to 0 when the action or its
        // switch is missing.
        int focus = action != null && action.TriSwitch != null ? Mathf.Clamp(action.TriSwitch.Value, 0, 2) : 0;

        var cruise = ship != null ? ship.GetModule<CruiseControlModule>() : null;
        bool flying = cruise != null && cruise.VelocityLocked.Value;

        var voidDrive = ship != null ? ship.GetModule<VoidDriveModule>() : null;
        var jump = ship != null ? ship.GetComponent<VoidJumpSystem>() : null;
        string drive;
        // Checked in order: no drive shows "-", a full charge while the jump system is in
        // VoidJumpExitVectorSet shows READY, then CHARGED, CHARGING with a percentage, or a bare
        // percentage. P0 gives a whole percent, so 0.42 shows as 42.
        if (voidDrive == null)
            drive = "-";
        else if (jump != null && jump.ActiveState is VoidJumpExitVectorSet && voidDrive.IsFullyCharged)
            drive = "<color=#B98CFF>READY</color>";
        else if (voidDrive.IsFullyCharged)
            drive = "CHARGED";
        else if (voidDrive.IsCharging)
            drive = $"CHARGING {voidDrive.JumpCharge:P0}";
        else
            drive = $"{voidDrive.JumpCharge:P0}";

        // Any stored task is ignored unless cruise control has its velocity locked.
        string task = (flying ? HiveMindStatus.Task : "Standby").ToUpperInvariant();
        // A 30-character task becomes its first 25 characters plus an ellipsis, 26 in all.
        if (task.Length > 26)
            task = task.Substring(0, 25) + "…";

        // Builds a title and two rows, focus and helm then task and drive, with pos tags placing
        // labels and values at 16%, 58% and 74% of the line.
        text.Append("<color=#B98CFF><b>VOID HIVE MIND</b></color>\n");
        text.Append("<color=#8A7FA8><size=19>FOCUS</size></color><pos=16%><b>"
                    + AutopilotAssets.FocusNames[focus].ToUpperInvariant() + "</b>");
        text.Append("<pos=58%><color=#8A7FA8><size=19>HELM</size></color><pos=74%>"
                    + (flying ? "<color=#7CFFB0>FLYING</color>" : "<color=#FFB86C>CRUISE OFF</color>") + "\n");
        text.Append("<color=#8A7FA8><size=19>TASK</size></color><pos=16%>" + task);
        text.Append("<pos=58%><color=#8A7FA8><size=19>VOID DRIVE</size></color><pos=74%>" + drive);
        return text.ToString();
    }
}
