/*
 * Tracks the mod's fabricator items and the "unlock all" setting. Offer registers each item and
 * adds it to fabricator lists by tier. On a two-second unscaled timer, Update has the host publish
 * its setting as a room custom property, and every client reads the room value back through
 * Active. When the setting turns on, items already in the unlock pool are put back on the terminal
 * lists. The host then adds every registered item to the shared unlock pool, once per fabricator
 * instance. Command changes the setting from chat, and only the host may change it while in a
 * room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CG.Game;
using CG.Ship.Modules;
using CG.Space;
using ExitGames.Client.Photon;
using Photon.Pun;
using ResourceAssets;
using UI.Core;
using UI.Fabricator;
using UnityEngine;

namespace VoidDrones.Content;

/// <summary>
/// The mod's items on the fabricator: which tiers offer them, and the host's "unlock
/// all" setting, shared with the room through its custom properties.
/// </summary>
internal static class DroneUnlocks
{
    /// <summary>
    /// Negative, so passing it as fromTier fails Offer's fromTier &gt;= 0 test and the item goes on
    /// no list.
    /// </summary>
    public const int Learned = -1;

    private const string RoomKey = "VoidDrones.UnlockAll";

    /// <summary>
    /// Every registered item, kept without duplicate guids, which UnlockAllNow and RelistLearned
    /// walk.
    /// </summary>
    private static readonly List<(GUIDUnion guid, string name)> Items = new List<(GUIDUnion guid, string name)>();

    private static float nextCheck;
    /// <summary>
    /// Instance id of the fabricator already unlocked, so each new ship's fabricator is unlocked
    /// only once.
    /// </summary>
    private static int unlockedFor;
    /// <summary>
    /// Last value of Active, kept to catch its off-to-on change.
    /// </summary>
    private static bool wasActive;

    /// <summary>Registers an item and adds it to every fabricator list whose lowest tier
    /// is at least fromTier (a negative tier means it is only learned by recycling).</summary>
    public static void Offer(List<(string label, int tier, CraftableDataList list)> lists, GUIDUnion guid, string name, int fromTier)
    {
        if (!Items.Any(item => item.guid == guid))
        {
            Items.Add((guid, name));
        }

        // One list can appear under several labels and tiers, so its lowest tier is worked out
        // first; a list seen at tiers 2 and 4 with fromTier 3 has lowest tier 2 and is skipped
        // under both labels.
        Dictionary<CraftableDataList, int> lowestTier = new Dictionary<CraftableDataList, int>();
        foreach ((string _, int tier, CraftableDataList list) in lists)
        {
            lowestTier[list] = lowestTier.TryGetValue(list, out int known) ? Mathf.Min(known, tier) : tier;
        }

        List<string> offered = new List<string>();
        foreach ((string label, int tier, CraftableDataList list) in lists)
        {
            if (fromTier >= 0 && lowestTier[list] >= fromTier && !DroneBayAssets.Offers(list, guid))
            {
                DroneBayAssets.EnsureRuntimeListInitialized(list);
                list.AddRuntimeCraftable(new CraftableItem
                {
                    CraftItemRef = new CraftableItemRef { AssetGuid = guid }
                });
                offered.Add($"{label} {tier}");
            }
        }
        Plugin.Log.LogInfo(name + ": " + (offered.Count > 0 ? "on fabricator tiers " + string.Join(", ", offered) : "no fabricator tier") + ", otherwise learned by recycling one");
    }

    /// <summary>The room's setting when in a room that has one, otherwise the local one.</summary>
    public static bool Active
    {
        get
        {
            // A bool room property takes precedence over the local config, so clients follow the
            // host's choice.
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object value) && value is bool shared)
            {
                return shared;
            }
            return Plugin.UnlockAll.Value;
        }
    }

    public static void Update()
    {
        if (Time.unscaledTime < nextCheck)
        {
            return;
        }
        nextCheck = Time.unscaledTime + 2f;
        // Only the host writes the room property; everyone else only reads it.
        if (PhotonNetwork.IsMasterClient)
        {
            PublishSetting();
        }
        bool active = Active;
        // Acts only when the setting changes from off to on, not on every check.
        if (active && !wasActive)
        {
            RelistLearned();
        }
        wasActive = active;
        // Only the host does the unlocking.
        if (!active || !PhotonNetwork.IsMasterClient)
        {
            return;
        }
        FabricatorModule fabricator = Fabricator();
        if (fabricator == null || fabricator.GetInstanceID() == unlockedFor)
        {
            return;
        }
        unlockedFor = fabricator.GetInstanceID();
        Plugin.Log.LogInfo("[Unlocks] UnlockAll: " + UnlockAllNow(fabricator));
    }

    private static void PublishSetting()
    {
        bool enabled = Plugin.UnlockAll.Value;
        // Writes only when the published value differs, so the property isn't set again every two
        // seconds.
        if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object value) && value is bool published && published == enabled)
        {
            return;
        }
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [RoomKey] = enabled });
    }

    /// <summary>Adds every mod item not yet unlocked to the ship's shared unlock pool.</summary>
    public static string UnlockAllNow(FabricatorModule fabricator)
    {
        int unlocked = 0;
        foreach ((GUIDUnion guid, string _) in Items)
        {
            // Items already in the pool are skipped, so the count covers only new unlocks.
            if (!fabricator.SessionBasedUnlockPool.Contains(guid))
            {
                // Sent as a buffered RPC to all, so players who join later also receive each
                // unlock.
                fabricator.photonView.RPC("ItemAddedToSharedUnlockPool", RpcTarget.AllBuffered, guid.AsIntArray(), FabricatorModule.ItemUnlockType.Recycled);
                unlocked++;
            }
        }
        return $"{unlocked} of {Items.Count} Void Drones items unlocked";
    }

    /// <summary>Puts the mod's already unlocked items back on every fabricator terminal's list.</summary>
    private static void RelistLearned()
    {
        FabricatorModule fabricator = Fabricator();
        if (fabricator == null)
        {
            return;
        }
        // Each terminal is wrapped in its own try, so a failure on one terminal doesn't stop the
        // others from being refreshed.
        foreach (FabricatorTerminal terminal in UnityEngine.Object.FindObjectsOfType<FabricatorTerminal>())
        {
            try
            {
                FabricatorData data = terminal.Data;
                if (data == null)
                {
                    continue;
                }
                // Copied with ToList before the loop, so the pool is walked as a snapshot.
                foreach (GUIDUnion guid in fabricator.SessionBasedUnlockPool.ToList())
                {
                    if (Items.Any(item => item.guid == guid))
                    {
                        data.TryAddEntry(guid);
                    }
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Fabricator list not refreshed: " + exception.Message);
            }
        }
    }

    public static FabricatorModule Fabricator()
    {
        PlayerControlledShip ship = ClientGame.Current?.PlayerShip;
        return ship != null ? ship.GetModule<FabricatorModule>() : null;
    }

    /// <summary>The chat command: "on", "off", or anything else to toggle.</summary>
    public static string Command(string argument)
    {
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            return "only the host can change this (it's " + (Active ? "ON" : "OFF") + " in this session)";
        }
        // The && binds tighter than ||, so "on" gives true, "off" gives false, and any other
        // argument flips the saved value.
        bool enabled = argument == "on" || argument != "off" && !Plugin.UnlockAll.Value;
        Plugin.UnlockAll.Value = enabled;
        Plugin.Instance.Config.Save();
        if (PhotonNetwork.InRoom)
        {
            PublishSetting();
        }
        if (!enabled)
        {
            return "unlock all OFF: Void Drones items need learning again from the next run (what's unlocked this run stays)";
        }
        FabricatorModule fabricator = Fabricator();
        if (fabricator == null)
        {
            return "unlock all ON: everything is unlocked at the start of each run, for everyone";
        }
        // Recorded before unlocking, so Update doesn't unlock the same fabricator a second time.
        unlockedFor = fabricator.GetInstanceID();
        return "unlock all ON for everyone: " + UnlockAllNow(fabricator);
    }
}
