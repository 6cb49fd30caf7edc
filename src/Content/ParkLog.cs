using System.Globalization;
using System.IO;
using System.Text;

namespace VoidDrones.Content;
/// <summary>Writes one row of the drone's flight a tenth of a second while it is parking, to a file.</summary>
/// <remarks>
/// Nothing here is needed to fly. It exists so that the next setback is a measurement to start
/// from rather than a guess: what it was asking for, what it gave, the learned drag and engine
/// figures and where it was against the spot, all against the same clock.
/// </remarks>
internal static class ParkLog
{
    /// <summary>
    /// Held open between rows and flushed on every line.
    /// </summary>
    private static StreamWriter writer;
    private static float nextRow;

    /// <summary>Past this size the file is moved aside to .old and started again.</summary>
    private const long MaxBytes = 1024 * 1024 * 40;

    public static string FilePath
        => System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "VoidDrones_parking.csv");

    public static void Row(CG.Space.PlayerControlledShip ship, bool parking, ParkingCore core, UnityEngine.Vector3 position, UnityEngine.Vector3 velocity,
        UnityEngine.Vector3 desired, UnityEngine.Vector3 thrust, UnityEngine.Vector3 flatForward, bool controlled, bool avoiding, bool dodging,
        float turn, float yawRate, UnityEngine.Vector3 maxVelocity)
    {
        // One row per 0.1 s of game time at most.
        if (!parking || UnityEngine.Time.time < nextRow) return;
        nextRow = UnityEngine.Time.time + 0.1f;

        try
        {
            Open();
            UnityEngine.Vector3 spot = new UnityEngine.Vector3(core.Spot.X, core.Spot.Y, core.Spot.Z);
            UnityEngine.Vector3 stage = new UnityEngine.Vector3(core.Stage.X, core.Stage.Y, core.Stage.Z);
            V3 local = ParkingCore.ToLevel(new V3(velocity.x, velocity.y, velocity.z),
                new V3(flatForward.x, 0f, flatForward.z).Normalized);
            UnityEngine.Vector3 line = position - spot;

            StringBuilder row = new StringBuilder(256);
            row.Append(UnityEngine.Time.time.ToString("0.00", CultureInfo.InvariantCulture)).Append(',');
            // 0 outside a park test.
            row.Append(ParkTest.Active ? ParkTest.Trial : 0).Append(',');
            row.Append(core.Step).Append(',');
            row.Append(core.Killing ? 1 : 0).Append(',');
            row.Append(core.Coasting ? 1 : 0).Append(',');
            row.Append(controlled ? 1 : 0).Append(',');
            row.Append(avoiding ? 1 : 0).Append(',');
            row.Append(dodging ? 1 : 0).Append(',');

            Append(row,
                (position - spot).magnitude, (position - stage).magnitude,
                line.x, line.y, line.z,
                velocity.x, velocity.y, velocity.z,
                local.X, local.Y, local.Z,
                desired.x, desired.y, desired.z,
                thrust.x, thrust.y, thrust.z,
                turn, yawRate, core.K, core.ForwardAccel,
                maxVelocity.x, maxVelocity.y, maxVelocity.z);
            writer.WriteLine(row.ToString());
        }
        catch (System.Exception exception)
        {
            Plugin.Log.LogWarning("Parking recorder: " + exception.Message);
            Close();
            // A failing file is tried again only after 30 s, so a locked file does not warn every
            // tick.
            nextRow = UnityEngine.Time.time + 30f;
        }
    }

    private static void Append(StringBuilder line, params float[] values)
    {
        for (int i = 0; i < values.Length; i++)
        {
            // Invariant culture keeps a decimal comma from splitting one number across two
            // columns.
            line.Append(values[i].ToString("0.###", CultureInfo.InvariantCulture));
            if (i < values.Length - 1) line.Append(',');
        }
    }

    private static void Open()
    {
        // Reopens once the open file reaches MaxBytes, 40 MiB, so it can be moved aside.
        if (writer != null && writer.BaseStream.Length < MaxBytes) return;
        Close();
        if (File.Exists(FilePath) && new FileInfo(FilePath).Length >= MaxBytes)
        {
            // Only one older file is kept; an earlier .old is overwritten.
            File.Copy(FilePath, FilePath + ".old", true);
            File.Delete(FilePath);
        }

        bool fresh = !File.Exists(FilePath);
        writer = new StreamWriter(FilePath, true) { AutoFlush = true };
        // The header goes only into a new file, since rows are appended to an existing one.
        if (fresh) writer.WriteLine(
            "time,trial,step,stopping,coasting,controlled,avoiding,dodging,"
            + "toSpot,toStage,relX,relY,relZ,vX,vY,vZ,vRight,vUp,vFwd,"
            + "wantX,wantY,wantZ,thrustRight,thrustUp,thrustFwd,turn,yawRate,drag,engine,"
            + "vmaxRight,vmaxUp,vmaxFwd");
    }

    public static void Close()
    {
        writer?.Dispose();
        writer = null;
    }
}
