// Stand-in for the game's client scene (not available here): what a running client game holds that the plug-in finds there.
using CG.Client.Player.HUD;
using CG.Space.Projectiles;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace CG.Game
{
    /// <summary>
    /// The scene a client game starts with: the main camera and its brain, the turret HUD with its unpowered screen,
    /// targeting frame, border and reticle, the turret feed effects with their volume, the projectile synchroniser and
    /// the local player with its EVA handler and its first-person camera.
    /// </summary>
    internal static class ClientScene
    {
        internal static void Build(ClientGame game)
        {
            var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            var camera = cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<HDAdditionalCameraData>();
            CinemachineBrainUpdater.Instance = cameraObject.AddComponent<CinemachineBrainUpdater>();
            CinemachineBrainUpdater.Instance.Camera = camera;

            var hudObject = new GameObject("HUD_WeaponControlScreen", typeof(RectTransform));
            hudObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var hud = hudObject.AddComponent<HUD_WeaponControlScreen>();
            hud.unpoweredGroup = Node(hudObject.transform, "UnpoweredGroup");
            hud.unpoweredGroup.SetActive(false);
            var label = Node(hud.unpoweredGroup.transform, "Label_Unpowered").AddComponent<TextMeshProUGUI>();
            label.text = "UNPOWERED";
            label.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            label.font.name = "HUD_Font_SDF";
            label.fontSharedMaterial = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "HUD_Font_SDF_Material" };
            var frame = Node(hudObject.transform, "WeaponControlFrame").AddComponent<WeaponControlFrame>();
            frame.upGizmo = Gizmo(frame.transform, "Gizmo_Up");
            frame.rightGizmo = Gizmo(frame.transform, "Gizmo_Right");
            frame.downGizmo = Gizmo(frame.transform, "Gizmo_Down");
            frame.leftGizmo = Gizmo(frame.transform, "Gizmo_Left");
            Gizmo(hudObject.transform, "ScreenBorder").gameObject.AddComponent<WeaponControlScreenBorder>();
            var reticle = Node(hudObject.transform, "Reticle").transform;
            Gizmo(reticle, "Reticle_Spread").gameObject.AddComponent<ReticleSpreadGizmo>();
            Gizmo(reticle, "Reticle_Hit").gameObject.AddComponent<ReticleHitGizmo>();
            Gizmo(reticle, "Reticle_SpinUp").gameObject.AddComponent<ReticleSpinUp>();
            Gizmo(reticle, "Reticle_ChargeUp").gameObject.AddComponent<ReticleChargeUp>();
            Gizmo(reticle, "Reticle_RayBeam").gameObject.AddComponent<ReticleRayBeam>();

            var feed = new GameObject("CameraWeaponFeedEffects").AddComponent<CameraWeaponFeedEffects>();
            feed.volume = new GameObject("TurretFeedVolume").AddComponent<Volume>();
            feed.volume.transform.SetParent(feed.transform, false);
            feed.volume.priority = 10f;
            feed.volume.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            feed.volume.sharedProfile.name = "TurretFeed_Profile";
            feed.volume.sharedProfile.Add<FilmGrain>(true).intensity.Override(0.2f);
            feed.volume.sharedProfile.Add<ChromaticAberration>(true).intensity.Override(0.1f);

            new GameObject("SyncedProjectilesSynchronizer").AddComponent<PlayerSyncedProjectilesShooter>();

            var player = new GameObject("LocalPlayer", typeof(PhotonView)).AddComponent<Player.LocalPlayer>();
            player.gameObject.AddComponent<Client.Player.Interactions.EvaHandler>();
            // The player's own view, at eye height, below the seats' scope cameras.
            var eyes = new GameObject("FirstPersonCamera").AddComponent<Cinemachine.CinemachineVirtualCamera>();
            eyes.transform.SetParent(player.transform, false);
            eyes.transform.localPosition = new Vector3(0f, 1.7f, 0f);
            eyes.Priority = 0;
            player.Faction = 1;
            player.OnPlayerShip = true;
            Player.LocalPlayer.Instance = player;
            game.Players.Add(player);
        }

        private static GameObject Node(Transform parent, string name)
        {
            var node = new GameObject(name, typeof(RectTransform));
            node.transform.SetParent(parent, false);
            return node;
        }

        private static Transform Gizmo(Transform parent, string name)
        {
            var gizmo = Node(parent, name);
            gizmo.AddComponent<Image>();
            return gizmo.transform;
        }
    }
}
