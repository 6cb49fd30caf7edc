// Stand-in for the game's content (not available here): the player turrets with their recipes, cores and chairs, their upgrade chains and the fabricator tables.
using System.Collections.Generic;
using System.Reflection;
using CG.Client.UserData;
using CG.Ship.Modules;
using CG.Ship.Object;
using CG.Space;
using Client.Player.Interactions;
using Gameplay.CompositeWeapons;
using Gameplay.CompositeWeapons.Effects;
using ResourceAssets;
using UI.Core;
using UnityEngine;

namespace RuntimeAssets
{
    internal static partial class GameContent
    {
        /// <summary>The fabricator tables (survivor and endless, three tiers each), then the turret families: each a core with its
        /// chair, a projectile and barrel, and one recipe a tier, chained lowest first in the upgrade table.</summary>
        static partial void Turrets()
        {
            var tables = DataTable<RuntimeAssetTable>.Instance;
            tables.SurvivorFabricatorData = Kit1.Fabricator("Survivor");
            tables.EndlessFabricatorData = Kit1.Fabricator("Endless");

            Kit1.Turret("Kinetic", "Benediction", "Benediction Autocannon", 3, 0x10, 45f, 2f, 1400f);
            Kit1.Turret("Kinetic", "Litany", "Litany Minigun", 3, 0x20, 12f, 12f, 1100f);
            Kit1.Turret("Kinetic", "Bestower", "Bestower Flak Cannon", 1, 0x30, 30f, 3f, 900f);
            Kit1.Turret("Energy", "Confessor", "Confessor Carronade", 3, 0x40, 80f, 1f, 1000f);
            // The Absolver Lance's assets carry its working name, Shuriken.
            Kit1.Turret("Energy", "Shuriken", "Absolver Lance", 3, 0x50, 120f, 0.5f, 1800f);
            Kit1.Turret("Energy", "Beamcaster", "Beamcaster", 1, 0x60, 60f, 0.5f, 1600f, "8c8b749b85d84524b84522731d829bb4");
        }

        /// <summary>The shapes of the player-side content: turrets, fabricator tables, craftable entries and plain prefabs.</summary>
        internal static class Kit1
        {
            /// <summary>A fixed GUID for a vanilla asset the plug-in finds by name.</summary>
            internal static string Guid(int n) => "d1e2f3a4b5c64d7e8f9a0b1c2d3e4" + n.ToString("x3");

            /// <summary>A fabricator table of three tiers, each with its (empty) craftable list.</summary>
            internal static FabricatorUpgradeData Fabricator(string purchaser)
            {
                var data = ScriptableObject.CreateInstance<FabricatorUpgradeData>();
                data.name = "FabricatorUpgradeData_" + purchaser;
                for (int tier = 0; tier < 3; tier++)
                {
                    var list = ScriptableObject.CreateInstance<CraftableDataList>();
                    list.name = $"CraftableDataList_{purchaser}_Tier{tier + 1}";
                    list.ResetRuntimeData();
                    data.FabricatorTiers.Add(new FabricatorTier { CraftableDataList = list });
                }
                return data;
            }

            /// <summary>Adds a craftable to the tier's list of both fabricator tables.</summary>
            internal static void Offer(GUIDUnion guid, int tier)
            {
                var tables = DataTable<RuntimeAssetTable>.Instance;
                foreach (var data in new[] { tables.SurvivorFabricatorData, tables.EndlessFabricatorData })
                    data.FabricatorTiers[Mathf.Min(tier, data.FabricatorTiers.Count - 1)].CraftableDataList.Craftables
                        .Add(new CraftableItem { CraftItemRef = new CraftableItemRef { AssetGuid = guid } });
            }

            /// <summary>The crafting rules and unlock entry of a craftable asset.</summary>
            internal static void Craftable(GUIDUnion guid, Object asset, CraftMethod method, int alloys, RarityType rarity)
            {
                var crafting = new CraftableItemDef { Asset = asset };
                crafting.SetCraftingRules(new CraftingRules
                {
                    CraftingMethod = method, CanBeRecycled = true,
                    Creation = new ResourceCurrency(ResourceType.Alloy, alloys), Recycle = new ResourceCurrency(ResourceType.Alloy, alloys / 2),
                });
                CraftingDataContainer.Instance.RegisterRuntimeAsset(guid, crafting);
                UnlockContainer.Instance.RegisterRuntimeAsset(guid, new UnlockItemDef { Asset = asset, rarity = rarity, UnlockOptions = new UnlockOptions() });
            }

            /// <summary>
            /// One turret family: a player-controlled core (Module_Turret_{kind}_{name}) with its takeover chair, seat, screen,
            /// lever and barrel pivot; a projectile (a charged ray for energy turrets) and a barrel; and <paramref name="tiers"/>
            /// recipes Turret_{kind}_{name}_MK1.. titled by <paramref name="title"/>, each offered at its fabricator tier.
            /// GUIDs are Guid(id) (core), id + 1 (projectile), id + 2 (barrel), id + 3 (the barrel's firing loop), id + 4 + tier (recipes) unless the first recipe's is given.
            /// </summary>
            internal static void Turret(string kind, string name, string title, int tiers, int id, float damage, float fireRate, float range, string firstRecipe = null)
            {
                var body = $"A player-controlled {kind.ToLowerInvariant()} turret.";
                var core = ContentKit.Prefab<CompositeWeaponModule>($"Module_Turret_{kind}_{name}", Guid(id), title, body);
                core.DisplayName = title;
                core.IsPlayerControlled = true;
                core.Damage = new ModifiableFloat(damage);
                core.FireRate = new ModifiableFloat(fireRate);
                core.Range = new ModifiableFloat(range);
                core.PowerDrain.IsOn.Value = true;
                Seat(core);
                if (name == "Beamcaster") RayCore(core);
                VirtualResources.Add(core.ContainerGuid, core.gameObject);
                ModuleContainer.Instance.RegisterRuntimeAsset(core.ContainerGuid, new ModuleDef { Asset = core, Category = ECategory.CloneProduct });
                WeaponCoreContainer.Instance.RegisterRuntimeAsset(core.ContainerGuid, new WeaponCoreDef { Asset = core });
                UnlockContainer.Instance.RegisterRuntimeAsset(core.ContainerGuid, new UnlockItemDef { Asset = core, UnlockOptions = new UnlockOptions() });

                var projectile = Projectile(kind, name, Guid(id + 1), damage, range);
                var barrel = Prefab<WeaponBarrelBase>($"Barrel_{kind}_{name}");
                ContentKit.Piece(barrel.transform, $"GFX_Barrel_{name}", new Vector3(0.4f, 0.4f, 3f), new Vector3(0f, 0f, 1.5f), ContentKit.Hull($"Barrel_{name}_Metal"));
                var audio = ContentKit.Node(barrel.transform, "Audio").AddComponent<ProjectileBarrelAudioEffects>();
                audio.fireLoopStudioEventEmitter = audio.gameObject.AddComponent<FMODUnity.StudioEventEmitter>();
                audio.fireLoopStudioEventEmitter.EventReference = new FMODUnity.EventReference
                    { Guid = new FMOD.GUID(new System.Guid(Guid(id + 3))), Path = $"event:/Weapons/{kind}/{name}/Fire_Loop" };
                var barrelGuid = new GUIDUnion(Guid(id + 2));
                WeaponBarrelContainer.Instance.RegisterRuntimeAsset(barrelGuid, new WeaponBarrelDef { Asset = barrel });

                var pivot = Element<WeaponPivotContainer, WeaponPivotDef>($"Pivot_{kind}_{name}", id + 8, new Vector3(1.2f, 0.6f, 1.2f));
                var casing = Element<WeaponCasingContainer, WeaponCasingDef>($"Casing_{kind}_{name}", id + 9, new Vector3(1f, 1f, 2f));
                var scope = Element<WeaponScopeContainer, WeaponScopeDef>($"Scope_{kind}_{name}", id + 10, new Vector3(0.3f, 0.3f, 0.8f));

                var chain = new List<ResourceAssetRef>();
                for (int tier = 0; tier < tiers; tier++)
                {
                    var guid = new GUIDUnion(tier == 0 && firstRecipe != null ? firstRecipe : Guid(id + 4 + tier));
                    var recipe = ScriptableObject.CreateInstance<CompositeWeaponData>();
                    recipe.name = $"Turret_{kind}_{name}_MK{tier + 1}";
                    recipe.ContainerGuid = guid;
                    recipe.Data = new CompositeWeapon
                    {
                        CoreElement = new WeaponCoreRef { AssetGuid = core.ContainerGuid },
                        PivotElement = new ResourceAssetRef(pivot, false),
                        CasingElement = new ResourceAssetRef(casing, false),
                        ScopeElement = new ResourceAssetRef(scope, false),
                        ProjectileElement = new WeaponProjectileRef { AssetGuid = projectile },
                        BarrelElements = new WeaponBarrelElements(),
                    };
                    recipe.Data.BarrelElements.Barrels[WeaponBarrelPresentationType.Bullet] = new WeaponBarrelRef { AssetGuid = barrelGuid };
                    if (tier == 0) core.CompositeDataRef = new ResourceAssetRef(guid, false);
                    VirtualResources.Add(guid, recipe);

                    var def = new CompositeWeaponDataDef { Asset = recipe };
                    ContextInfoField.SetValue(def, ContextInfo.Create(ContentKit.Icon, tier == 0 ? title : $"{title} Mk{tier + 1}", body));
                    def.SetPurchaseCategory(PurchasableItemSubCategory.ShipModule);
                    CompositeWeaponDataContainer.Instance.RegisterRuntimeAsset(guid, def);
                    Craftable(guid, recipe, CraftMethod.Multiple, 60 * (tier + 1), tier < 2 ? RarityType.Common : RarityType.Epic);
                    Offer(guid, tier);
                    chain.Add(new ResourceAssetRef(guid, false));
                }
                if (chain.Count > 1)
                {
                    var table = DataTable<UpgradableAssetDataTable>.Instance;
                    var chains = new List<UpgradableAsset>(table.UpgradableAssets ?? new UpgradableAsset[0]) { new UpgradableAsset { Assets = chain.ToArray() } };
                    table.UpgradableAssets = chains.ToArray();
                }
            }

            /// <summary>A recipe element (pivot, casing or scope): a prefab with its mesh, registered under Guid(id).</summary>
            private static GUIDUnion Element<TContainer, TDef>(string name, int id, Vector3 size)
                where TContainer : ResourceAssetContainer<TContainer, Component, TDef>, new() where TDef : ResourceAssetDef<Component>, new()
            {
                var root = new GameObject(name);
                root.SetActive(false);
                ContentKit.Piece(root.transform, "GFX_" + name, size, Vector3.zero, ContentKit.Hull(name + "_Metal"));
                var guid = new GUIDUnion(Guid(id));
                ResourceAssetContainer<TContainer, Component, TDef>.Instance.RegisterRuntimeAsset(guid, new TDef { Asset = root.transform });
                return guid;
            }

            /// <summary>The ray core's turning head (RotaterY with its detail) with the glass, the interior and its MK2 frame, and the gold floor trim.</summary>
            private static void RayCore(CompositeWeaponModule core)
            {
                var metal = ContentKit.Hull("Metal_GreyDark_Mat");
                var gold = ContentKit.Material("Gold_Detail_Mat", "HDRP/Lit", ("_BaseColor", new Color(0.9f, 0.7f, 0.3f)));
                var rotater = ContentKit.Piece(core.transform, "RotaterY", new Vector3(1.6f, 0.4f, 1.6f), new Vector3(0f, 1.8f, 0.4f), metal).transform;
                ContentKit.Piece(rotater, "RotaterY-Detail", new Vector3(1.7f, 0.1f, 1.7f), new Vector3(0f, 0.25f, 0f), gold);
                ContentKit.Piece(rotater, "GFX_Weapon_Core_S_Ray_Glass", new Vector3(1.2f, 0.8f, 0.1f), new Vector3(0f, 0.6f, 0.6f),
                    ContentKit.Material("Ray_Glass_Mat", "HDRP/Lit", ("_BaseColor", new Color(0.6f, 0.8f, 1f, 0.3f))));
                ContentKit.Piece(rotater, "GFX_Weapon_Core_S_Ray_Interior_LOD0", new Vector3(1.4f, 1f, 1f), new Vector3(0f, 0.6f, 0f), metal);
                ContentKit.Piece(rotater, "GFX_Weapon_Core_S_Ray_Interior_MK2_LOD0", new Vector3(1.5f, 1.1f, 0.2f), new Vector3(0f, 0.6f, -0.5f), metal,
                    ContentKit.Material("Ray_Emissive_Mat", "HDRP/Lit", ("_BaseColor", Color.white), ("_EmissiveColor", new Color(0.3f, 0.7f, 1f))));
                ContentKit.Piece(core.transform, "GFX_Weapon_Core_S_Ray_Floor_GoldDetail", new Vector3(2f, 0.05f, 2f), new Vector3(0f, 0.22f, 0f), gold);
            }

            private static readonly FieldInfo ContextInfoField = typeof(CompositeWeaponDataDef).GetField("contextInfo", BindingFlags.Instance | BindingFlags.NonPublic);

            /// <summary>An inactive prefab root (out of the live scene until instantiated) carrying T.</summary>
            internal static T Prefab<T>(string name) where T : Component
            {
                var root = new GameObject(name);
                root.SetActive(false);
                return root.AddComponent<T>();
            }

            /// <summary>The turret's seat: base, machinery, the seat holder with the takeover chair (also the core's chair) and its
            /// seated point, the scope camera, the targeting screen (with its Screen_On face), clicker, unseated point, deconstruct lever, mod socket and a barrel pivot.</summary>
            private static void Seat(CompositeWeaponModule core)
            {
                var root = core.transform;
                var metal = ContentKit.Hull("Turret_Paneling");
                ContentKit.Piece(root, "Module_Base1x1", new Vector3(2f, 0.2f, 2f), new Vector3(0f, 0.1f, 0f), metal);
                var machinery = ContentKit.Node(root, "GFX_Weapon_Core").transform;
                ContentKit.Piece(machinery, "GFX_Weapon_Core_Machinery_LOD0", new Vector3(1.4f, 1.6f, 1.2f), new Vector3(0f, 1f, 0.4f), metal,
                    ContentKit.Material("Turret_Glow", "HDRP/Lit", ("_BaseColor", Color.white), ("_EmissiveColor", new Color(1f, 0.5f, 0.1f))));
                ContentKit.Node(machinery, "Light_Core").AddComponent<Light>().color = new Color(1f, 0.6f, 0.2f);

                var seat = ContentKit.Node(ContentKit.Node(root, "SeatHolder").transform, "Seat").transform;
                ContentKit.Piece(seat, "GFX_Seat", new Vector3(0.6f, 1f, 0.6f), new Vector3(0f, 0.5f, -0.6f), metal);
                var chair = ContentKit.Node(seat, "Interactive_Chair_Turret").AddComponent<TakeoverChair>();
                chair.transform.localPosition = new Vector3(0f, 0.5f, -0.6f);
                ContentKit.Node(chair.transform, "SeatedPoint").transform.localPosition = new Vector3(0f, 0.4f, 0f);
                var screen = ContentKit.Piece(seat, "Module_PoweredTargetingScreen", new Vector3(0.8f, 0.5f, 0.05f), new Vector3(0f, 1.3f, 0f), metal);
                var face = ContentKit.Node(screen.transform, "GFX_TargetingScreen_Screen_On");
                face.transform.localPosition = new Vector3(0f, 0f, 0.03f);
                face.AddComponent<MeshFilter>().sharedMesh = new Mesh
                {
                    name = "Screen_On_Quad",
                    vertices = new[] { new Vector3(-0.35f, -0.2f, 0f), new Vector3(0.35f, -0.2f, 0f), new Vector3(-0.35f, 0.2f, 0f), new Vector3(0.35f, 0.2f, 0f) },
                    uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one },
                    triangles = new[] { 0, 2, 1, 2, 3, 1 },
                };
                face.AddComponent<MeshRenderer>().sharedMaterial = ContentKit.Material("Turret_Screen", "HDRP/Unlit", ("_UnlitColor", new Color(0.3f, 0.9f, 1f)));
                ContentKit.Node(root, "ChairClicker").AddComponent<BoxCollider>().size = new Vector3(1f, 1.5f, 1f);
                ContentKit.Node(root, "UnseatedPoint").transform.localPosition = new Vector3(0f, 0f, -1.5f);
                ContentKit.Piece(root, "Lever_Deconstruct", new Vector3(0.1f, 0.4f, 0.1f), new Vector3(0.8f, 0.4f, -0.8f), metal).AddComponent<CG.Client.Ship.Interactions.ModuleDeconstructButton>();
                var pivot = ContentKit.Node(root, "BarrelPivot");
                pivot.transform.localPosition = new Vector3(0f, 2f, 0.4f);
                pivot.AddComponent<WeaponBarrelBase>();
                ContentKit.Piece(pivot.transform, "GFX_Barrel", new Vector3(0.4f, 0.4f, 3f), new Vector3(0f, 0f, 1.5f), metal);
                var scope = ContentKit.Node(seat, "ScopeCamera").AddComponent<Cinemachine.CinemachineVirtualCamera>();
                scope.transform.localPosition = new Vector3(0f, 1.6f, 0f);
                // The mod rack with its one mod socket.
                ContentKit.Node(ContentKit.Node(root, "ModRackPivot").transform, "ModSocket").AddComponent<CG.Objects.ModSocket>();
                core.Chair = chair;
                core.TakeoverChair = chair;
            }

            /// <summary>The turret's shot: a round for kinetic turrets, a ray for energy ones (a charged ray for the Beamcaster).</summary>
            private static GUIDUnion Projectile(string kind, string name, string guid, float damage, float range)
            {
                WeaponProjectile shot;
                if (kind == "Energy")
                {
                    var ray = Prefab<RayProjectile>($"Projectile_{kind}_{name}{(name == "Beamcaster" ? "_ChargeRay" : "_Ray")}");
                    if (name == "Beamcaster") ray.gameObject.AddComponent<Gameplay.ChargeRayProjectileStretchVisualiser>();
                    ray.gameObject.AddComponent<LineRenderer>().sharedMaterial = ContentKit.Material($"{name}_Beam_VFX", "HDRP/Unlit", ("_UnlitColor", new Color(0.3f, 0.7f, 1f)));
                    shot = ray;
                }
                else
                {
                    shot = Prefab<WeaponProjectile>($"Projectile_{kind}_{name}_Round");
                    ContentKit.Piece(shot.transform, "GFX_Round", new Vector3(0.1f, 0.1f, 0.5f), Vector3.zero, ContentKit.Material($"{name}_Round_Glow", "HDRP/Unlit", ("_UnlitColor", new Color(1f, 0.7f, 0.3f))));
                }
                shot.Damage = damage;
                shot.Speed = kind == "Energy" ? 0f : 800f;
                shot.Range = range;
                var id = new GUIDUnion(guid);
                WeaponProjectileContainer.Instance.RegisterRuntimeAsset(id, new WeaponProjectileDef { Asset = shot });
                return id;
            }
        }
    }
}
