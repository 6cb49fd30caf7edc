// Stand-in for the game's assembly (not available here): the CG root namespace.
using System.Collections.Generic;
using Photon.Pun;

namespace CG
{
    /// <summary>An object spawned from the clone-star container; it knows the GUID it was registered under.</summary>
    public class AbstractCloneStarObject : MonoBehaviourPun
    {
        public GUIDUnion ContainerGuid;
        public bool DestroyRequested;
        public bool IsBeingDestroyed;
    }

    public enum ConstructResult { Fine, Invalid }

    /// <summary>Instantiation data travels as key, value pairs; this reads them back.</summary>
    public static class InstantiationDataParser
    {
        public static object[] ToInstantiationData(Dictionary<byte, object> data)
        {
            var flat = new List<object>();
            if (data != null)
                foreach (var pair in data) { flat.Add(pair.Key); flat.Add(pair.Value); }
            return flat.ToArray();
        }

        public static Dictionary<byte, object> ParseInstantiationData(object[] data)
        {
            var parsed = new Dictionary<byte, object>();
            for (int i = 0; data != null && i + 1 < data.Length; i += 2)
                if (data[i] is byte key) parsed[key] = data[i + 1];
            return parsed;
        }
    }
}
