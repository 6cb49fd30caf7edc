/*
 * Checks, through a launched drone and the ship's seat, that the Balance multipliers apply to the
 * bay weapon only while it serves a drone. It also checks that a relic in the ship's relic socket
 * changes drone damage and shield recharge. Finally, a weapon swap picked in the seat menu while
 * the drone is out must be refused but kept as PendingWeapon, then applied on the next seat leave
 * after a recall. Base damage and fire rate are always read before launch, so each expected value
 * is that base times a configured factor.
 */
using System.Linq;
using CG.Network;
using CG.Objects;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using VoidDrones.Content;
using Xunit;

namespace VoidDrones.Tests
{
    /// <summary>The Balance multipliers on the bay weapon, the relics' drone damage and shield recharge, and a refused weapon swap, through a launched drone and the seat.</summary>
    public class MendTests
    {
        [Fact]
        public void BalanceMultipliesTheBayWeaponWhileItServesADrone()
        {
            using var host = new Host(load: true);
            var bay = host.ShipWithController(DroneType.Energy);
            Assert.Contains("Confessor", bay.Variant.WeaponName);
            // Base values captured before launch; the multiplied values after launch are compared
            // against these.
            float damage = bay.Weapon.Damage.Value, fireRate = bay.Weapon.FireRate.Value;
            Assert.NotNull(Host.Launch(bay));
            Assert.Equal(damage * Plugin.ConfessorDamage.Value, bay.Weapon.Damage.Value, 3);
            Assert.Equal(fireRate * Plugin.ConfessorFireRate.Value, bay.Weapon.FireRate.Value, 3);
            // With the drone out, the launch key recalls it. Running RecallDelay plus 0.5 s lets
            // the recall finish, after which damage must be back at the base.
            Host.Tap(Plugin.LaunchKey.Value);
            HostLoop.Run(Plugin.RecallDelay.Value + 0.5f);
            Assert.Equal(damage, bay.Weapon.Damage.Value, 3);
        }

        [Fact]
        public void RelicsOnTheShipRaiseTheDroneDamageAndSlowTheShieldRecharge()
        {
            using var host = new Host(load: true);
            var bay = host.ShipWithController(DroneType.Kinetic);
            var ship = CG.Game.ClientGame.Current.PlayerShip;
            var socket = ship.transform.Find("RelicSocket").GetComponent<ModSocket>();
            var shieldRecharge = ship.GetComponentInChildren<CG.Ship.Shield.Shield>().Recharge;
            float damage = bay.Weapon.Damage.Value;
            // The relic goes into the socket before launch so the launched drone carries the
            // bonus; a SwarmDamageBonus of 0.25 expects 1.25 times the base damage.
            socket.Payload = (CarryableObject)ObjectFactory.InstantiateSpaceObjectByGUID(DroneRelics.SwarmResonanceGuid, Vector3.zero, Quaternion.identity, null);
            Assert.NotNull(Host.Launch(bay));
            Assert.Equal(damage * (1f + Plugin.SwarmDamageBonus.Value), bay.Weapon.Damage.Value, 3);
            // The shown cooldown is BoostCooldown divided by SwarmBoostRecharge, with at most one
            // decimal; 10 / 1.5 prints "6.7".
            Assert.Contains($"cooldown {Plugin.BoostCooldown.Value / Plugin.SwarmBoostRecharge.Value:0.#} s", host.Output);
            // Replacing the payload takes Swarm Resonance out. After one frame, damage returns to
            // base and the shield recharge drops to BaseValue times one minus the amplifier
            // penalty.
            socket.Payload = (CarryableObject)ObjectFactory.InstantiateSpaceObjectByGUID(DroneRelics.SignalAmplifierGuid, Vector3.zero, Quaternion.identity, null);
            HostLoop.RunFrame();
            Assert.Equal(damage, bay.Weapon.Damage.Value, 3);
            Assert.Equal(shieldRecharge.BaseValue * (1f - Plugin.AmplifierShieldPenalty.Value), shieldRecharge.Value, 3);
        }

        [Fact]
        public void ARefusedSwapKeepsThePickForTheNextSeatLeave()
        {
            using var host = new Host(load: true);
            var bay = host.ShipWithController(DroneType.Kinetic);
            // Another weapon that the fabricator's first tier offers.
            string installed = bay.Variant.WeaponName;
            var options = DroneWeaponSwap.Options(bay.Variant);
            // The pick is the first option that is both another variant and available; its index
            // is the N in the menu's wN link.
            int pick = options.FindIndex(option => option.Variant != bay.Variant && option.Available);

            // Setting the chair unavailable is how these tests seat the player; setting it back to
            // true is leaving the seat.
            bay.Weapon.TakeoverChair.IsAvailable = false;
            HostLoop.RunFrame();
            // The mouse goes down the seat menu until the pick's line is marked as hovered, and clicks it.
            var menu = Object.FindObjectsOfType<TMP_Text>().First(t => t.text.Contains("<link=\"w0\">"));
            // Starts at the top of the screen and moves the mouse down 5 pixels per frame until
            // link w{pick} is marked. It stops at the bottom if that never happens.
            for (float y = Screen.height; y > 0f && !menu.text.Contains($"<link=\"w{pick}\"><mark"); y -= 5f)
            {
                Mouse.current.position.Set(new Vector2(Screen.width / 2f, y));
                HostLoop.RunFrame();
            }
            Mouse.current.leftButton.Press();
            HostLoop.RunFrame();
            Mouse.current.leftButton.Release();
            Mouse.current.position.Set(Vector2.zero);
            Assert.Same(options[pick].Variant, bay.PendingWeapon);
            Assert.NotNull(Host.Launch(bay));
            bay.Weapon.TakeoverChair.IsAvailable = true;
            // Leaving the seat while the drone is out logs the refusal, yet the pick must still be
            // pending afterwards.
            HostLoop.RunFrame();
            Assert.Contains("refused: drone is out", host.Output);
            Assert.Same(options[pick].Variant, bay.PendingWeapon);

            // Back in the seat: recall the drone, then leave.
            bay.Weapon.TakeoverChair.IsAvailable = false;
            HostLoop.RunFrame();
            Host.Tap(Plugin.LaunchKey.Value);
            HostLoop.Run(Plugin.RecallDelay.Value + 0.5f);
            bay.Weapon.TakeoverChair.IsAvailable = true;
            HostLoop.RunFrame();
            // The swap log line is the installed weapon name, an arrow, then the picked one.
            Assert.Contains($"{installed} -> {options[pick].Variant.WeaponName}", host.Output);
        }
    }
}
