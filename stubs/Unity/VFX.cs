// Stand-in for UnityEngine.VFX (not available here): visual effects keep the property values set on them by name.
using System;
using System.Collections.Generic;

namespace UnityEngine.VFX
{
    public struct VFXExposedProperty
    {
        public string name;
        public Type type;
    }

    public class VisualEffectAsset : Object
    {
        internal readonly List<VFXExposedProperty> exposed = new List<VFXExposedProperty>();

        public void GetExposedProperties(List<VFXExposedProperty> exposedProperties)
        {
            exposedProperties.Clear();
            exposedProperties.AddRange(exposed);
        }
    }

    public class VisualEffect : Behaviour
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public VisualEffectAsset visualEffectAsset { get; set; }

        /// <summary>
        /// A value set under any name makes its Has method true here even if the asset does not
        /// expose it, unlike Unity, which checks only exposed properties.
        /// </summary>
        private bool Has<T>(string name) => values.TryGetValue(name, out var v) ? v is T : visualEffectAsset != null && visualEffectAsset.exposed.Exists(p => p.name == name && p.type == typeof(T));
        private T Get<T>(string name) => values.TryGetValue(name, out var v) && v is T t ? t : default;

        public bool HasGradient(string name) => Has<Gradient>(name);
        public Gradient GetGradient(string name) => Get<Gradient>(name);
        public void SetGradient(string name, Gradient gradient) => values[name] = gradient;
        public bool HasVector4(string name) => Has<Vector4>(name);
        public Vector4 GetVector4(string name) => Get<Vector4>(name);
        public void SetVector4(string name, Vector4 value) => values[name] = value;
        public bool HasVector3(string name) => Has<Vector3>(name);
        public Vector3 GetVector3(string name) => Get<Vector3>(name);
        public void SetVector3(string name, Vector3 value) => values[name] = value;

        public void Play() { }
        public void Stop() { }
    }
}
