// Stand-in for the game's content (not available here): the pilot perk tree and its buffs.
using System.Collections.Generic;
using Gameplay.Perks;
using ResourceAssets;
using UnityEngine;

namespace RuntimeAssets
{
    internal static partial class GameContent
    {
        /// <summary>The pilot perk tree: three buffs of three levels each (helm turning, ship thrust, ship top speed) and one
        /// that can't be bought.</summary>
        static partial void Perks()
        {
            var tree = ScriptableObject.CreateInstance<PerkTree>();
            tree.name = "PerkTree_Pilot";
            var buffs = new[]
            {
                Buff("Perk_Pilot_Turning", "Steady Hands", PerkBuffTarget.CellModule, StatType.Turning, 0.05f, false),
                Buff("Perk_Pilot_Thrust", "Full Throttle", PerkBuffTarget.Ship, StatType.Thrust, 0.05f, false),
                Buff("Perk_Pilot_TopSpeed", "Open Space", PerkBuffTarget.Ship, StatType.TopSpeed, 0.04f, false),
                Buff("Perk_Pilot_Evasion", "Barrel Roll", PerkBuffTarget.Ship, StatType.TopSpeed, 0.1f, true),
            };
            for (var i = 0; i < buffs.Length; i++)
            {
                var guid = new GUIDUnion(Kit1.Guid(0x221 + i));
                PerkBuffContainer.Instance.RegisterRuntimeAsset(guid, new PerkBuffDef { Asset = buffs[i] });
                tree.Perks.Add(new ResourceAssetRef(guid, false));
            }
            PerkTreeContainer.Instance.RegisterRuntimeAsset(new GUIDUnion(Kit1.Guid(0x220)), new PerkTreeDef { Asset = tree, perkTree = EPerkTree.PilotPerkTree });
        }

        /// <summary>A perk of three levels, each raising its stat by <paramref name="step"/> (0.05 = 5%).</summary>
        private static PerkBuff Buff(string name, string title, PerkBuffTarget target, StatType stat, float step, bool buyingDisabled)
        {
            var buff = ScriptableObject.CreateInstance<PerkBuff>();
            buff.name = name;
            buff.DisplayName = title;
            buff.Target = target;
            buff.BuyingDisabled = buyingDisabled;
            for (var level = 1; level <= 3; level++)
                buff.Levels.Add(new PerkBuffLevel { Mods = new List<StatMod> { new StatMod { Type = stat, Mod = new StatModifier { Value = step * level, Type = ModifierType.Multiplicative, InformationSource = title } } } });
            return buff;
        }
    }
}
