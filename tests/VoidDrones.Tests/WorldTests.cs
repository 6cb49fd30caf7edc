/*
 * Runs the game's world around the plug-in frame by frame. It covers the HOLLOW Carrier's health,
 * aim, damage, fire rate and single wing; wing members that lose their wing; drone scans marking
 * enemies; and a player who survives a jump after coming back from EVA. It also covers the
 * calamity bonus lengthening mission countdowns, the Hive Mind lever and cooldown, and the
 * settings page opened with F5. Most tests load the content and seat a controller on a ship first.
 * Each then advances time with HostLoop.Run or RunFrame, because the behaviour under test happens
 * in the host's updates rather than at the call.
 */
using System.IO;
using System.Linq;
using CG.Game.Missions;
using CG.Game.Player;
using CG.Game.Scenarios.Actions;
using CG.Network;
using CG.Ship.Modules;
using CG.Ship.Modules.AutoMechanic;
using CG.Ship.Object;
using CG.Ship.Scanning;
using CG.Space;
using CG.Space.Projectiles;
using Client.Player.Interactions;
using Gameplay.Ship.VoidJump;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using VoidDrones.Content;
using Xunit;

namespace VoidDrones.Tests
{
    /// <summary>The game's world around the plug-in, through the host's frames: NPCs, scanning, missions, interactables, the settings menu.</summary>
    public class WorldTests
    {
        [Fact]
        public void CarrierHasItsHealthFiresAndKeepsItsWingCap()
        {
            // The carrier jumps in within its guns' reach of the ship.
            using var host = new Host("[Carrier]\nDistance = 1500\n[Internal]\nConfigVersion = 30\n", load: true);
            var ship = host.ShipWithController(DroneType.Kinetic).GetComponentInParent<PlayerControlledShip>();
            host.Chat("/drones carrier");
            HostLoop.Run(1f);
            var carrier = Object.FindObjectsOfType<SpaceCraft>().Single(c => c.ContainerGuid == HollowCarrierAssets.CarrierGuid);
            Assert.Equal(Plugin.CarrierHealth.Value, carrier.HitPoints);

            // Waits 8 s plus three launch intervals, so the carrier has fired before and its wing
            // is out when the checks below run.
            HostLoop.Run(8f + Plugin.CarrierLaunchInterval.Value * 3f);
            // The next round the carrier fires, just out of the gun.
            var projectiles = Object.FindObjectOfType<SyncedProjectilesSynchronizer>().Projectiles;
            // Rounds already in flight are snapshotted, so only a round the carrier fires after
            // this point counts.
            var earlier = projectiles.ToList();
            SyncedProjectile shot = null;
            // Runs up to 600 frames, stopping at the first new carrier round; the frame advances
            // after each check.
            for (int frame = 0; frame < 600 && shot == null; frame++, HostLoop.RunFrame())
                shot = projectiles.FirstOrDefault(p => p != null && p.Source == carrier && !earlier.Contains(p));
            // The round must leave within 1.5° times one plus the spread setting of the line to
            // the ship; a spread of 0.5 allows 2.25°.
            Assert.True(Vector3.Angle(shot.transform.forward, ship.WorldPosition - shot.transform.position) < 1.5f * (1f + Plugin.CarrierSpread.Value));
            // Its rounds deal the scaled damage of the Reclaimer's round, and its guns fire again after their scaled cooldown.
            var gun = carrier.GetComponentInChildren<CG.Game.SpaceObjects.Controllers.NpcShooter>().Shots[0];
            // Expected damage is the Reclaimer gun's round damage times the carrier multiplier; 10
            // × 1.5 expects 15.
            Assert.Equal(gun.Projectile.Damage.Value * Plugin.CarrierWeaponDamage.Value, shot.Damage.Value, 3);
            float fired = Time.time;
            var burst = projectiles.ToList();
            shot = null;
            for (int frame = 0; frame < 600 && shot == null; frame++, HostLoop.RunFrame())
                shot = projectiles.FirstOrDefault(p => p != null && p.Source == carrier && !burst.Contains(p));
            // The gap between rounds must be the gun cooldown divided by the fire-rate factor,
            // within 0.05 s; a 2 s cooldown at rate 2 accepts 0.95 to 1.05 s.
            Assert.InRange(Time.time - fired, gun.Cooldown.Value / Plugin.CarrierFireRate.Value - 0.05f, gun.Cooldown.Value / Plugin.CarrierFireRate.Value + 0.05f);
            var sector = ship.Sector.OrbitObjects;
            // The ship's sector holds exactly one wing, however long the carrier has run, and more
            // than one wing member.
            Assert.Single(sector, o => o.ContainerGuid == HollowCarrierAssets.WingGuid);
            Assert.True(sector.Count(o => o.ContainerGuid == HollowCarrierAssets.WingMemberGuid) > 1);
        }

        [Fact]
        public void WingMembersWhoseWingIsGonePatrolRoundWhereTheyAre()
        {
            using var host = new Host(load: true);
            // A sector built directly, not the ship's, so no other enemies are around.
            var sector = new GameSessionSector { Id = 9000, Name = "No enemies" };
            var wing = (OrbitObject)ObjectFactory.InstantiateSpaceObjectByGUID(HollowCarrierAssets.WingGuid, Vector3.zero, Quaternion.identity, null);
            sector.AddOrbitObject(wing, true);
            // Two seconds let the wing put its members into the sector.
            HostLoop.Run(2f);
            int members = sector.OrbitObjects.Count(o => o.ContainerGuid == HollowCarrierAssets.WingMemberGuid);
            Assert.True(members > 0);

            wing.ApplyRawDamage(wing.HitPoints, null);
            // Five seconds after the wing dies are given for its members to notice.
            HostLoop.Run(5f);
            // Each member's patrol is moved once, to where it is; the new patrol is left as it is.
            Assert.Equal(members, host.Output.Split('\n').Count(l => l.Contains("its patrol target is gone")));
        }

        [Fact]
        public void DroneScanMarksANearEnemyAndNotAFarOne()
        {
            using var host = new Host(load: true);
            var bay = host.ShipWithController(DroneType.Kinetic);
            var ship = bay.GetComponentInParent<PlayerControlledShip>();
            var scanner = ship.GetComponent<ScanComponent>();
            // The ship's own scan reaches 50 m, so only a drone's scan can mark the enemies below.
            ship.passiveScanRadius.SetBaseValue(50f);
            var drone = Host.Launch(bay);
            // Places a faction-3 object straight above the drone at the given distance and adds it
            // to the ship's sector.
            OrbitObject Enemy(float distance)
            {
                var enemy = new GameObject("Enemy").AddComponent<OrbitObject>();
                enemy.faction = 3;
                enemy.transform.position = drone.transform.position + Vector3.up * distance;
                ship.Sector.AddOrbitObject(enemy, true);
                return enemy;
            }
            // Half and three times the drone scan radius; a radius of 400 puts them at 200 m and
            // 1200 m.
            var near = Enemy(Plugin.DroneScanRadius.Value * 0.5f);
            var far = Enemy(Plugin.DroneScanRadius.Value * 3f);
            HostLoop.Run(2f);
            Assert.True(scanner.GetScanFlags(near).HasFlag(ScanFlags.KnownToParent));
            Assert.False(scanner.GetScanFlags(far).HasFlag(ScanFlags.KnownToParent));
        }

        [Fact]
        public void PlayerBackAboardFromEvaSurvivesTheJump()
        {
            using var host = new Host(load: true);
            var ship = host.ShipWithController(DroneType.Kinetic).GetComponentInParent<PlayerControlledShip>();
            var drive = ship.GetModule<VoidDriveModule>();
            // Both engines of the void drive are set charging, as if by the local player.
            for (int i = 0; i < 2; i++) drive.SetEngineCharging(i, true, new PhotonMessageInfo(PhotonNetwork.LocalPlayer, 0, drive.photonView));
            // Runs 21 s of charging before the exit vector is set.
            HostLoop.Run(21f);
            ship.GetComponent<VoidJumpSystem>().ExitVectorSet(true);
            var player = LocalPlayer.Instance;
            // The player is put out in space, off the ship, before the lever is pulled.
            player.IsInSpace = true;
            player.OnPlayerShip = false;

            // The crew pulls the jump lever while the player is out, so the deserter warning's kill routine runs; the player then comes back aboard.
            drive.GetComponentInChildren<MultiOptionClicker>().Click();
            // One second lets the warning's routine start while the player is still out.
            HostLoop.Run(1f);
            player.IsInSpace = false;
            player.OnPlayerShip = true;
            // Ten seconds back aboard, during which the plug-in must clear the warning and the
            // player must stay alive.
            HostLoop.Run(10f);
            Assert.Contains("Cleared a stuck void jump deserter warning", host.Output);
            Assert.Equal(LifeState.IsAlive, player.State);
        }

        [Fact]
        public void CalamityBonusLengthensTheCountdownsAMissionStarts()
        {
            using var host = new Host(load: true);
            host.ShipWithController(DroneType.Kinetic);
            host.Chat("/drones carrier");
            // The bonus is read after the carrier command and must be positive for the stretched
            // times below to differ from the plain ones.
            float bonus = CalamityTime.BonusHere;
            Assert.True(bonus > 0f);
            // A 60 s countdown shown on the threat panel.
            var countdown = new WaitDuration { DurationMs = 60000 };
            countdown.BehDisplayTypes.ThreatPanelDisplay = true;
            var mission = new Mission(null, new MissionBehaviour[] { countdown }) { Id = 7 };
            var timer = new Timer("Sector_CalamityCountdown", 120000);
            mission.StartActions.Add(timer);
            var session = GameSessionManager.ActiveSession;
            // Swaps in a session whose quest holds mission 7; the finally block restores the old
            // one, so later tests see the original session.
            GameSessionManager.ActiveSession = new GameSession { ActiveQuest = new Gameplay.Quests.Quest { Missions = { [7] = mission } } };
            try
            {
                MissionManager.Instance.StartMission(7);
                // CompleteTime is in ms: now plus 60000 plus 60000 × bonus; a bonus of 0.5 adds
                // 30000.
                Assert.Equal((int)(Time.time * 1000f) + 60000 + (int)(60000 * bonus), countdown.CompleteTime);
                // The timer's 120000 ms becomes 120 s × (1 + bonus), in seconds; a bonus of 0.5
                // gives 180 s after now.
                Assert.Equal(Time.time + 120f * (1f + bonus), timer.DueTime, 2);
            }
            finally
            {
                // Ends the mission even when an assertion failed, so it does not stay active.
                MissionManager.Instance.EndMission(7, MissionResult.Failed);
                GameSessionManager.ActiveSession = session;
            }
        }

        [Fact]
        public void HiveMindLeverShowsTheFocusItIsSwitchedTo()
        {
            using var host = new Host(load: true);
            var ship = host.ShipWithController(DroneType.Kinetic).GetComponentInParent<PlayerControlledShip>();
            var module = ObjectFactory.InstantiateSpaceObjectByGUID(AutopilotAssets.AutopilotGuid, Vector3.zero, Quaternion.identity, null);
            module.transform.SetParent(ship.transform);
            // One second after parenting lets the Hive Mind set itself up on the ship.
            HostLoop.Run(1f);
            var lever = module.GetComponentInChildren<MultiOptionClicker>();
            // The old interaction info is kept, to show that the click replaced it with a new
            // object.
            var before = lever.InteractionInfo;
            lever.Click();
            HostLoop.RunFrame();
            var action = module.GetComponentInChildren<AutoMechanicAction>();
            // One click moves the switch from 0 to 1.
            Assert.Equal(1, action.TriSwitch.Value);
            Assert.NotSame(before, lever.InteractionInfo);
            Assert.EndsWith("_HiveMind", lever.InteractionInfo.name);
            // The switch started the action's cooldown, which a powered Hive Mind has none of.
            Assert.True(action.RemainingTime > 0f);
            ((CellModule)module).IsPowered = true;
            // One fixed step after powering is enough for the cooldown to reach zero.
            HostLoop.Run(Time.fixedDeltaTime);
            Assert.Equal(0f, action.RemainingTime);
        }

        [Fact]
        public void SettingsPageRebindsAKeyResetsATabAndSaves()
        {
            using var host = new Host();
            // F5 opens the settings; the tab labels are clicked in order, with one frame each for
            // the GUI to react.
            Host.Tap(Key.F5);
            foreach (var label in new[] { "Void Drones", "Flight & camera" })
            {
                GUIHost.Click(label);
                HostLoop.RunFrame();
            }
            // The slider change is applied to the entry on the next frame.
            GUIHost.SetValue("Mouse sensitivity", 0.2f);
            HostLoop.RunFrame();
            Assert.Equal(0.2f, Plugin.MouseSensitivity.Value);
            GUIHost.Click("Reset this tab");
            HostLoop.RunFrame();
            Assert.Equal(0.0935f, Plugin.MouseSensitivity.Value);

            // Clicking the key's button makes the next key tapped the new binding.
            GUIHost.Click("Launch / recall the drone");
            HostLoop.RunFrame();
            Host.Tap(Key.K);
            Assert.Equal(Key.K, Plugin.LaunchKey.Value);
            // The file is deleted before the second F5, so the rebound key found afterwards proves
            // a fresh save.
            File.Delete(host.ConfigFile);
            Host.Tap(Key.F5);
            Assert.Contains("LaunchDrone = K", File.ReadAllText(host.ConfigFile));
        }
    }
}
