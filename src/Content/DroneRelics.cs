using System.Collections.Generic;
using System.Linq;
using CG.Game;
using CG.Objects;
using CG.Space;
using Client.Player.Interactions;
using ResourceAssets;
using UI.Core;
using UnityEngine;

namespace VoidDrones.Content
{
    /// <summary>
    /// The drone figures the two relics change while one sits on the player ship: Swarm Resonance
    /// gives drones more damage, recharges the boost faster and makes a lost drone's controller
    /// wait longer, the Signal Amplifier reaches further with weaker static. The amplifier's ship
    /// shield drawback is its own stat modifier, which the game applies.
    /// </summary>
    internal static class DroneRelics
    {
        public static readonly GUIDUnion SwarmResonanceGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b351");
        public static readonly GUIDUnion SignalAmplifierGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b352");

        private static int checkedFrame = -1;
        private static readonly HashSet<GUIDUnion> OnShip = new HashSet<GUIDUnion>();

        /// <summary>Control range (m).</summary>
        public static float MaxRange => Fitted(SignalAmplifierGuid) ? Plugin.AmplifierRange.Value : Plugin.MaxRange.Value;

        /// <summary>What the signal static is multiplied by: 1, or 0.7 (30% weaker) with the amplifier at its default.</summary>
        public static float StaticFactor => Fitted(SignalAmplifierGuid) ? Mathf.Clamp01(1f - Plugin.AmplifierStatic.Value) : 1f;

        /// <summary>What a drone's damage is multiplied by: 1, or 1.15 with Swarm Resonance at its default.</summary>
        public static float DamageFactor => Fitted(SwarmResonanceGuid) ? 1f + Plugin.SwarmDamageBonus.Value : 1f;

        /// <summary>Seconds from the end of a boost to the next; the recharge runs SwarmBoostRecharge times as fast.</summary>
        public static float BoostCooldown => Fitted(SwarmResonanceGuid)
            ? Plugin.BoostCooldown.Value / Mathf.Max(0.01f, Plugin.SwarmBoostRecharge.Value) : Plugin.BoostCooldown.Value;

        /// <summary>Longest wait (s) before a controller can launch again.</summary>
        public static float RespawnDelay => Fitted(SwarmResonanceGuid) ? Plugin.SwarmRespawnDelay.Value : Plugin.RespawnDelay.Value;

        /// <summary>Whether the relic sits in a socket on the player ship; the ship's sockets are read
        /// at most once a frame.</summary>
        private static bool Fitted(GUIDUnion relic)
        {
            if (Time.frameCount != checkedFrame)
            {
                checkedFrame = Time.frameCount;
                OnShip.Clear();
                PlayerControlledShip ship = ClientGame.Current?.PlayerShip;
                if (ship != null)
                    foreach (ModSocket socket in ship.GetComponentsInChildren<ModSocket>(true))
                        if (socket != null && socket.Payload != null) OnShip.Add(socket.Payload.assetGuid);
            }
            return OnShip.Contains(relic);
        }
    }

    /// <summary>Registers the two drone relics as carryable relics cloned from vanilla ones, the way
    /// the drone upgrades are registered.</summary>
    internal static class RelicAssets
    {
        private static bool registered;

        public static void Register(List<(string Purchaser, int Tier, CraftableDataList List)> fabricatorLists)
        {
            // The flag is set only after a successful pass, so a call before the relics load tries again later.
            if (registered) return;
            var vanillaRelics = CarryableContainer.Instance.AssetDescriptions
                .Where(def => def?.Asset is CarryableMod && def.Category == PurchasableItemSubCategory.Relic)
                .OrderBy(def => def.Asset.name)
                .ToList();
            if (vanillaRelics.Count == 0)
            {
                Plugin.Log.LogError("No vanilla relics found; the drone relics are not registered");
                return;
            }
            var notes = new List<string>
            {
                RegisterRelic(DroneRelics.SwarmResonanceGuid, "Swarm Resonance", IconFactory.SwarmResonanceIcon(),
                    $"Drone damage +{Plugin.SwarmDamageBonus.Value:P0}.\nDrone boost recharges {Plugin.SwarmBoostRecharge.Value:0.##}x as fast.\nDrawback: a lost drone's controller waits {Plugin.SwarmRespawnDelay.Value:0} s to launch again.",
                    new List<StatMod>(), vanillaRelics[0], fabricatorLists),
                // A second vanilla relic when there is one, so the two don't share a model.
                RegisterRelic(DroneRelics.SignalAmplifierGuid, "Signal Amplifier", IconFactory.SignalAmplifierIcon(),
                    $"Drone control range {Plugin.AmplifierRange.Value / 1000f:0.#} km.\nSignal static {Plugin.AmplifierStatic.Value:P0} weaker.\nDrawback: ship shield recharge {Plugin.AmplifierShieldPenalty.Value:P0} slower.",
                    new List<StatMod>
                    {
                        new StatMod { Type = StatType.ShieldRecharge, Mod = new StatModifier { Value = -Plugin.AmplifierShieldPenalty.Value, Type = ModifierType.Multiplicative, InformationSource = "Signal Amplifier" } },
                    },
                    vanillaRelics[Mathf.Min(1, vanillaRelics.Count - 1)], fabricatorLists),
            };
            registered = true;
            Plugin.Log.LogInfo("Registered drone relics: " + string.Join("; ", notes));
        }

        private static string RegisterRelic(GUIDUnion guid, string displayName, Sprite icon, string description, List<StatMod> modifiers, CarryableDef baseDef,
            List<(string Purchaser, int Tier, CraftableDataList List)> fabricatorLists)
        {
            var asset = PrefabCloner.Clone(((ResourceAssetDef<CarryableObject>)baseDef).Asset.gameObject,
                "Relic_VoidDrones_" + displayName.Replace(" ", ""), guid);
            // The vanilla relic's own modifiers give way to the relic's game-stat ones; DroneRelics and
            // the bays apply the drone effects.
            asset.GetComponent<CarryableMod>().Modifiers = modifiers;
            VirtualResources.Add(guid, asset);
            RuntimeAssetsRegister.Instance.RegisterAsset(guid, asset, SessionModificationEffect.SaveModificationsRequireRestart,
                new RuntimeAssetInfo { Name = asset.name, DisplayName = displayName });
            CloneStarObjectContainer.Instance.RegisterRuntimeAsset(guid, new CloneStarObjectDef
            {
                Ref = new CloneStarObjectRef { AssetGuid = guid },
                ContextInfo = ContextInfo.Create(icon, displayName, description)
            });
            var carryableDef = new CarryableDef { Ref = new CarryableRef { AssetGuid = guid } };
            carryableDef.SetPurchaseCategory(baseDef.Category);
            CarryableContainer.Instance.RegisterRuntimeAsset(guid, carryableDef);
            DroneBayAssets.RegisterForSaves(guid);
            var craftableDef = new CraftableItemDef { Ref = new CraftableItemRef { AssetGuid = guid } };
            craftableDef.SetCraftingRules(CraftingDataContainer.Instance.TryGetByGuid(baseDef.AssetGuid, out var vanillaCraftable)
                ? vanillaCraftable.CraftingRules
                : new CraftingRules
                {
                    CanBeRecycled = true,
                    CraftingMethod = CraftMethod.CraftableAtFabricator,
                    Creation = new ResourceCurrency(CG.Ship.Object.ResourceType.Metal, 200),
                    Recycle = new ResourceCurrency(CG.Ship.Object.ResourceType.Metal, 100)
                });
            CraftingDataContainer.Instance.RegisterRuntimeAsset(guid, craftableDef);
            DroneBayAssets.RegisterAlwaysUnlocked(guid, baseDef.AssetGuid);
            // Like vanilla relics, they are found, not bought: no fabricator tier offers them.
            DroneUnlocks.Offer(fabricatorLists, guid, displayName, DroneUnlocks.Learned);
            DroneLoot.AddMirror(baseDef.AssetGuid, guid, displayName);
            DroneLoot.AddRule(guid, "any relic", DroneLoot.IsVanillaRelic);
            return displayName + " " + guid + " from " + asset.name;
        }
    }
}
