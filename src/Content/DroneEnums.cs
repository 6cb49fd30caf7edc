namespace VoidDrones.Content
{
    /// <summary>The drone types; the number indexes DroneTypeDef.All.</summary>
    public enum DroneType { Kinetic, Energy, Support }

    /// <summary>The upgrades a bay's mod rack can hold.</summary>
    internal enum DroneUpgrade { Plating, Wings, Thrusters }

    /// <summary>What happens on a drone's link; sent as an int.</summary>
    public enum LinkEvent { Launching, Recall, VoidJump, OutOfRange, Destroyed }

    /// <summary>A bay's cooldowns; sent as an int, and a message without one means Respawn.</summary>
    internal enum CooldownKind { Respawn, Mine }

    /// <summary>A drone's equipment; sent as an int. DroneSupport sends the repair plate as 2 and the
    /// shield device as 3.</summary>
    internal enum Equipment { Mine, Missile, RepairPlate = 2, ShieldDevice = 3, ClusterMissile, EnergyMissile, HeavyTorpedo }

    /// <summary>The first-use hints.</summary>
    internal enum Hint { Controller, Flight, HiveMind }

    /// <summary>The parking core's steps, in the order they are flown.</summary>
    internal enum ParkStep { Approach, Turn, Final, Parked }

    /// <summary>The player ship's kind, as far as parking goes.</summary>
    internal enum ShipKind { Unknown, Destroyer, Frigate }
}
