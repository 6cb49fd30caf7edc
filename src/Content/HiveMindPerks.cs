using System.Collections.Generic;
using System.Linq;
using CG.Ship.Modules;
using CG.Space;
using Client.Utils;
using Gameplay.Perks;
using Gameplay.Utilities;
using ResourceAssets;
using UnityEngine;

namespace VoidDrones.Content;

/// <summary>
/// The helm's own copy of the pilot's skill tree, every perk at its top level, on the helm and on the ship.
/// </summary>
internal static class HiveMindPerks
{
    /// <summary>
    /// One shared source object; RemoveModifier(Source) takes off exactly what Apply added, so it
    /// must stay this same instance.
    /// </summary>
    private static readonly HiveMindSource Source = new();
    private static List<PerkBuff> pilotPerks;
    private static CellModule appliedHelm;
    private static PlayerControlledShip appliedShip;

    /// <summary>
    /// Applies the pilot's tree while the hive mind flies the ship and its chair is not taken over; removes it otherwise.
    /// </summary>
    public static void Tick(PlayerControlledShip ship, bool flying)
    {
        Helm helm = ship != null ? ship.GetModule<Helm>() : null;
        // A takeover chair that is no longer available counts as hijacked, and the tree comes off
        // even while flying.
        bool hijacked = helm != null && helm.Chair is TakeoverChair takeover && !takeover.IsAvailable;
        bool wanted = flying && Plugin.HiveMindPilotPerks.Value && helm != null && !hijacked;
        if (wanted)
        {
            if (appliedShip != ship || appliedHelm != helm) // another ship or helm: move the modifiers over
            {
                // Clear the old helm and ship first so the modifiers never stack or stay behind on
                // a ship the hive mind has left.
                Remove();
                Apply(ship, helm);
            }
            return;
        }
        // Only runs when something is applied, so Remove and its log line don't fire on every idle
        // tick.
        if (!wanted && appliedShip != null)
        {
            Remove();
        }
    }

    public static void Remove()
    {
        if (appliedHelm != null)
        {
            appliedHelm.Stats.RemoveModifier(Source);
        }
        if (appliedShip != null)
        {
            appliedShip.Stats.RemoveModifier(Source);
            Plugin.Log.LogInfo("Void Hive Mind: pilot skill tree off");
        }
        appliedHelm = null;
        appliedShip = null;
    }

    private static void Apply(PlayerControlledShip ship, Helm helm)
    {
        // Loaded once on first use; an empty list is kept as well and never reloaded.
        pilotPerks ??= LoadPilotTree();

        List<StatMod> helmMods = new(), shipMods = new();
        foreach (PerkBuff perk in pilotPerks)
        {
            // The copy keeps the InformationSource change off the perk asset's own mods. Levels is
            // never empty here, so [^1] is the top level.
            List<StatMod> mods = perk.Levels[^1].Mods.DeepCopy(); // the game's own DeepCopy
            foreach (StatMod mod in mods)
            {
                mod.Mod.InformationSource = perk;
            }
            // Perks aimed at any other target are left out.
            if (perk.Target == PerkBuffTarget.CellModule)
            {
                helmMods.AddRange(mods);
            }
            else if (perk.Target == PerkBuffTarget.Ship)
            {
                shipMods.AddRange(mods);
            }
        }

        helm.Stats.ApplyModifiers(helmMods, Source, true);
        ship.Stats.ApplyModifiers(shipMods, Source, true);
        // Remembered so Remove can undo both and Tick can tell when the ship or helm changes.
        appliedHelm = helm;
        appliedShip = ship;
        Plugin.Log.LogInfo($"Void Hive Mind: pilot skill tree on ({pilotPerks.Count} perks maxed: {helmMods.Count} helm and {shipMods.Count} ship modifiers)");
    }

    // Every purchasable PerkBuff of every pilot perk tree, looked up by its asset id in the perk container.
    private static List<PerkBuff> LoadPilotTree()
    {
        List<PerkBuff> perks = new();
        PerkTreeContainer trees = PerkTreeContainer.Instance;
        PerkBuffContainer buffs = PerkBuffContainer.Instance;
        foreach (PerkTreeDef def in trees.AssetDescriptions.Where(def => def != null && def.perkTree == EPerkTree.PilotPerkTree))
        {
            if (def.Asset == null || def.Asset.Perks == null)
            {
                continue;
            }
            foreach (ResourceAssetRef buffRef in def.Asset.Perks)
            {
                PerkBuff perk = buffs.GetAssetDefById(buffRef.AssetGuid, true)?.Asset;
                // Skips missing perks, perks that can't be bought and perks without levels, so
                // Apply can always take the last level.
                if (perk == null || perk.BuyingDisabled || perk.Levels == null || perk.Levels.Count == 0)
                {
                    continue;
                }
                perks.Add(perk);
                Plugin.Log.LogInfo($"Void Hive Mind pilot perk: {perk.DisplayName} (level {perk.Levels.Count}, {perk.Target}): " +
                    string.Join("; ", perk.Levels[^1].Mods.Select(mod => mod.Description())));
            }
        }
        return perks;
    }

    /// <summary>
    /// Empty marker; only its identity matters to the stat system.
    /// </summary>
    private sealed class HiveMindSource : IModifierSource
    {
    }
}
