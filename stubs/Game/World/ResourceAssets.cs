// Stand-in for the game's assembly (not available here): the ResourceAssets registries of asset definitions.
using System;
using System.Collections.Generic;
using System.Linq;
using CG;
using CG.Objects;
using CG.Space;
using CG.Ship.Modules;
using CG.Ship.Object;
using Gameplay.CompositeWeapons;
using Gameplay.Perks;
using UI.Ping;
using Gameplay.Loot;
using Object = UnityEngine.Object;

namespace ResourceAssets
{
    [Serializable]
    public class ResourceAssetRef
    {
        public GUIDUnion AssetGuid;
        public ResourceAssetRef() { }
        public ResourceAssetRef(GUIDUnion guid, bool isRuntimeAsset) { AssetGuid = guid; }
        public bool IsNull => AssetGuid.IsEmpty();
    }

    /// <summary>A reference whose Asset is the object VirtualResources holds under its GUID.</summary>
    [Serializable]
    public class ResourceAssetRef<TAsset> : ResourceAssetRef where TAsset : class
    {
        public TAsset Asset => VirtualResources.Get<TAsset>(AssetGuid);
    }

    public class CloneStarObjectRef : ResourceAssetRef { }
    public class ModuleRef : ResourceAssetRef { }
    public class CarryableRef : ResourceAssetRef { }
    public class WeaponCoreRef : ResourceAssetRef<CompositeWeaponModule> { }
    public class GameObjectRef : ResourceAssetRef { }
    public class CraftableItemRef : ResourceAssetRef { }
    public class UnlockItemRef : ResourceAssetRef { }
    public class CompositeWeaponDataRef : ResourceAssetRef { }

    /// <summary>A definition: the reference (GUID) of one asset, and its path.</summary>
    public class ResourceAssetDef
    {
        public ResourceAssetRef Ref;
        public string Path;

        public GUIDUnion AssetGuid
        {
            get => Ref != null ? Ref.AssetGuid : default;
            set { if (Ref == null) Ref = new ResourceAssetRef(); Ref.AssetGuid = value; }
        }
    }

    /// <summary>A definition of a typed asset. Asset is the one set, else the object VirtualResources holds under the GUID.</summary>
    public class ResourceAssetDef<TAsset> : ResourceAssetDef where TAsset : class
    {
        private TAsset asset;

        public TAsset Asset
        {
            get => asset ?? VirtualResources.Get<TAsset>(AssetGuid);
            set => asset = value;
        }
    }

    /// <summary>A registry of asset definitions by GUID; Instance is the one registry of its kind.</summary>
    public class ResourceAssetContainer<TContainer, TAsset, TDef>
        where TContainer : ResourceAssetContainer<TContainer, TAsset, TDef>, new()
        where TAsset : class
        where TDef : ResourceAssetDef<TAsset>
    {
        private static TContainer instance;
        public static TContainer Instance => instance ?? (instance = new TContainer());

        public List<TDef> AssetDescriptions = new List<TDef>();

        public bool TryGetByGuid(GUIDUnion guid, out TDef def)
        {
            def = AssetDescriptions.FirstOrDefault(d => d != null && d.AssetGuid == guid);
            return def != null;
        }

        public TDef GetAssetDefById(GUIDUnion guid, bool logError = true) => TryGetByGuid(guid, out var def) ? def : null;

        /// <summary>Adds the definition under the GUID, replacing one already there.</summary>
        public void RegisterRuntimeAsset(GUIDUnion guid, TDef def)
        {
            def.AssetGuid = guid;
            AssetDescriptions.RemoveAll(d => d != null && d.AssetGuid == guid);
            AssetDescriptions.Add(def);
        }
    }

    public class CloneStarObjectDef : ResourceAssetDef<AbstractCloneStarObject>
    {
        public Client.Player.Interactions.ContextInfo ContextInfo;
    }
    public class CloneStarObjectContainer : ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef> { }

    public class ModuleDef : ResourceAssetDef<CellModule>
    {
        public ECategory Category;
    }
    public class ModuleContainer : ResourceAssetContainer<ModuleContainer, CellModule, ModuleDef> { }

    public class CarryableDef : ResourceAssetDef<CarryableObject>
    {
        public PurchasableItemSubCategory Category { get; private set; }
        public void SetPurchaseCategory(PurchasableItemSubCategory category) => Category = category;
    }
    public class CarryableContainer : ResourceAssetContainer<CarryableContainer, CarryableObject, CarryableDef> { }

    public class CompositeWeaponDataDef : ResourceAssetDef<CompositeWeaponData>
    {
        private Client.Player.Interactions.ContextInfo contextInfo;
        private UnityEngine.Sprite buildBoxIcon;

        public Client.Player.Interactions.ContextInfo ContextInfo => contextInfo;
        public PurchasableItemSubCategory Category { get; private set; }
        public void SetPurchaseCategory(PurchasableItemSubCategory category) => Category = category;
    }
    public class CompositeWeaponDataContainer : ResourceAssetContainer<CompositeWeaponDataContainer, CompositeWeaponData, CompositeWeaponDataDef> { }

    public class WeaponCoreDef : ResourceAssetDef<CompositeWeaponModule> { }
    public class WeaponCoreContainer : ResourceAssetContainer<WeaponCoreContainer, CompositeWeaponModule, WeaponCoreDef> { }

    public class GameObjectDef : ResourceAssetDef<UnityEngine.GameObject> { }
    public class GameObjectContainer : ResourceAssetContainer<GameObjectContainer, UnityEngine.GameObject, GameObjectDef> { }

    public class CraftableItemDef : ResourceAssetDef<Object>, ICraftableResourceAsset
    {
        public CraftingRules CraftingRules { get; private set; }
        public void SetCraftingRules(CraftingRules rules) => CraftingRules = rules;
    }
    public class CraftingDataContainer : ResourceAssetContainer<CraftingDataContainer, Object, CraftableItemDef> { }

    public class UnlockItemDef : ResourceAssetDef<Object>
    {
        public UnlockOptions UnlockOptions;
        public RarityType rarity;
    }
    public class UnlockContainer : ResourceAssetContainer<UnlockContainer, Object, UnlockItemDef>
    {
        public RarityType GetRarity(GUIDUnion guid) => TryGetByGuid(guid, out var def) ? def.rarity : RarityType.Common;
    }

    public class LevelScalingObjectDef : ResourceAssetDef<OrbitObject>
    {
        public object LevelData;
    }
    public class LevelScalingObjectContainer : ResourceAssetContainer<LevelScalingObjectContainer, OrbitObject, LevelScalingObjectDef> { }

    public class WeaponPivotDef : ResourceAssetDef<UnityEngine.Component> { }
    public class WeaponPivotContainer : ResourceAssetContainer<WeaponPivotContainer, UnityEngine.Component, WeaponPivotDef> { }
    public class WeaponCasingDef : ResourceAssetDef<UnityEngine.Component> { }
    public class WeaponCasingContainer : ResourceAssetContainer<WeaponCasingContainer, UnityEngine.Component, WeaponCasingDef> { }
    public class WeaponBarrelDef : ResourceAssetDef<WeaponBarrelBase> { }
    public class WeaponBarrelContainer : ResourceAssetContainer<WeaponBarrelContainer, WeaponBarrelBase, WeaponBarrelDef> { }
    public class WeaponScopeDef : ResourceAssetDef<UnityEngine.Component> { }
    public class WeaponScopeContainer : ResourceAssetContainer<WeaponScopeContainer, UnityEngine.Component, WeaponScopeDef> { }

    public class WeaponProjectileDef : ResourceAssetDef<WeaponProjectile> { }
    public class WeaponProjectileContainer : ResourceAssetContainer<WeaponProjectileContainer, WeaponProjectile, WeaponProjectileDef> { }

    public class PingDefinitionDef : ResourceAssetDef<PingDefinition> { }
    public class PingDefinitionContainer : ResourceAssetContainer<PingDefinitionContainer, PingDefinition, PingDefinitionDef> { }

    public class PerkTreeDef : ResourceAssetDef<PerkTree>
    {
        public EPerkTree perkTree;
    }
    public class PerkTreeContainer : ResourceAssetContainer<PerkTreeContainer, PerkTree, PerkTreeDef> { }

    public class PerkBuffDef : ResourceAssetDef<PerkBuff> { }
    public class PerkBuffContainer : ResourceAssetContainer<PerkBuffContainer, PerkBuff, PerkBuffDef> { }

    /// <summary>One loot roll of a dropper: its chance and rarity.</summary>
    public class LootRollAttempt
    {
        public float ChanceToRollLoot;
        public LootRarities Rarity;
    }
    public class LootOnDeathDropperDef : ResourceAssetDef<LootOnDeathDropper>
    {
        public List<LootRollAttempt> LootRollAttempts = new List<LootRollAttempt>();
    }
    public class LootOnDeathDropperContainer : ResourceAssetContainer<LootOnDeathDropperContainer, LootOnDeathDropper, LootOnDeathDropperDef>
    {
        public List<LootRollAttempt> GetLootRollAttempts(GUIDUnion guid) =>
            TryGetByGuid(guid, out var def) ? def.LootRollAttempts : new List<LootRollAttempt>();
    }

    /// <summary>The stats a modifier can change.</summary>
    public enum StatType { Damage, FireRate, Range, Accuracy, Shield, ShieldRecharge, ScanRadius, Thrust, TopSpeed, Turning }

    /// <summary>Additive: the value is added to the base; multiplicative: the value is multiplied by (1 + modifier).</summary>
    public enum ModifierType { Additive, Multiplicative }

    /// <summary>A stat modifier and where it came from.</summary>
    public class StatModifier
    {
        public object InformationSource;
        public float Value;
        public ModifierType Type;
    }

    public class StatMod
    {
        public StatType Type;
        public StatModifier Mod = new StatModifier();

        public string Description() => $"{Mod.Value:+0.##;-0.##}";
    }

    /// <summary>An asset that can be crafted or bought.</summary>
    public interface ICraftableResourceAsset
    {
        GUIDUnion AssetGuid { get; }
    }

    /// <summary>The one table of each kind; the host or the game's loading fills it.</summary>
    public static class DataTable<T> where T : class, new()
    {
        public static T Instance { get; set; } = new T();
    }

    /// <summary>A chain of assets that upgrade into each other, lowest first.</summary>
    public class UpgradableAsset
    {
        public ResourceAssetRef[] Assets;
    }

    public class UpgradableAssetDataTable
    {
        public UpgradableAsset[] UpgradableAssets = new UpgradableAsset[0];

        /// <summary>Every asset in the chain that holds the GUID (the GUID alone when none does).</summary>
        public GUIDUnion[] GetAllAssociatedAssetGuids(GUIDUnion guid)
        {
            foreach (UpgradableAsset chain in UpgradableAssets ?? new UpgradableAsset[0])
                if (chain?.Assets != null && chain.Assets.Any(r => r != null && r.AssetGuid == guid))
                    return chain.Assets.Where(r => r != null).Select(r => r.AssetGuid).ToArray();
            return new[] { guid };
        }
    }

    /// <summary>The loot drops of one endless chapter.</summary>
    public class ChapterConfig
    {
        public Dictionary<int, DropBucket> DifficultyDrops = new Dictionary<int, DropBucket>();
        public DropBucket BossDrops;
    }

    public class EndlessChapterDropData
    {
        public List<ChapterConfig> ChapterConfigs = new List<ChapterConfig>();
    }

    /// <summary>The game's run-time asset data: fabricator lists, endless drops, the crate weapons are carried in, the player
    /// ship and the quest a run starts with.</summary>
    public class RuntimeAssetTable
    {
        public CG.Client.UserData.FabricatorUpgradeData SurvivorFabricatorData;
        public CG.Client.UserData.FabricatorUpgradeData EndlessFabricatorData;
        public EndlessChapterDropData EndlessChapterDropData = new EndlessChapterDropData();
        public CloneStarObjectRef CompositeWeaponBuildBoxRef;
        public CloneStarObjectRef PlayerShipRef;
        public Gameplay.Quests.QuestAsset SurvivorQuest;
    }

    /// <summary>Resource paths by asset GUID.</summary>
    public class ResourcePaths
    {
        public static ResourcePaths Instance { get; } = new ResourcePaths();
        private Dictionary<GUIDUnion, string> guidTable = new Dictionary<GUIDUnion, string>();

    }

    public enum PurchasableItemSubCategory { None, ShipModule, Mods, Relic, Support }
    public enum ECategory { None, CloneProduct }
    public enum CraftMethod { None, Purchasable, CraftableAtFabricator, Multiple }
    public enum UnlockCriteriaType { Default }

    public class UnlockOptions
    {
        public UnlockCriteriaType UnlockCriteria;
    }

    public class CraftingRules
    {
        public CraftMethod CraftingMethod;
        public bool CanBeRecycled;
        public ResourceCurrency Creation;
        public ResourceCurrency Recycle;
    }

    public struct ResourceCurrency
    {
        public ResourceType Type;
        public int Amount;
        public ResourceCurrency(ResourceType type, int amount) { Type = type; Amount = amount; }
    }

    public enum SessionModificationEffect { Extend, AddModule, AffectsShipOnly, AffectsSecureLobby, SaveModificationsRequireRestart, MainMenuOnly }

    public class RuntimeAssetInfo
    {
        public string Name;
        public string DisplayName;
    }

    /// <summary>The objects registered at run time, by GUID.</summary>
    public static class VirtualResources
    {
        private static readonly Dictionary<GUIDUnion, Object> Objects = new Dictionary<GUIDUnion, Object>();

        public static void Add(GUIDUnion guid, Object obj) => Objects[guid] = obj;

        /// <summary>The object under the GUID as T; a GameObject answers with its T component.</summary>
        public static T Get<T>(GUIDUnion guid) where T : class
        {
            if (!Objects.TryGetValue(guid, out var obj) || obj == null) return null;
            if (obj is T t) return t;
            return obj is UnityEngine.GameObject go && typeof(UnityEngine.Component).IsAssignableFrom(typeof(T))
                ? go.GetComponent(typeof(T)) as T : null;
        }
    }

    /// <summary>The assets the mods registered, with their session effect and info.</summary>
    public class RuntimeAssetsRegister
    {
        public static RuntimeAssetsRegister Instance { get; } = new RuntimeAssetsRegister();

        public readonly Dictionary<GUIDUnion, (Object Asset, SessionModificationEffect Effect, RuntimeAssetInfo Info)> Assets =
            new Dictionary<GUIDUnion, (Object, SessionModificationEffect, RuntimeAssetInfo)>();

        public void RegisterAsset(GUIDUnion guid, Object asset, SessionModificationEffect effect, RuntimeAssetInfo info) =>
            Assets[guid] = (asset, effect, info);
    }
}
