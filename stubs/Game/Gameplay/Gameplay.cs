// Stand-in for the game's Gameplay root, Damage, Loot, Quests, Perks, Carryables and Utilities namespaces (not available here): only the members this plug-in uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game.Missions;
using ResourceAssets;
using UnityEngine;

namespace Gameplay
{
    public class ChargeRayProjectileStretchVisualiser : CompositeWeapons.RayProjectileStretchVisualiser { }
}

namespace Gameplay.Damage
{
    public enum DamageType { }
}

namespace Gameplay.Loot
{
    /// <summary>Lowest is commonest.</summary>
    public enum LootRarities { Common, Rare, Epic, Legendary, Unique }

    public class LootTableEntry
    {
        public CraftableItemRef ItemRef;
        public int Amount;
        public LootRarities LootRarity;
        public int PossibleSpawnLocationTypes;
        public List<object> LootSpawnLimiters = new List<object>();
    }

    /// <summary>A run's loot: the entries that drops are picked from.</summary>
    public class LootTable : ScriptableObject
    {
        public List<LootTableEntry> Loot = new List<LootTableEntry>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShuffleTable()
        {
            for (int i = Loot.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                (Loot[i], Loot[j]) = (Loot[j], Loot[i]);
            }
        }

        /// <summary>Takes out the entries that cannot drop: those without an item or with an amount of none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyLimiters() => Loot.RemoveAll(e => e?.ItemRef == null || e.Amount <= 0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<LootTableEntry> GetLootOfRarity(LootRarities rarity) => Loot.FindAll(e => e != null && e.LootRarity == rarity);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LootTableEntry AttemptRetrieveLoot(LootRarities rarity)
        {
            List<LootTableEntry> loot = GetLootOfRarity(rarity);
            return loot.Count > 0 ? loot[0] : null;
        }

        /// <summary>One roll of a rarity: the table is shuffled and limited, and the first entry of the rarity is taken; null when none is left.</summary>
        internal LootTableEntry Roll(LootRarities rarity)
        {
            ShuffleTable();
            ApplyLimiters();
            return AttemptRetrieveLoot(rarity);
        }
    }

    public class DropBucketEntry
    {
        public CraftableItemRef Item;
        public int Quantity = 1;

        public DropBucketEntry(GUIDUnion guid) { Item = new CraftableItemRef { AssetGuid = guid }; }
    }

    /// <summary>A reward bucket: GetDrop hands out one of its entries.</summary>
    public class DropBucket : ScriptableObject
    {
        public List<DropBucketEntry> Entries = new List<DropBucketEntry>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DropBucketEntry GetDrop() => Entries.Count > 0 ? Entries[Random.Range(0, Entries.Count)] : null;
    }
}

namespace Gameplay.Quests
{
    public class QuestAsset : ScriptableObject
    {
        public Loot.LootTable LootTable;
    }

    /// <summary>A running quest: its asset and its missions by id.</summary>
    public class Quest
    {
        public QuestAsset Asset;
        public Dictionary<int, Mission> Missions = new Dictionary<int, Mission>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Mission GetMission(int missionId) => Missions.TryGetValue(missionId, out var mission) ? mission : null;
    }

    /// <summary>An Endless run: its chapter (an index into the endless chapters' drops) and difficulty pick a finished sector's reward bucket.</summary>
    public class EndlessQuest : Quest
    {
        public int Chapter, Difficulty;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Mission GetMission(int missionId) => base.GetMission(missionId);

        /// <summary>A finished sector's reward: a drop from the bucket of the run's chapter and difficulty, spawned at the player ship.</summary>
        internal void TakeSectorReward()
        {
            List<ChapterConfig> chapters = DataTable<RuntimeAssetTable>.Instance.EndlessChapterDropData.ChapterConfigs;
            if (Chapter >= chapters.Count || !chapters[Chapter].DifficultyDrops.TryGetValue(Difficulty, out Loot.DropBucket bucket)) return;
            Loot.DropBucketEntry drop = bucket.GetDrop();
            CG.Space.PlayerControlledShip ship = CG.Game.ClientGame.Current?.PlayerShip;
            for (int i = 0; drop != null && i < drop.Quantity; i++)
                CG.Game.Scenarios.SpawnUtils.SpawnCarryable(drop.Item.AssetGuid, ship != null ? ship.WorldPosition : Vector3.zero, Quaternion.identity);
        }
    }
}

namespace Gameplay.Perks
{
    public interface IModifierSource { }

    public enum PerkBuffTarget { CellModule, Ship }
    public enum EPerkTree { PilotPerkTree }

    public class PerkBuffLevel
    {
        public List<StatMod> Mods = new List<StatMod>();
    }

    /// <summary>A perk: its levels of stat mods and what they apply to.</summary>
    public class PerkBuff : ScriptableObject
    {
        public string DisplayName;
        public bool BuyingDisabled;
        public PerkBuffTarget Target;
        public List<PerkBuffLevel> Levels = new List<PerkBuffLevel>();
    }

    public class PerkTree : ScriptableObject
    {
        public List<ResourceAssetRef> Perks = new List<ResourceAssetRef>();
    }
}

namespace Gameplay.Carryables
{
    using CG.Objects;

    /// <summary>A socket that holds one carryable (Payload) at CarryableStoreTransform (or at the socket, without one).</summary>
    public class CarryablesSocket : MonoBehaviour
    {
        private CarryableObject payload;
        public bool IsInput;
        public bool IsOutput;
        public SocketState State;
        public Transform CarryableStoreTransform;
        private SocketAnchorType _anchorType;

        public virtual CarryableObject Payload
        {
            get => payload;
            set
            {
                payload = value;
                if (value == null) return;
                Transform store = CarryableStoreTransform != null ? CarryableStoreTransform : transform;
                value.transform.SetPositionAndRotation(store.position, store.rotation);
                value.transform.SetParent(store, true);
            }
        }

        public void SetState(SocketState state) => State = state;

        public bool TryInsertCarryable(CarryableObject carryable)
        {
            if (carryable == null || Payload != null) return false;
            Payload = carryable;
            return true;
        }

        public void ReleaseCarryable() => Payload = null;
    }

    public enum SocketState { Closed, Open }
    public enum SocketAnchorType { Base, Center }

    public class CarryablesSocketActor : MonoBehaviour
    {
        public CarryablesSocket Socket;

        public void ToggleSocketCollider(bool enabled)
        {
            foreach (Collider collider in GetComponentsInChildren<Collider>(true)) collider.enabled = enabled;
        }
    }
}

namespace Gameplay.Utilities
{
    // The plug-in only imports this namespace; one type keeps it in the built assembly.
    internal static class NamespaceAnchor { }
}
