// Stand-in for the game's content (not available here): the enemy craft the plug-in clones or spawns, and the shapes the content files share.
using System.Collections.Generic;
using System.Linq;
using CG;
using CG.Game.SpaceObjects.Controllers;
using CG.Game.SpaceObjects.Controllers.ImpulseJumping;
using CG.Ship.Shield;
using CG.Space;
using CG.Space.Projectiles;
using Client.Player.Interactions;
using Gameplay.Loot;
using Gameplay.NPC.AI;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;

namespace RuntimeAssets
{
    internal static partial class GameContent
    {
        /// <summary>The HOLLOW Reclaimer (the carrier's base) and the REMNANT interceptor wing with its fighter.</summary>
        static partial void Enemies()
        {
            var fighter = ContentKit.Craft<SpaceCraft>("Interceptor_REMNANT_Fighter_Small", "b0a7c2e1d4f6480a9e3c5b7d1f2a4c61",
                "REMNANT Interceptor", "A light REMNANT fighter that hunts in wings.", 3, 300f);
            fighter.MaximumSpeed = 260f;
            ContentKit.Piece(fighter.transform, "GFX_Interceptor_Body", new Vector3(3f, 1f, 6f), Vector3.zero, ContentKit.Hull("REMNANT_Interceptor_Hull"));
            ContentKit.Piece(fighter.transform, "GFX_Interceptor_Wings", new Vector3(8f, 0.3f, 2f), new Vector3(0f, 0f, -1f), ContentKit.Hull("REMNANT_Interceptor_Hull"));
            ContentKit.Node(fighter.transform, "Engine_Trail").AddComponent<TrailRenderer>().sharedMaterial = ContentKit.Material("REMNANT_Trail_VFX", "HDRP/Unlit", ("_UnlitColor", new Color(0.3f, 0.8f, 1f)));
            ContentKit.Node(fighter.transform, "HitBox", 12).AddComponent<BoxCollider>().size = new Vector3(3f, 1f, 6f);
            ContentKit.Node(fighter.transform, "Detection", 12).AddComponent<SphereCollider>().isTrigger = true;
            ContentKit.Weapons(fighter, 1);

            var swarm = ContentKit.Craft<Swarm>("Swarm_REMNANT_Interceptor_Small", "b0a7c2e1d4f6480a9e3c5b7d1f2a4c62",
                "Interceptor Wing", "A wing of REMNANT interceptors.", 3, 1f);
            swarm.gameObject.AddComponent<SwarmController>().droneRef = new CloneStarObjectRef { AssetGuid = fighter.ContainerGuid };

            var reclaimer = ContentKit.Craft<SpaceCraft>("Interceptor_HOLLOW_Reclaimer", "b0a7c2e1d4f6480a9e3c5b7d1f2a4c63",
                "HOLLOW Reclaimer", "A HOLLOW salvage vessel, shielded and heavily armed.", 3, 6000f);
            reclaimer.MaximumSpeed = 140f;
            reclaimer.Size = 4f;
            reclaimer.gameObject.layer = 12;
            reclaimer.gameObject.AddComponent<SphereCollider>().isTrigger = true;
            var hull = ContentKit.Hull("HOLLOW_Reclaimer_Hull");
            ContentKit.Piece(reclaimer.transform, "GFX_Reclaimer_Hull", new Vector3(18f, 8f, 40f), Vector3.zero, hull, ContentKit.Material("HOLLOW_Reclaimer_GlowPalette", "HDRP/Lit", ("_EmissiveColor", new Color(0.6f, 0.2f, 1f))));
            // The claws are destroyable parts, each with its collider on the default layer (not a hull layer).
            foreach (var (side, x) in new[] { ("L", -11f), ("R", 11f) })
            {
                var claw = ContentKit.Piece(reclaimer.transform, "GFX_Reclaimer_Claw_" + side, new Vector3(4f, 3f, 16f), new Vector3(x, 0f, 14f), hull);
                claw.layer = 0;
                claw.AddComponent<BoxCollider>().size = new Vector3(4f, 3f, 16f);
                claw.AddComponent<DestroyableComponent>().HitPoints = 800f;
            }
            ContentKit.Piece(reclaimer.transform, "GFX_Reclaimer_Hull_LOD1", new Vector3(18f, 8f, 40f), Vector3.zero, hull);
            ContentKit.Node(reclaimer.transform, "Thruster_VFX").AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial =
                ContentKit.Material("HOLLOW_Thruster_Particle", "HDRP/Unlit", ("_UnlitColor", new Color(0.7f, 0.3f, 1f)));
            var shield = ContentKit.Node(reclaimer.transform, "Shield", 12);
            shield.AddComponent<Shield>();
            shield.AddComponent<SphereCollider>().radius = 30f;
            var bubble = ContentKit.Piece(reclaimer.transform, "ShieldBubble_FX", new Vector3(50f, 50f, 50f), Vector3.zero, ContentKit.Material("HOLLOW_Shield_Bubble", "HDRP/Unlit", ("_UnlitColor", new Color(0.5f, 0.2f, 1f, 0.3f))));
            bubble.AddComponent<EnemyShieldFX>().ShieldRenderer = bubble.GetComponent<MeshRenderer>();
            reclaimer.gameObject.AddComponent<NpcImpulseJumper>().chargeDuration = 4f;
            ContentKit.Weapons(reclaimer, 2);
            var dropper = reclaimer.gameObject.AddComponent<LootOnDeathDropper>();
            dropper.ContainerGuid = new GUIDUnion("b0a7c2e1d4f6480a9e3c5b7d1f2a4c64");
            LootOnDeathDropperContainer.Instance.RegisterRuntimeAsset(dropper.ContainerGuid, new LootOnDeathDropperDef
            {
                Asset = dropper,
                LootRollAttempts = new List<LootRollAttempt>
                {
                    new LootRollAttempt { Rarity = LootRarities.Common, ChanceToRollLoot = 100f },
                    new LootRollAttempt { Rarity = LootRarities.Rare, ChanceToRollLoot = 40f },
                    new LootRollAttempt { Rarity = LootRarities.Epic, ChanceToRollLoot = 10f },
                },
            });
        }

        /// <summary>The shapes the content files share: inactive prefabs (kept out of the live scene until spawned), box meshes, materials, registry entries.</summary>
        internal static partial class ContentKit
        {
            internal static readonly Sprite Icon = Sprite.Create(new Texture2D(8, 8) { name = "Icon_Vanilla" }, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));

            /// <summary>An inactive root carrying T, a PhotonView, its container GUID and its registry entries.</summary>
            internal static T Prefab<T>(string name, string guid, string header, string body) where T : AbstractCloneStarObject
            {
                var root = new GameObject(name);
                root.SetActive(false);
                root.AddComponent<PhotonView>();
                var asset = root.AddComponent<T>();
                asset.ContainerGuid = new GUIDUnion(guid);
                CloneStarObjectContainer.Instance.RegisterRuntimeAsset(asset.ContainerGuid, new CloneStarObjectDef
                {
                    Asset = asset,
                    ContextInfo = ContextInfo.Create(Icon, header, body),
                });
                return asset;
            }

            /// <summary>An enemy craft with its faction, hit points, mover, AI and level data.</summary>
            internal static T Craft<T>(string name, string guid, string header, string body, int faction, float hitPoints) where T : SpaceCraft
            {
                var craft = Prefab<T>(name, guid, header, body);
                craft.faction = faction;
                craft.HitPoints = hitPoints;
                craft.MaxHitPoints.SetBaseValue(hitPoints);
                craft.gameObject.AddComponent<NpcShipMover>();
                var ai = craft.gameObject.AddComponent<NpcAI>();
                ai.Behaviours.Add(Node(craft.transform, "AI").AddComponent<BehSniperAttack>());
                LevelScalingObjectContainer.Instance.RegisterRuntimeAsset(craft.ContainerGuid,
                    new LevelScalingObjectDef { Asset = craft, LevelData = new[] { 1f, 1.25f, 1.5f, 2f } });
                return craft;
            }

            private static SyncedProjectile round;

            /// <summary>Gun mounts with an NPC shooter each: two shots of the NPC round (40 damage, 800 m/s, 2000 m), 1° spread, 1.5 s cooldown.</summary>
            internal static void Weapons(SpaceCraft craft, int guns)
            {
                if (round == null)
                {
                    var prefab = new GameObject("Projectile_NPC_Autocannon");
                    prefab.SetActive(false);
                    round = prefab.AddComponent<SyncedProjectile>();
                    round.Damage = new ModifiableFloat(40f);
                    round.Speed = new ModifiableFloat(800f);
                    round.Range = new ModifiableFloat(2000f);
                }
                for (var i = 0; i < guns; i++)
                {
                    var mount = Node(craft.transform, "Gun_" + i);
                    mount.transform.localPosition = new Vector3(i % 2 == 0 ? -2f : 2f, 0f, 3f);
                    var shooter = mount.AddComponent<NpcShooter>();
                    shooter.OrbitObject = craft;
                    shooter.Shots = Enumerable.Range(0, 2).Select(_ => new ShotConfig
                    {
                        Projectile = round,
                        SpreadVertical = new ModifiableFloat(1f), SpreadHorizontal = new ModifiableFloat(1f), Cooldown = new ModifiableFloat(1.5f),
                    }).ToList();
                    mount.AddComponent<Gameplay.NPC.NpcWeapon>();
                }
            }

            internal static GameObject Node(Transform parent, string name, int layer = -1)
            {
                var node = new GameObject(name) { layer = layer >= 0 ? layer : parent.gameObject.layer };
                node.transform.SetParent(parent, false);
                return node;
            }

            /// <summary>A box-shaped mesh piece with its renderer.</summary>
            internal static GameObject Piece(Transform parent, string name, Vector3 size, Vector3 position, params Material[] materials)
            {
                var piece = Node(parent, name);
                piece.transform.localPosition = position;
                var mesh = Box(name + "_Mesh", size);
                // One sub-mesh a material slot.
                mesh.subMeshCount = materials.Length;
                piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                piece.AddComponent<MeshRenderer>().sharedMaterials = materials;
                return piece;
            }

            /// <summary>A readable box mesh: 24 vertices (four a face), UVs over 0..1.</summary>
            internal static Mesh Box(string name, Vector3 size)
            {
                var h = size * 0.5f;
                var vertices = new List<Vector3>();
                var uv = new List<Vector2>();
                var triangles = new List<int>();
                foreach (var (n, u, v) in new[] { (Vector3.right, Vector3.forward, Vector3.up), (Vector3.left, Vector3.back, Vector3.up),
                    (Vector3.up, Vector3.right, Vector3.forward), (Vector3.down, Vector3.right, Vector3.back),
                    (Vector3.forward, Vector3.left, Vector3.up), (Vector3.back, Vector3.right, Vector3.up) })
                {
                    var start = vertices.Count;
                    foreach (var (a, b) in new[] { (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f) })
                    {
                        vertices.Add(Vector3.Scale(n + u * a + v * b, h));
                        uv.Add(new Vector2((a + 1f) * 0.5f, (b + 1f) * 0.5f));
                    }
                    triangles.AddRange(new[] { start, start + 2, start + 1, start + 2, start + 3, start + 1 });
                }
                return new Mesh { name = name, vertices = vertices.ToArray(), uv = uv.ToArray(), triangles = triangles.ToArray() };
            }

            internal static Material Material(string name, string shader, params (string property, Color colour)[] colours)
            {
                var material = new Material(Shader.Find(shader)) { name = name };
                foreach (var (property, colour) in colours) material.SetColor(property, colour);
                if (shader == "HDRP/Lit") { material.SetFloat("_Metallic", 0.4f); material.SetFloat("_Smoothness", 0.5f); }
                return material;
            }

            /// <summary>A lit hull material: base colour and a dim emissive glow.</summary>
            internal static Material Hull(string name) =>
                Material(name, "HDRP/Lit", ("_BaseColor", new Color(0.55f, 0.55f, 0.6f)), ("_EmissiveColor", new Color(0.4f, 0.25f, 0.05f)));
        }
    }
}
