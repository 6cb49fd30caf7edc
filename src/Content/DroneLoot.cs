using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using CG.Objects;
using CG.Ship.Modules;
using CG.Ship.Object;
using Gameplay.CompositeWeapons;
using Gameplay.Loot;
using HarmonyLib;
using ResourceAssets;
using static VoidDrones.Plugin;

namespace VoidDrones.Content
{
    /// <summary>
    /// Makes our modded Void Drone kits show up anywhere the vanilla one can turn up.
    ///
    /// <para><b>Loot tables</b>: for every entry matching one of an item's rules, an entry with the
    /// same settings pointing at our item is appended, the first time the table is used.</para>
    ///
    /// <para><b>Reward buckets</b> are append-patched the first time they are drawn from.</para>
    ///
    /// <para>On <b>weight</b>: a weight above 1 raises the amount (or bucket count) of each
    /// mirrored entry in proportion, always by at least one.</para>
    /// </summary>
    internal static class DroneLoot
    {
        /// <summary>One loot item: its identity, the rules for finding it vanilla equivalents, and
        /// where it has been mirrored to.</summary>
        class Item
        {
            /// <summary>
            /// The identity that loot entries are compared against. ItemFor keeps a single Item for
            /// each Guid.
            /// </summary>
            public GUIDUnion Guid;
            public string Name;
            /// <summary>Named rules: "the same kind of thing as this vanilla item" - the same
            /// deliverable, or the same module box, or the same relic.</summary>
            public readonly List<(string What, Func<GUIDUnion, bool> Matches)> Rules = new List<(string, Func<GUIDUnion, bool>)>();
            /// <summary>Rarity weight, read each time an entry is mirrored.</summary>
            public Func<float> Weight = () => 1f;
            /// <summary>Tables we have decided to mirror into.</summary>
            public readonly HashSet<string> Sources = new HashSet<string>();
        }

        static readonly List<Item> Items = new List<Item>();

        static Item ItemFor(GUIDUnion guid, string name)
        {
            var item = Items.FirstOrDefault(i => i.Guid == guid);
            // An item first registered by AddRule or SetWeight is named after its Guid. A later
            // AddMirror call does not rename it.
            if (item == null) Items.Add(item = new Item { Guid = guid, Name = name ?? guid.ToString() });
            return item;
        }

        /// <summary>Mirror the places a vanilla item appears - anywhere it is, whatever category
        /// it sits in - onto the same kind of entry pointing at our item.</summary>
        public static void AddMirror(GUIDUnion vanillaItem, GUIDUnion ourItem, string name)
            => ItemFor(ourItem, name).Rules.Add(("its base item", guid => guid == vanillaItem));

        /// <summary>Mirror onto entries the description matches, and nothing else.</summary>
        public static void AddRule(GUIDUnion ourItem, string what, Func<GUIDUnion, bool> matches)
            => ItemFor(ourItem, null).Rules.Add((what, matches));

        /// <summary>Set this item's rarity weight (1 = vanilla rate).</summary>
        public static void SetWeight(GUIDUnion ourItem, Func<float> weight) => ItemFor(ourItem, null).Weight = weight;

        /// <summary>How many copies of an item a loot entry should hold once our weight is applied.</summary>
        static int Weighted(Item item, int amount)
        {
            // Negative weights count as 0. Any weight of 1 or below leaves the amount unchanged,
            // so weight can only raise counts. For example, amount 2 at weight 1.2 gives max(3,
            // ceil(2.4) = 3) = 3. Amount 0 at weight 2 gives 1.
            var w = Math.Max(0, item.Weight());
            return w <= 1 ? amount : Math.Max(amount + 1, (int)Math.Ceiling(amount * w));
        }

        static bool IsOurs(GUIDUnion guid) => Items.Any(i => i.Guid == guid);

        /// <summary>Index of the first entry that is not ours and matches the item's rules, tried
        /// rule by rule in order; -1 if none does.</summary>
        static int Match(Item item, IList<GUIDUnion> entries)
        {
            // Rules have priority in the order they were added. An entry matching the first rule
            // is chosen over an earlier entry that only matches a later rule.
            foreach (var (_, matches) in item.Rules)
                for (var i = 0; i < entries.Count; i++)
                    if (!IsOurs(entries[i]) && SafeMatch(matches, entries[i])) return i;
            return -1;
        }

        /// <summary>Asset rows belong to the game; a mod there can throw when a row is examined,
        /// and a spawn table must not lose its loot because of an unrelated mod.</summary>
        static bool SafeMatch(Func<GUIDUnion, bool> matches, GUIDUnion guid)
        {
            try { return matches(guid); } catch { return false; }
        }

        /// <summary>Tables already examined, so each is mirrored only once.</summary>
        static readonly ConditionalWeakTable<LootTable, object> Mirrored = new ConditionalWeakTable<LootTable, object>();
        static readonly HashSet<string> LoggedTables = new HashSet<string>();

        public static void Mirror(LootTable table)
        {
            // The table is marked before its contents are checked. A table with null Loot, or one
            // where nothing matches, is never examined again, even if rules are added later. Items
            // registered after a table's first use do not reach that table.
            if (table == null || Items.Count == 0 || Mirrored.TryGetValue(table, out _)) return;
            Mirrored.Add(table, null);
            if (table.Loot == null) return;

            // Entries with a null reference become the default Guid, so indices in this list stay
            // aligned with table.Loot.
            var before = table.Loot.Select(e => (ResourceAssets.ResourceAssetRef)e?.ItemRef != null
                ? ((ResourceAssets.ResourceAssetRef)e.ItemRef).AssetGuid : default(GUIDUnion)).ToList();
            var have = new HashSet<GUIDUnion>(before);
            var additions = new List<(Item Item, LootTableEntry)>();
            // Clones share the name of their source table, so Sources and the log name them once.
            var tableName = table.name.Replace("(Clone)", "");

            foreach (var item in Items)
            {
                // An item already present in the table is skipped, so a table that already holds
                // our item is not given a second copy.
                if (have.Contains(item.Guid)) continue;
                // Matching runs against the snapshot taken before any additions, so items added in
                // this pass cannot match each other.
                var match = Match(item, before);
                if (match < 0) continue;

                // Same entry settings as the vanilla one. The reference views are wrappers over
                // the row: copy the values, never the wrapper.
                var src = table.Loot[match];
                if (src?.ItemRef == null) continue;
                additions.Add((item, new LootTableEntry
                {
                    ItemRef = new CraftableItemRef { AssetGuid = item.Guid },
                    Amount = Weighted(item, src.Amount),
                    LootRarity = src.LootRarity,
                    PossibleSpawnLocationTypes = src.PossibleSpawnLocationTypes,
                    LootSpawnLimiters = src.LootSpawnLimiters,
                }));
                item.Sources.Add(tableName);
            }

            if (additions.Count == 0) return;
            // Additions are appended only after the loop. Indices from Match stay valid while the
            // loop runs.
            table.Loot.AddRange(additions.Select(a => a.Item2));
            // Each table name is logged once, even across many clones of the same table.
            if (LoggedTables.Add(tableName))
                Log.LogInfo($"Loot table {tableName}: added {additions.Count} Void Drones entries "
                            + $"({string.Join(", ", additions.Select(a => $"{a.Item1.Name} {a.Item2.LootRarity} x{a.Item2.Amount}"))})");
        }

        /// <summary>Mirror the endless-sector reward buckets: every chapter's per-difficulty drops
        /// and its boss drops.</summary>
        public static void MirrorEndlessRewards()
        {
            // The call returns quietly when the data table is not loaded yet. Buckets missed here
            // are still handled later by the GetDrop patch.
            var data = DataTable<RuntimeAssetTable>.Instance?.EndlessChapterDropData;
            if (data?.ChapterConfigs == null) return;
            var added = 0;
            foreach (var config in data.ChapterConfigs)
            {
                if (config == null) continue;
                if (config.DifficultyDrops != null)
                    foreach (var bucket in config.DifficultyDrops.Values) added += MirrorBucket(bucket);
                added += MirrorBucket(config.BossDrops);
            }
            Log.LogInfo($"Endless sector rewards: added {added} Void Drones entries. {Coverage()}");
        }

        static readonly ConditionalWeakTable<DropBucket, object> MirroredBuckets = new ConditionalWeakTable<DropBucket, object>();

        /// <summary>Append the Void Drone entries the first time a reward bucket is read; returns
        /// how many were added.</summary>
        public static int MirrorBucket(DropBucket bucket)
        {
            // The bucket is marked before matching, so a bucket with no match is not searched on
            // every drop.
            if (bucket?.Entries == null || Items.Count == 0 || MirroredBuckets.TryGetValue(bucket, out _)) return 0;
            MirroredBuckets.Add(bucket, null);
            var existing = bucket.Entries.Select(e => (ResourceAssets.ResourceAssetRef)e?.Item != null
                ? ((ResourceAssets.ResourceAssetRef)e.Item).AssetGuid : default(GUIDUnion)).ToList();
            var have = new HashSet<GUIDUnion>(existing);
            var additions = new List<DropBucketEntry>();
            var log = new List<string>();
            foreach (var item in Items)
            {
                if (have.Contains(item.Guid)) continue;
                var match = Match(item, existing);
                if (match < 0 || bucket.Entries[match]?.Item == null) continue;
                var vanilla = existing[match];
                // The weight is applied to how often the vanilla item appears in the bucket, since
                // a bucket's odds come from its number of entries. For example, two vanilla
                // entries at weight 1.5 give three of ours.
                var count = Weighted(item, existing.Count(k => k == vanilla));
                for (var n = 0; n < count; n++)
                    additions.Add(new DropBucketEntry(item.Guid) { Quantity = bucket.Entries[match].Quantity });
                item.Sources.Add("reward bucket " + bucket.name);
                log.Add($"{item.Name} x{count}");
            }
            if (additions.Count > 0)
            {
                bucket.Entries.AddRange(additions);
                if (LoggedTables.Add("bucket " + bucket.name))
                    Log.LogInfo($"Reward bucket {bucket.name}: added {string.Join(", ", log)} (now {bucket.Entries.Count} entries)");
            }
            return additions.Count;
        }

        /// <summary>Where each Void Drone loot item ended up, or that it is not in any loot yet.</summary>
        public static string Coverage() => "Void Drones loot: " + string.Join("; ",
            Items.Select(i => $"{i.Name}: " + (i.Sources.Count > 0 ? string.Join(", ", i.Sources.OrderBy(s => s))
                                                                   : "NOT IN ANY LOOT YET")));

        // ---- What the game itself says about a module, across its colours -----------------

        /// <summary>The tier of a vanilla ship-module mod: read from "Tier_N" in its asset name,
        /// else its position among its upgrade chain's assets. 0 for anything else. Cached.</summary>
        public static int VanillaModLevel(GUIDUnion guid)
        {
            if (ModLevels.TryGetValue(guid, out var known)) return known;
            var level = 0;
            if (ResourceAssetContainer<CarryableContainer, CarryableObject, CarryableDef>
               .Instance.TryGetByGuid(guid, out var def)
                && def.Asset is CarryableMod && def.Category == PurchasableItemSubCategory.ShipModule)
            {
                // A single digit only: "Tier_12" would read as tier 1.
                var m = Regex.Match(def.Asset.name, @"Tier_?(\d)", RegexOptions.IgnoreCase);
                level = m.Success ? int.Parse(m.Groups[1].Value)
                    : Array.IndexOf(DataTable<UpgradableAssetDataTable>.Instance.GetAllAssociatedAssetGuids(guid), guid) + 1;
            }
            // Results are cached for every Guid asked about, including non-mods that get 0, so
            // later calls skip the asset lookups.
            ModLevels[guid] = level;
            return level;
        }

        static readonly Dictionary<GUIDUnion, int> ModLevels = new Dictionary<GUIDUnion, int>();

        public static bool IsVanillaRelic(GUIDUnion guid)
            => ResourceAssetContainer<CarryableContainer, CarryableObject, CarryableDef>
                   .Instance.TryGetByGuid(guid, out var def)
               && def.Asset is CarryableMod && def.Category == PurchasableItemSubCategory.Relic;

        /// <summary>True for a module box whose module is in the given category.</summary>
        public static bool IsModuleBox(GUIDUnion guid, ECategory category)
        {
            if (ResourceAssetContainer<CarryableContainer, CarryableObject, CarryableDef>
               .Instance.TryGetByGuid(guid, out var def) && def.Asset is BuildBox box && box.moduleRef != null
                && ResourceAssetContainer<ModuleContainer, CellModule, ModuleDef>
                   .Instance.TryGetByGuid(box.moduleRef.AssetGuid, out var module))
                return module.Category == category;
            return false;
        }
    }

    /// <summary>Loot mirroring is applied when a loot table is about to pick or hand out loot, on
    /// each of the routines it uses to do so.</summary>
    [HarmonyPatch]
    internal static class DroneLootTablePatch
    {
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Every routine that reads Loot is patched, so the table is complete before any of
            // them picks an entry. Mirror itself runs only once per table.
            yield return AccessTools.Method(typeof(LootTable), "ShuffleTable");
            yield return AccessTools.Method(typeof(LootTable), "ApplyLimiters");
            yield return AccessTools.Method(typeof(LootTable), "GetLootOfRarity");
            yield return AccessTools.Method(typeof(LootTable), "AttemptRetrieveLoot");
        }

        static void Prefix(LootTable __instance) => DroneLoot.Mirror(__instance);
    }

    /// <summary>Reward buckets are mirrored the first time a drop is taken from them.</summary>
    [HarmonyPatch(typeof(DropBucket), "GetDrop")]
    internal static class DropBucketPatch
    {
        static void Prefix(DropBucket __instance) => DroneLoot.MirrorBucket(__instance);
    }
}
