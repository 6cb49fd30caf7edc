// Stand-in for the Opsive shared character framework (not available here): only the members this plug-in uses.
using UnityEngine;

namespace Opsive.Shared.Input
{
    /// <summary>The player's input source; GetLookVector answers the look input that was set.</summary>
    public class PlayerInput : MonoBehaviour
    {
        public Vector2 LookVector { get; set; }
        public virtual Vector2 GetLookVector(bool smoothed) => LookVector;
    }
}

namespace Opsive.Shared.Inventory.Items
{
    /// <summary>Identifies an item; the plug-in only imports this namespace.</summary>
    public interface IItemIdentifier { }
}
