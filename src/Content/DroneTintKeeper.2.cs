using System.Collections.Generic;
using UnityEngine;

namespace VoidDrones.Content;

/// <summary>
/// Keeps a drone's lights and glow materials in its team's colour. It runs late
/// (execution order 31000) so it goes after the behaviours that rewrite those colours,
/// and each glow keeps its own brightness under the tint.
/// </summary>
[DefaultExecutionOrder(31000)]
public class DroneTintKeeper : MonoBehaviour
{
    public Color Tint = Color.white;
    public float Brightness = 1f;

    private readonly List<Light> lights = new List<Light>();
    /// <summary>
    /// Stored as a (material, property id) pair, so one material can appear more than once, once
    /// for each glow property.
    /// </summary>
    private readonly List<(Material material, int id)> glows = new List<(Material, int)>();
    /// <summary>The colour last written to each glow property and the brightness it was written with.</summary>
    private readonly Dictionary<(Material, int), (Color written, float strength)> lastWritten = new Dictionary<(Material, int), (Color, float)>();

    /// <summary>A light to tint.</summary>
    public void AddLight(Light light)
    {
        lights.Add(light);
    }

    /// <summary>A material whose glow colour properties get tinted. Returns how many glow properties were added.</summary>
    public int AddGlow(Material material, bool includeDark = false)
    {
        int added = 0;
        Shader shader = material.shader;
        for (int i = 0; i < shader.GetPropertyCount(); i++)
        {
            if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color ||
                !IsGlowProperty(shader.GetPropertyName(i)))
            {
                continue;
            }
            int nameId = shader.GetPropertyNameId(i);
            // Properties that are dark now are left alone, unless the caller asks for them.
            if (!includeDark && material.GetColor(nameId).maxColorComponent <= 0.01f)
            {
                continue;
            }
            glows.Add((material, nameId));
            added++;
        }
        return added;
    }

    /// <summary>Glow properties only: tinting every colour property (shadow, specular,
    /// albedo, fresnel) would light up the whole body.</summary>
    private static bool IsGlowProperty(string name)
    {
        string n = name.ToLowerInvariant();
        // The exclusions are checked first, so a name like "_ShadowTint" is rejected even though
        // it contains "tint".
        if (n.Contains("specular") || n.Contains("shadow") || n.Contains("albedo") || n.Contains("fresnel"))
        {
            return false;
        }
        return n.Contains("emiss") || n.Contains("glow") || n.Contains("diode") || n.Contains("tint") || n == "_color" || n == "_unlitcolor";
    }

    private void LateUpdate()
    {
        foreach (Light light in lights)
        {
            if (light != null)
            {
                // Lights take the tint times Brightness, with alpha forced to 1.
                light.color = new Color(Tint.r * Brightness, Tint.g * Brightness, Tint.b * Brightness, 1f);
            }
        }
        foreach ((Material material, int id) in glows)
        {
            if (material == null)
            {
                continue;
            }
            Color current = material.GetColor(id);
            // The strongest channel is kept as the glow's brightness, so each glow keeps its own
            // intensity. A tint of (1,0.5,0) over (0,0,4) gives (4,2,0).
            float strength = current.maxColorComponent;
            if (lastWritten.TryGetValue((material, id), out var last) && last.written == current)
            {
                strength = last.strength;
            }
            // Glows at or near zero are left alone, because scaling by zero would lock them dark.
            if (strength > 0.0001f)
            {
                Color next = new Color(Tint.r * strength, Tint.g * strength, Tint.b * strength, current.a);
                material.SetColor(id, next);
                lastWritten[(material, id)] = (next, strength);
            }
        }
    }
}
