using CG;
using UnityEngine;

namespace VoidDrones.Content
{
    /// <summary>
    /// Produces an inactive, persistent copy of a prefab that carries its own container GUID. The source
    /// is briefly deactivated so the copy never wakes up on instantiation.
    /// </summary>
    internal static class PrefabCloner
    {
        public static GameObject Clone(GameObject source, string name, GUIDUnion guid)
        {
            // Deactivating the source first means the copy is created inactive, so its Awake and
            // OnEnable do not run; the source's active state is then put back.
            bool wasActive = source.activeSelf;
            if (wasActive) source.SetActive(false);
            GameObject copy = Object.Instantiate(source);
            if (wasActive) source.SetActive(true);
            copy.name = name;
            Object.DontDestroyOnLoad(copy);
            // Throws if the prefab has no AbstractCloneStarObject.
            copy.GetComponent<AbstractCloneStarObject>().ContainerGuid = guid;
            return copy;
        }
    }
}
