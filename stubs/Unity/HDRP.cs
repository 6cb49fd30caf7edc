// Stand-in for UnityEngine.Rendering and the HD render pipeline (not available here): volumes and their settings as plain holders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum CullMode { Off, Front, Back }

    public class VolumeParameter<T>
    {
        public VolumeParameter(T value = default, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public T value { get; set; }
        public bool overrideState { get; set; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    /// <summary>
    /// The min and max are dropped, so any value is kept as set; Unity's ClampedFloatParameter
    /// clamps its value into that range.
    /// </summary>
    public class ClampedFloatParameter : VolumeParameter<float> { public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { } }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// The overrides flag is ignored, and a second component of the same type is simply added.
        /// Unity's Add sets every parameter's override when the flag is true, and throws when the
        /// profile already has that component type.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var component = ScriptableObject.CreateInstance<T>();
            components.Add(component);
            return component;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }

        public bool Has<T>() where T : VolumeComponent => components.OfType<T>().Any();
    }

    public class Volume : MonoBehaviour
    {
        private VolumeProfile profileInstance;
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;

        /// <summary>The volume's own profile: a copy of the shared one made on first read, as Unity does.</summary>
        public VolumeProfile profile
        {
            // With no shared profile this gives null; Unity instead creates a new empty profile
            // for the volume.
            get => profileInstance ?? (profileInstance = sharedProfile != null ? Object.Instantiate(sharedProfile) : null);
            set => profileInstance = value;
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum ExposureMode { Fixed, Automatic, UsePhysicalCamera, AutomaticHistogram, CurveMapping }
    public enum FrameSettingsField { None = -1 }

    public class ExposureModeParameter : VolumeParameter<ExposureMode> { public ExposureModeParameter(ExposureMode value, bool overrideState = false) : base(value, overrideState) { } }

    public sealed class Exposure : VolumeComponent
    {
        public ExposureModeParameter mode = new ExposureModeParameter(ExposureMode.Fixed);
        public FloatParameter fixedExposure = new FloatParameter(0f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
        public ClampedFloatParameter roundness = new ClampedFloatParameter(1f, 0f, 1f);
        public ColorParameter color = new ColorParameter(Color.black);
    }

    public sealed class LensDistortion : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, -1f, 1f);
        public ClampedFloatParameter scale = new ClampedFloatParameter(1f, 0.01f, 5f);
    }

    public sealed class FilmGrain : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    /// <summary>128 flags indexed by a FrameSettingsField number.</summary>
    public struct BitArray128
    {
        private ulong low, high;

        public bool this[uint index]
        {
            get => index < 64 ? (low & (1UL << (int)index)) != 0 : (high & (1UL << (int)(index - 64))) != 0;
            set
            {
                if (index < 64) low = value ? low | (1UL << (int)index) : low & ~(1UL << (int)index);
                else high = value ? high | (1UL << (int)(index - 64)) : high & ~(1UL << (int)(index - 64));
            }
        }
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public struct FrameSettings
    {
        private BitArray128 bitDatas;
        public void SetEnabled(FrameSettingsField field, bool value) => bitDatas[(uint)field] = value;
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode { Sky, Color, None }

        public ClearColorMode clearColorMode = ClearColorMode.Sky;
        public Color backgroundColorHDR = new Color(0.025f, 0.07f, 0.19f, 0f);
        public LayerMask volumeLayerMask = 1;
        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
    }

    public enum HDLightTypeAndShape { Point, BoxSpot, PyramidSpot, ConeSpot, Directional, RectangleArea, TubeArea, DiscArea }

    /// <summary>HDRP's settings beside a Light; colour, intensity and range are the light's own.</summary>
    [RequireComponent(typeof(Light))]
    public class HDAdditionalLightData : MonoBehaviour
    {
        private Light Light => GetComponent<Light>();
        public Color color { get => Light.color; set => Light.color = value; }
        public float intensity { get => Light.intensity; set => Light.intensity = value; }
        public float range { get => Light.range; set => Light.range = value; }
    }

    public static class GameObjectExtension
    {
        /// <summary>Adds a Light of the type with its HDRP data.</summary>
        public static HDAdditionalLightData AddHDLight(this GameObject gameObject, HDLightTypeAndShape lightTypeAndShape)
        {
            var data = gameObject.AddComponent<HDAdditionalLightData>();
            gameObject.GetComponent<Light>().type = lightTypeAndShape == HDLightTypeAndShape.Point ? LightType.Point
                : lightTypeAndShape == HDLightTypeAndShape.Directional ? LightType.Directional : LightType.Spot;
            return data;
        }
    }

    public static class HDMaterial
    {
        /// <summary>HDRP sets a material's keywords from its properties; here there is nothing to set up.</summary>
        public static bool ValidateMaterial(Material material) => material != null;
    }
}
