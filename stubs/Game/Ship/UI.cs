// Stand-in for the game's UI (UI.*; not available here): only the members this plug-in uses.
using System;
using System.Collections.Generic;
using CG.Game.Player;
using UnityEngine;

namespace UI
{
    public class MissionUIController : MonoBehaviour { }
}

namespace UI.Core
{
    public class CraftableItem
    {
        public ResourceAssets.CraftableItemRef CraftItemRef;
        public GUIDUnion AssetGuid => CraftItemRef != null ? CraftItemRef.AssetGuid : default;
    }

    public class CraftableDataList : ScriptableObject
    {
        public List<CraftableItem> Craftables = new List<CraftableItem>();
        private List<CraftableItem> runtimeCraftables;

        public void ResetRuntimeData() { runtimeCraftables = new List<CraftableItem>(); }

        public void AddRuntimeCraftable(CraftableItem item)
        {
            if (runtimeCraftables == null) ResetRuntimeData();
            runtimeCraftables.Add(item);
            Craftables.Add(item);
        }
    }
}

namespace UI.Fabricator
{
    public class FabricatorCraftingData
    {
        public Dictionary<GUIDUnion, UI.Core.CraftableItem> Craftables = new Dictionary<GUIDUnion, UI.Core.CraftableItem>();
    }

    public class FabricatorData
    {
        public FabricatorCraftingData CraftingData = new FabricatorCraftingData();

        public bool TryAddEntry(GUIDUnion guid)
        {
            if (CraftingData.Craftables.ContainsKey(guid)) return false;
            CraftingData.Craftables[guid] = new UI.Core.CraftableItem { CraftItemRef = new ResourceAssets.CraftableItemRef { AssetGuid = guid } };
            return true;
        }
    }

    public class FabricatorTerminal : MonoBehaviour
    {
        public FabricatorData Data = new FabricatorData();
    }
}

namespace UI.LoadoutTerminal
{
    public class PurchasableItem
    {
        public ResourceAssets.PurchasableItemSubCategory Category { get; private set; }
        public PurchasableItem(ResourceAssets.ICraftableResourceAsset craftableItem) { Category = craftableItem.Category; }
    }
}

namespace UI.Ping
{
    public class PingableItemCollection : MonoBehaviour { }

    public class PingableItem : MonoBehaviour
    {
        public PingableItemCollection Parent;
    }

    public abstract class PingTargetFinder { }
    public class SpaceCraftPingTarget : PingTargetFinder
    {
        [Flags] public enum EFactions { None = 0, Player = 1, Enemy = 2 }
        private EFactions faction;
    }
    public class CarryablePingTarget : PingTargetFinder { }
    public class DefaultMarkerPingTarget : PingTargetFinder { }

    public class PingDefinition : ScriptableObject
    {
        public List<PingTargetFinder> TargetFinders = new List<PingTargetFinder>();
    }

    public class PingComponent : MonoBehaviour
    {
        public static PingComponent Instance;

        public struct PingTargetInfo
        {
            public PingableItem Item;
            public int PingDefinitionIndex;
            public Vector3 Position;
        }

        public List<PingTargetInfo> SharedPings = new List<PingTargetInfo>();
        public void SharePing(PingTargetInfo info) { SharedPings.Add(info); }
    }
}

namespace UI.ObjectMarker
{
    public class ObjectMarkerData
    {
        public Vector3 Position;
        public float Distance;

        public void UpdateDistance()
        {
            Distance = Vector3.Distance(LocalPlayer.Instance.transform.position, Position);
        }
    }

    public class ObjectMarkerViewer : MonoBehaviour
    {
        public float MaxDistance = float.MaxValue;

        public bool IsVisible(ObjectMarkerData data)
        {
            return data != null && Vector3.Distance(LocalPlayer.Instance.transform.position, data.Position) <= MaxDistance;
        }
    }

    public class ObjectMarkerTooltip : MonoBehaviour
    {
        public ObjectMarkerData Data;
        public string DistanceLabel;

        public void UpdateDistanceLabel()
        {
            if (Data == null) return;
            DistanceLabel = Mathf.RoundToInt(Vector3.Distance(LocalPlayer.Instance.transform.position, Data.Position)) + " m";
        }
    }
}
