using System.Collections.Generic;
using CG;
using CG.Game;
using CG.Ship.Modules;
using CG.Ship.Modules.AutoMechanic;
using CG.Space;
using HarmonyLib;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;
using UnityEngine.Serialization;

namespace VoidDrones.Content
{
    // The crystal emissive ramp: brightness 1 is the base colour, anything above 1
    // brightens it. Driven per-frame so it can change with what the AI is doing.
    public class HiveMindGlow : MonoBehaviour
    {
        private CellModule module;
        private AutoMechanicAction lever;
        private float nextEnemyCheck;
        private bool enemiesNear;

        // The crystals' glow follows the ramp tint, so driving the tint is
        // what lights them.
        private const string Tint = "_Ramp_Color_Tint";
        /// <summary>
        /// Each entry keeps the colour from load time, so the intensity always scales from the
        /// original colour and changes never pile up.
        /// </summary>
        private readonly List<(Material Material, Color Base)> crystals = new List<(Material, Color)>();

        private void Start()
        {
            module = GetComponent<CellModule>();
            lever = GetComponentInChildren<AutoMechanicAction>(true);

            // Only this module's own crystal materials, searched under the
            // crystals child when there is one.
            var gemRoot = transform.Find("VoidDrones_HiveMindCrystals");
            foreach (var renderer in (gemRoot ?? transform).GetComponentsInChildren<Renderer>(true))
                // renderer.materials gives per-renderer instances, so each
                // crystal keeps its own base colour.
                foreach (var mat in renderer.materials)
                    if (mat != null && mat.name.StartsWith("VoidDrones_HiveMindCrystal")
                        && mat.HasProperty(Tint))
                        crystals.Add((mat, mat.GetColor(Tint)));
            // With no matching crystal materials, Update never runs.
            enabled = crystals.Count > 0;
        }

        private void Update()
        {
            float intensity;
            float t = Time.time;
            // Checked in order: unpowered dim, jump-ready pulse, evasive, then enemy or idle. The
            // first match wins.
            if (module == null || !module.IsPowered)
                intensity = 0.2f;
            else if (HiveMindJump.JumpReady)
                intensity = 1f + 1.5f * Mathf.Abs(Mathf.Sin(t * 5f));     // jump ready: bright pulse
            else if (lever != null && lever.TriSwitch != null && lever.TriSwitch.Value == 2)
                intensity = 0.45f;                                        // evasive
            else
            {
                // The sector scan runs at most once a second, and the cached result is used in
                // between.
                if (Time.time >= nextEnemyCheck)
                {
                    nextEnemyCheck = Time.time + 1f;
                    enemiesNear = EnemiesNear();
                }
                // The idle wave runs from 0.85 to 1.15, and the enemy pulse from 1 to 1.8.
                intensity = enemiesNear ? 1f + 0.8f * Mathf.Abs(Mathf.Sin(t * 6f)) // enemies near: quick pulse
                                        : 1f + 0.15f * Mathf.Sin(t * 1.2f);        // otherwise: slow "thinking"
            }

            foreach (var (material, baseColor) in crystals)
                if (material != null)
                    material.SetColor(Tint, new Color(
                        baseColor.r * intensity, baseColor.g * intensity, baseColor.b * intensity, baseColor.a));
        }

        // Any enemy-owned craft within 1500 units tightens the pulse.
        private bool EnemiesNear()
        {
            var ship = ClientGame.Current?.PlayerShip;
            if (ship == null || ship.Sector == null) return false;
            var origin = ship.transform.position;
            foreach (var obj in ship.Sector.OrbitObjects)
                if (obj is CG.Space.SpaceObjects.ISpaceCraft craft && obj.Valid() && !DroneController.IsDrone(obj)
                    && craft.IsObjectFromEnemyFaction(ship)
                    && (obj.transform.position - origin).sqrMagnitude < 1500f * 1500f)
                    return true;
            return false;
        }
    }
}
