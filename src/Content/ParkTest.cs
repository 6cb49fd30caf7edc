/*
 * Runs a set of parking trials started from chat and reports how each went. Command checks for the
 * host and an engaged autopilot, resets the tallies and starts the first trial through Next. Tick
 * is then fed the ship and its ParkingCore each step; it gathers this trial's figures and ends the
 * trial either 15 s after the core first reports Parked or after 120 s without that. Finish scores
 * and reports the trial, and Next either picks a fresh Target and clears the per-trial fields or
 * prints the summary. ParkLog reads Active and Trial to tag its rows.
 */
using System.Collections.Generic;
using System.Linq;
using CG.Space;
using Photon.Pun;
using UnityEngine;
using VoidManager.Utilities;

namespace VoidDrones.Content;
/// <summary>Runs a series of parkings from the host's chat, reporting each result there.</summary>
/// <remarks>
/// Every trial measures how long parking takes and how it went there.
/// </remarks>
internal static class ParkTest
{
    private static int total;
    private static bool nearStructures;
    private static float trialStart, parkedAt, longestReverse, reverseFor;
    private static float overshoot, fastNear, worstHold;
    private static float startDistance;
    private static int replans;
    private static ParkStep lastStep;
    private static int successes;
    private const float HoldSeconds = 15f;
    private const float TimeLimit = 120f;
    private static readonly List<string> Results = new List<string>();
    private static readonly List<float> Times = new List<float>();

    public static bool Active { get; private set; }
    public static int Trial { get; private set; }
    public static Vector3 Target { get; private set; }

    public static string Command(string arguments)
    {
        // "stop" is checked before the host check, so anyone can end a run; Stop ignores it when
        // no run is active.
        string[] words = (arguments ?? "").Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0 && words[0] == "stop") { Stop("stopped"); return "stopped"; }
        if (!PhotonNetwork.IsMasterClient) return "host only";
        if (DroneAutopilot.Engaged == null) return "engage cruise mode with a powered Void Hive Mind first (it does the flying)";
        // Only a leading number sets the count, clamped to 1–50: "80 structure" gives 50, but
        // "structure 5" gives the default 10.
        total = (words.Length > 0 && int.TryParse(words[0], out int requested)) ? Mathf.Clamp(requested, 1, 50) : 10;

        nearStructures = words.Contains("structure");
        Trial = 0;
        successes = 0;
        Results.Clear();
        Times.Clear();
        Active = true;
        Plugin.Log.LogInfo($"Park test: {total} parkings {(nearStructures ? "beside structures" : "in open space")}; flight recorded to {ParkLog.FilePath}");
        // Next sets Trial to 1. Whenever it returns false it has already cleared Active through
        // Stop.
        if (!Next(CG.Game.ClientGame.Current?.PlayerShip)) return "no target found";
        return $"{total} parkings {(nearStructures ? "beside structures" : "in open space")}; results in chat";
    }

    public static void Tick(PlayerControlledShip ship, ParkingCore core, Vector3 position, Vector3 velocity, Vector3 flatForward)
    {
        if (!Active) return;
        if (ship == null || DroneAutopilot.Engaged == null)
        {
            Stop("the Void Hive Mind stopped flying (cruise mode off, a jump, or a collision)");
            return;
        }

        float now = Time.time, dt = Time.fixedDeltaTime;
        Vector3 spot = new Vector3(core.Spot.X, core.Spot.Y, core.Spot.Z);
        Vector3 stage = new Vector3(core.Stage.X, core.Stage.Y, core.Stage.Z);
        Vector3 towards = Vector3.ProjectOnPlane(spot - stage, Vector3.up).normalized;
        float off = Vector3.Distance(position, spot), speed = velocity.magnitude;
        // Velocity in the ship's facing frame. World forward stands in when the flat forward is
        // nearly zero.
        Vector3 local = Quaternion.Inverse(Quaternion.LookRotation(flatForward.sqrMagnitude > 0.01f ? flatForward : Vector3.forward)) * velocity;

        // Long reverses are what made parking feel hopeless, so they are counted.
        reverseFor = local.z < -2f && -local.z > 0.7f * speed ? reverseFor + dt : 0f;
        // reverseFor counts unbroken seconds spent moving backwards faster than 2 m/s, with the
        // backward part over 70% of the speed. Any other step resets it to 0.
        longestReverse = Mathf.Max(longestReverse, reverseFor);

        // How far past the spot along the level stage-to-spot direction, counted only in the Final
        // and Parked steps. Positions short of the spot give negatives, which never lift it above
        // its 0 start.
        if (core.Step == ParkStep.Final || core.Step == ParkStep.Parked)
            overshoot = Mathf.Max(overshoot, Vector3.Dot(position - spot, towards));
        if (off < 30f) fastNear = Mathf.Max(fastNear, speed);

        if (core.Step != lastStep)
        {
            // Each return to Approach from another step counts as a replan. Next sets lastStep to
            // Approach, so the opening approach is not counted.
            if (core.Step == ParkStep.Approach && lastStep != ParkStep.Approach) replans++;
            lastStep = core.Step;
        }

        // parkedAt is set only the first time. Leaving Parked later does not restart the 15 s
        // hold, and worstHold still includes the drift.
        if (core.Step == ParkStep.Parked && parkedAt < 0f) parkedAt = now;

        if (parkedAt >= 0f)
        {
            worstHold = Mathf.Max(worstHold, off);
            if (now - parkedAt >= HoldSeconds) { Finish(parked: true, core); Next(ship); return; }
        }
        else if (now - trialStart > TimeLimit)
        {
            Finish(parked: false, core);
            Next(ship);
        }
    }

    private static void Finish(bool parked, ParkingCore core)
    {
        // A parked trial's time stops at the first Parked, so the hold is not counted.
        float time = parked ? parkedAt - trialStart : Time.time - trialStart;
        // A trial passes only if it parked, stayed within 10 m during the hold, and never reversed
        // for more than 10 s at a stretch.
        bool held = parked && worstHold < 10f && longestReverse <= 10f;
        if (held) { successes++; Times.Add(time); }

        string line = $"Park test {Trial}/{total}: {(parked ? $"parked in {time:0} s" : $"NOT parked after {time:0} s")} from {startDistance:0} m; "
            + $"overshoot {overshoot:0.0} m, fastest within 30 m {fastNear:0.0} m/s, longest reverse {longestReverse:0.0} s, "
            + $"held within {worstHold:0.0} m, back to staging {replans}x; engine {core.ForwardAccel:0} m/s^2, drag {core.K:0.0000}" + (held ? "" : "  <-- FAIL");
        Results.Add(line);
        Plugin.Log.LogInfo(line);
        Messaging.Echo(line, true);
    }

    private static bool Next(PlayerControlledShip ship)
    {
        if (!Active) return false;
        if (Trial >= total)
        {
            Times.Sort();
            // Times holds only passing trials. Index Count/2 on the sorted list takes the upper
            // middle, so with 4 times it is the third.
            string summary = $"Park test done: {successes}/{total} parked, held and never over 10 s in reverse"
                + (Times.Count > 0 ? $"; time to park median {Times[Times.Count / 2]:0} s, worst {Times[Times.Count - 1]:0} s" : "");
            Plugin.Log.LogInfo(summary);
            Messaging.Echo(summary, true);
            Active = false;
            return false;
        }
        if (ship == null) { Stop("no ship"); return false; }

        Trial++;
        Vector3? target = nearStructures ? StructureTarget(ship) : OpenTarget(ship);
        if (target == null) { Stop("no clear place for a test spot found nearby"); return false; }

        Target = target.Value;

        trialStart = Time.time;
        parkedAt = -1f;
        worstHold = fastNear = overshoot = reverseFor = longestReverse = 0f;
        replans = 0;
        lastStep = ParkStep.Approach;
        startDistance = Vector3.Distance(ship.transform.position, Target);
        Plugin.Log.LogInfo($"Park test {Trial}/{total}: target {Target} ({startDistance:0} m away)");
        return true;
    }

    private static void Stop(string why)
    {
        if (!Active) return;
        Active = false;
        // Trial - 1 treats the trial in progress as not completed.
        string line = $"Park test stopped after {Trial - 1} of {total}: {why}";
        Plugin.Log.LogInfo(line);
        Messaging.Echo(line, true);
    }

    /// <summary>A point between 350 and 550 m away with nothing within 200 m of it.</summary>
    private static Vector3? OpenTarget(PlayerControlledShip ship)
    {
        Vector3 from = ship.transform.position;
        // The seed depends only on Trial, so trial 3 always draws the same bearings, ranges and
        // heights relative to wherever the ship is.
        System.Random random = new System.Random(Trial * 7919 + 17);
        for (int attempt = 0; attempt < 24; attempt++)
        {
            float bearing = (float)(random.NextDouble() * 360.0);
            float range = 350f + (float)random.NextDouble() * 200f;
            // A level bearing at 350–550 m, raised or lowered by up to 30 m.
            Vector3 candidate = from + Quaternion.AngleAxis(bearing, Vector3.up) * Vector3.forward * range
                + Vector3.up * ((float)random.NextDouble() * 60f - 30f);

            // Mask ~4 leaves out layer 2. The ship's own colliders and anything with extents over
            // 3000 m do not count as obstacles, so a huge enclosing volume does not rule out every
            // candidate.
            Collider[] hits = Physics.OverlapSphere(candidate, 200f, ~4, QueryTriggerInteraction.Ignore);
            if (hits.All(c => c == null || c.transform.root == ship.transform.root || c.bounds.extents.magnitude > 3000f))
                return candidate;
        }
        return null;
    }

    /// <summary>The closest point on one of the nearest sizeable structures, taking them in turn from trial to trial.</summary>
    private static Vector3? StructureTarget(PlayerControlledShip ship)
    {
        Vector3 from = ship.transform.position;
        List<Collider> structures = new List<Collider>();
        foreach (Collider collider in Physics.OverlapSphere(from, 1500f, ~4, QueryTriggerInteraction.Ignore))
        {
            if (collider == null || collider.isTrigger) continue;
            if (collider.transform.root == ship.transform.root) continue;
            // Only colliders with extents between 15 m and 3000 m count as structures.
            if (collider.bounds.extents.magnitude > 3000f || collider.bounds.extents.magnitude < 15f) continue;
            OrbitObject orbit = collider.GetComponentInParent<OrbitObject>();
            // Other spacecraft and carryable objects are not structures to park beside.
            if (orbit is SpaceCraft || orbit is CG.Objects.CarryableObject) continue;
            structures.Add(collider);
        }
        if (structures.Count == 0) return null;

        structures.Sort((a, b) => Vector3.Distance(from, a.bounds.center).CompareTo(Vector3.Distance(from, b.bounds.center)));
        // Trials rotate through the nearest four: trial 1 and trial 5 both take the nearest, and
        // with two structures found the trials alternate between them.
        Collider picked = structures[(Trial - 1) % Mathf.Min(structures.Count, 4)];
        // The surface point of that collider nearest the ship's current position.
        return picked.ClosestPoint(from);
    }
}
