using UnityEngine;

namespace VoidDrones.Content;

/// <summary>Duplicates a prefab under a new name and container GUID, kept across scene loads.</summary>
internal static class PrefabCloner
{
    /// <summary>Duplicates a prefab under a new name; the source is switched off while it is copied, so the copy starts inactive.</summary>
    public static GameObject Clone(GameObject source, string name, GUIDUnion guid)
    {
        bool wasActive = source.activeSelf;
        // Instantiate copies the inactive state, so no Awake or OnEnable runs on the copy before
        // its GUID is replaced.
        if (wasActive) source.SetActive(false);
        GameObject copy = Object.Instantiate(source);
        // Only a source that was active is switched back on.
        if (wasActive) source.SetActive(true);

        copy.name = name;
        Object.DontDestroyOnLoad(copy);

        // The copy gets its own container GUID rather than the original's.
        copy.GetComponent<CG.AbstractCloneStarObject>().ContainerGuid = guid;
        return copy;
    }
}
