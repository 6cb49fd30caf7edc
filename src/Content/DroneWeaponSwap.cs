/*
 * Exchanges a drone bay's weapon controller for another variant of the same type and tier. Options
 * builds the picker list, and IsAvailable decides what can be chosen from the stock weapon name or
 * fabricator unlocks. Request sends the swap to the master client, either directly or through
 * DroneWeaponMessage. There Swap checks everything again, uninstalls the old module and spawns the
 * new one in the same socket. It then moves cooldown state to the new view ID and starts
 * PowerBackOn to restore power. The check, uninstall, instantiate order matters: after the
 * uninstall the method no longer returns early.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using CG;
using CG.Space;
using CG.Ship.Hull;
using CG.Ship.Modules;
using ExitGames.Client.Photon;
using Gameplay.CompositeWeapons;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using ResourceAssets;
using UnityEngine;
using VoidManager.ModMessages;
using VoidManager.Utilities;

namespace VoidDrones.Content
{
    internal static class DroneWeaponSwap
    {
        // Variant picker order: same type and tier, sorted by the gun's own name.
        public static List<(ControllerVariant Variant, bool Available)> Options(ControllerVariant current)
        {
            var list = new List<(ControllerVariant, bool)>();
            // A null current variant gives an empty picker list.
            if (current == null) return list;
            var variants = DroneBayAssets.VariantsOf(current.Type.Type, current.Tier)
                .OrderBy(v => v.WeaponName);
            foreach (var variant in variants)
                list.Add((variant, variant == current || IsAvailable(variant)));
            return list;
        }

        // The stock gun is always available; composites need a session unlock.
        public static bool IsAvailable(ControllerVariant variant)
        {
            // This is a case-insensitive substring test: any WeaponName that contains the type's
            // DefaultWeapon counts as the stock gun.
            if (variant.WeaponName.IndexOf(variant.Type.DefaultWeapon,
                    System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // With no current game, ship or fabricator, only stock guns pass.
            var fabricator = CG.Game.ClientGame.Current?.PlayerShip?.GetModule<CG.Ship.Modules.FabricatorModule>();
            if (fabricator == null) return false;

            // Every asset GUID tied to the base recipe is collected, and one match among them is
            // enough to unlock the variant.
            var builds = DataTable<UpgradableAssetDataTable>.Instance
                .GetAllAssociatedAssetGuids(variant.BaseRecipeGuid);

            // Builds unlocked this session.
            if (builds.Any(guid => fabricator.SessionBasedUnlockPool.Contains(guid)))
                return true;

            // Builds in the fabricator's current craftable list count as well.
            if (fabricator.CurrentCraftableDataList != null)
                foreach (var craftable in fabricator.CurrentCraftableDataList.Craftables)
                    if (craftable != null && builds.Contains(craftable.AssetGuid))
                        return true;

            return false;
        }

        // A module cannot be edited, so swapping is a rebuild: the old weapon
        // is uninstalled and the requested controller builds in its socket.
        public static void Request(DroneBayModule bay, ControllerVariant target)
        {
            // The weapon module's Photon view ID names the bay across clients; Swap resolves it
            // back with PhotonView.Find.
            int viewId = bay.Weapon.photonView.ViewID;
            // The master swaps at once, while other clients send the view ID and the target GUID
            // as an int array for the master to rebuild.
            if (PhotonNetwork.IsMasterClient)
                Swap(viewId, target.Guid, PhotonNetwork.LocalPlayer);
            else
                ModMessage.Send("VoidDrones",
                    ModMessage.GetIdentifier(typeof(DroneWeaponMessage)),
                    PhotonNetwork.MasterClient,
                    new object[] { viewId, target.Guid.AsIntArray() }, true);
        }

        // Master-side. All swap checks happen here so a stale or hostile request
        // is refused before anything is spawned.
        internal static void Swap(int bayViewId, GUIDUnion targetGuid, Player requester)
        {
            // A missing view or a missing DroneBayModule leaves bay null, which the next check
            // logs and refuses.
            var bay = PhotonView.Find(bayViewId)
                ?.GetComponent<DroneBayModule>();
            var current = bay?.Variant;
            if (bay == null || current == null
                || !DroneBayAssets.TryGetVariant(targetGuid, out var target))
            {
                Plugin.Log.LogWarning($"Weapon swap for bay {bayViewId} by {requester?.NickName}: unknown bay or variant");
                return;
            }
            // Asking for the variant already fitted does nothing and logs nothing.
            if (target == current) return;

            // The old weapon must pass the game's upgrade check; any result other than Fine
            // refuses the swap.
            var deconstructCheck = CG.Game.Deconstruct.CanUpgradeModule(bay.Weapon);
            if (deconstructCheck != ConstructResult.Fine)
            {
                Plugin.Log.LogInfo($"Weapon swap for bay {bayViewId} by {requester?.NickName} refused: {deconstructCheck}");
                return;
            }
            // Type, tier and availability are checked again on the master, so a request built from
            // a stale picker list is still refused.
            if (target.Type != current.Type || target.Tier != current.Tier || !IsAvailable(target))
            {
                Plugin.Log.LogWarning($"Weapon swap for bay {bayViewId}: {target.WeaponName} is not available to this controller");
                return;
            }
            // ByBay is keyed by the same bay view ID, and while a live drone is registered there
            // the swap is refused.
            if (DroneController.ByBay.TryGetValue(bayViewId, out var drone) && drone != null)
            {
                Plugin.Log.LogInfo($"Weapon swap for bay {bayViewId} refused: drone is out");
                return;
            }

            var oldWeapon = bay.Weapon;
            var ship = CG.Game.ClientGame.Current.PlayerShip;
            // With no ship or no BuildSocketController the socket is null and the method stops
            // before anything is uninstalled.
            var socket = ship != null
                ? ship.Transform.GetComponent<CG.Game.SpaceObjects.Controllers.BuildSocketController>()
                    ?.GetSocketForModule(oldWeapon)
                : null;
            var assetDef = CompositeWeaponDataContainer.Instance.GetAssetDefById(target.Guid, true);
            if (socket == null || assetDef == null)
            {
                Plugin.Log.LogWarning($"Weapon swap for bay {bayViewId}: socket={socket != null} recipe={assetDef != null}");
                return;
            }

            // Power state is read before the uninstall, while the old module is still fitted.
            bool wasPowered = oldWeapon.IsPowered;
            ship.UninstallModule(oldWeapon, socket);

            var data = assetDef.Asset.Data;
            // The socket's view ID and the compact JSON of the asset reference travel under keys 1
            // and 0.
            var instantiationData = new Dictionary<byte, object>
            {
                { 1, socket.photonView.ViewID },
                { 0, JObject.FromObject(assetDef.Ref).ToString(Formatting.None) }
            };
            if (!oldWeapon.BuildingConstraints.AllowDeconstruction)
                instantiationData.Add(9, "X");
            // If the data needs extra Photon views, their IDs are allocated here and passed under
            // key 2.
            int extraViews = data.RequiredExtraPhotonViewCount();
            if (extraViews > 0)
            {
                var ids = new int[extraViews];
                for (int i = 0; i < ids.Length; i++) ids[i] = PhotonNetwork.AllocateViewID(false);
                instantiationData.Add(2, ids);
            }

            // Spawned at the socket and parented onto it.
            var rebuilt = (CellModule)CG.Network.ObjectFactory.InstantiateSpaceObjectByGUID(
                data.CoreElement.AssetGuid,
                socket.WorldPosition, socket.WorldRotation, instantiationData);
            rebuilt.SetSpatialParent(socket);
            // Cooldown state kept under the old bay view ID is moved to the rebuilt module's new
            // view ID.
            DroneCooldowns.Move(bayViewId, rebuilt.photonView.ViewID);

            Plugin.Log.LogInfo($"Bay {bayViewId} ({requester?.NickName}): {current.WeaponName} -> {target.WeaponName}, new view {rebuilt.photonView.ViewID}");
            Messaging.Notification($"{target.Type.ControllerName} now uses {target.WeaponName}", false);

            // If the old controller was powered, try to switch the rebuilt one back on.
            if (wasPowered)
                Plugin.Instance.StartCoroutine(PowerBackOn(rebuilt));
        }

        /// <summary>
        /// Polls every 0.5 s for up to 20 rounds, about 10 s in total. It stops early if the module
        /// or its PowerDrain disappears, or once it reports on. Otherwise it asks to switch on
        /// whenever CanTurnOn allows.
        /// </summary>
        private static System.Collections.IEnumerator PowerBackOn(CellModule rebuilt)
        {
            const float window = 10f;
            float waited = 0f;
            while (waited < window)
            {
                yield return new WaitForSeconds(0.5f);
                if (rebuilt == null || rebuilt.PowerDrain == null) yield break;
                if (rebuilt.PowerDrain.IsOn.Value)
                {
                    Plugin.Log.LogInfo($"Rebuilt controller {rebuilt.photonView.ViewID} powered back on");
                    yield break;
                }
                if (rebuilt.PowerDrain.CanTurnOn())
                    rebuilt.PowerDrain.RequestSetPowerState(true);
                waited += 0.5f;
            }
            Plugin.Log.LogInfo("Rebuilt controller: couldn't switch it back on (no power available)");
        }
    }

    /// <summary>
    /// Master-side receiver for Request. It drops the message on non-master clients and when there
    /// are fewer than two arguments or they are of the wrong types. It rebuilds the GUIDUnion from
    /// the int array and passes the sender on as the requester.
    /// </summary>
    public class DroneWeaponMessage : ModMessage
    {
        public override void Handle(object[] arguments, Player sender)
        {
            if (!PhotonNetwork.IsMasterClient || arguments == null || arguments.Length < 2) return;
            if (!(arguments[0] is int viewId) || !(arguments[1] is int[] ints)) return;
            DroneWeaponSwap.Swap(viewId, new GUIDUnion(ints), sender);
        }
    }
}
