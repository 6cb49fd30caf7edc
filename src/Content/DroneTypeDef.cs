/*
 * Holds one record per drone type, each naming its labels, recipe prefix, weapons, asset ids and
 * colour palette, in one fixed table. Get looks a record up by type by indexing that table
 * directly, so the order of the table is what maps each type to its record.
 */
using UnityEngine;

namespace VoidDrones.Content;

/// <summary>A drone type's names, weapons, asset ids and colours.</summary>
internal sealed class DroneTypeDef
{
    public DroneType Type;
    public string Label;
    public string RecipePrefix;
    public string DefaultWeapon;
    public string CoreWeapon;
    public GUIDUnion DroneGuid;
    public GUIDUnion CoreGuid;
    public DronePalette Palette;
    /// <summary>
    /// Built from Label on each read, for example "Kinetic" gives "Kinetic Void Drone Controller".
    /// </summary>
    public string ControllerName => Label + " Void Drone Controller";

    /// <summary>
    /// Get indexes this array by the enum's integer value, so each entry has to sit at the index
    /// equal to its Type's value; moving or inserting an entry changes which record every type
    /// gets.
    /// </summary>
    public static readonly DroneTypeDef[] All = {
        new DroneTypeDef {
            Type = DroneType.Kinetic,
            Label = "Kinetic",
            RecipePrefix = "Turret_Kinetic_",
            DefaultWeapon = "Benediction",
            CoreWeapon = "Litany",
            DroneGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b321"),
            CoreGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b311"),
            Palette = new DronePalette
            {
                Hue = 0.07f,
                WhiteTint = new Color(1f, 0.7f, 0.4f), // ex-white accents, warm
                StrongTint = new Color(1f, 0.42f, 0.06f),
                RampKeys = new[]
                {
                    new Color(0.15f, 0.04f, 0.01f), // 0: nothing lit
                    new Color(0.9f, 0.3f, 0.05f),
                    new Color(1f, 0.65f, 0.2f),
                    new Color(1f, 0.95f, 0.8f)
                }
            }
        },
        new DroneTypeDef {
            Type = DroneType.Energy,
            Label = "Energy",
            RecipePrefix = "Turret_Energy_",
            DefaultWeapon = "Confessor",
            CoreWeapon = "Shuriken",
            DroneGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b322"),
            CoreGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b313"),
            Palette = new DronePalette
            {
                Hue = 0.55f,
                WhiteTint = new Color(0.35f, 0.7f, 1f),
                StrongTint = new Color(0.1f, 0.55f, 1f),
                RampKeys = new[]
                {
                    new Color(0.02f, 0.05f, 0.15f),
                    new Color(0.1f, 0.35f, 0.9f),
                    new Color(0.3f, 0.9f, 1f),
                    new Color(0.85f, 1f, 1f)
                }
            }
        }
    };

    /// <summary>
    /// A type whose integer value is outside 0 to 1 throws IndexOutOfRangeException here, since the
    /// table has two entries.
    /// </summary>
    public static DroneTypeDef Get(DroneType type) => All[(int)type];
}
