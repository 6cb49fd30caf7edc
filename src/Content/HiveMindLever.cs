/*
 * Tints a Void lever in the Hive Mind colours, then on each frame copies the label for its
 * three-way switch position onto the panel's clicker. Start gathers the switch action, the clicker
 * and the clicker's private label array. Update reads the switch value and swaps the label only
 * when the position changes.
 */
using CG;
using CG.Client.Player;
using CG.Client.Player.Interactions;
using CG.Ship.Modules.AutoMechanic;
using Gameplay.NPC.AI;
using HarmonyLib;
using Client.Player.Interactions;

using System;

using UnityEngine;
using UnityEngine.Rendering;

namespace VoidDrones.Content
{
    /// <summary>
    /// Void lever behaviour. Applies the Hive Mind look to the lever and keeps the panel's label in step
    /// with the position of its three-way switch.
    /// </summary>
    public class HiveMindLever : MonoBehaviour
    {
        private AutoMechanicAction action;
        private MultiOptionClicker clicker;
        private InteractionInfo[] labels;
        /// <summary>
        /// -1 matches no index, so the first valid frame always assigns a label.
        /// </summary>
        private int shown = -1;

        private void Start()
        {
            HiveMindVisuals.ApplyColours(gameObject);
            Plugin.Log.LogInfo("Void Hive Mind tiles: " + HiveMindVisuals.CoverTileDecal(gameObject));
            action = GetComponentInChildren<AutoMechanicAction>(true);
            clicker = GetComponentInChildren<MultiOptionClicker>(true);
            if (clicker != null) labels = Traverse.Create(clicker).Field("interactionInfos").GetValue<InteractionInfo[]>();
        }

        private void Update()
        {
            if (action == null || action.TriSwitch == null || clicker == null || labels == null || labels.Length == 0) return;
            int index = Mathf.Clamp(action.TriSwitch.Value, 0, labels.Length - 1);
            // A null entry leaves shown unchanged, so that position is retried on every later
            // frame.
            if (index == shown || labels[index] == null) return;
            shown = index;
            clicker.InteractionInfo = labels[index];
        }
    }
}
