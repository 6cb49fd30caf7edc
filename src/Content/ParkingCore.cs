namespace VoidDrones.Content;
/// <summary>The homing logic, with no Unity and no game in it, so it can be run offline.</summary>
/// <remarks>
/// It is given where we are now, how we are moving, which way we face and top speed, and
/// answers with the Thrust to hold. How fast to go is worked out ahead of time rather than
/// reacted to, because by the time braking hard is needed there is no time left to start.
/// Acceleration and drag are learned while it runs, taking how we were moving the tick
/// before, what we asked for, and what we did.
/// </remarks>
internal sealed class ParkingCore
{
    public V3 Spot, Stage, FinalNose;
    public V3? Objective;
    public bool Climbing;
    public ParkStep Step = ParkStep.Approach;
    public float StepTime;
    public bool Coasting;
    public bool Killing;

    /// <summary>The share of the learned acceleration that the speed profiles plan to brake with.</summary>
    public float BrakeShare = 0.5f;

    /// <summary>Seconds over which a difference between wanted and actual speed is closed.</summary>
    public float TrackTime = 0.5f;
    public float ApproachCap = 45f, FinalCap = 10f, HoldCap = 2f;
    public float TurnZone = 40f, ArriveRadius = 15f, ParkRadius = 4f;
    public float ParkSpeed = 0.5f, DriftSpeed = 0.8f, DriftRadius = 8f;
    public float LineLost = 40f, GiveUpRadius = 150f;
    public float ClimbHeight = 80f, ClimbRadius = 400f, DescendRadius = 100f;

    /// <summary>What the engine is set to give, until flying has taught us better.</summary>
    public float K = 0.007f, ForwardAccel = 25f;
    /// <summary>
    /// Starting uncertainty of the two learned figures, engine first and drag second; the larger it
    /// is, the faster early samples move that estimate.
    /// </summary>
    private float p00 = 100f, p11 = 1f / 10000f;
    public V3 Thrust, Nose, DesiredVelocity, Goal;

    private V3 lastVelocity, lastThrust;
    private bool haveLast;

    /// <summary>Called whenever a new job is given, so none of the last one shows in its result.</summary>
    public void Restart()
    {
        this.Step = ParkStep.Approach;
        this.StepTime = 0f;
        this.Coasting = false;
        this.haveLast = false;
    }

    public void Update(V3 pos, V3 vel, V3 forward, V3 vmax, float dt)
    {
        // A nose pointing nearly straight up or down has no usable level direction, so +Z is taken
        // instead.
        forward = forward.Flat.Normalized;
        if (forward.Length < 0.5f) forward = new V3(0f, 0f, 1f);

        // Learning comes first, so it pairs this tick's velocity with last tick's velocity and
        // thrust before Thrust is overwritten.
        this.LearnDrag(vel, forward, vmax, dt);
        this.StepTime += dt;

        ParkStep before = this.Step;
        float speed = vel.Length;
        V3 toStage = this.Stage - pos;
        V3 toSpot = this.Spot - pos;
        float cap;

        switch (this.Step)
        {
            case ParkStep.Approach:
                this.Goal = this.Stage;
                cap = this.ApproachCap;
                this.Nose = toStage.Flat.Normalized;
                // Arriving needs slow flight as well as nearness; a heading already within 15
                // degrees of the final one skips the turn.
                if (toStage.Length < this.ArriveRadius && speed < 2.5f)
                    this.Step = AngleBetween(forward, this.FinalNose) < 15f ? ParkStep.Final : ParkStep.Turn;
                break;
            case ParkStep.Turn:
                this.Goal = this.Stage;
                cap = 1.8f;
                this.Nose = this.FinalNose;
                float angle = AngleBetween(forward, this.FinalNose);
                // After 8 s turning, 30 degrees off is accepted so an unfinished turn cannot stall
                // the parking; drifting over 60 m from the staging point starts the approach
                // again.
                if ((angle < 10f || (this.StepTime > 8f && angle < 30f)) && speed < 2f) this.Step = ParkStep.Final;
                else if (toStage.Length > 60f) this.Step = ParkStep.Approach;
                break;
            case ParkStep.Final:
                this.Goal = this.Spot;
                cap = this.FinalCap;
                this.Nose = this.FinalNose;
                // Parking needs both nearness and near-zero speed; straying LineLost from the
                // staging-to-spot line sends it back to approach.
                if (toSpot.Length < this.ParkRadius && speed < this.ParkSpeed) this.Step = ParkStep.Parked;
                else if (this.OffLine(pos) > this.LineLost) this.Step = ParkStep.Approach;
                break;
            default:
                this.Goal = this.Spot;
                cap = this.HoldCap;
                this.Nose = this.FinalNose;
                if (toSpot.Length > this.GiveUpRadius) this.Step = ParkStep.Approach;
                break;
        }

        // A new step starts its own clock and never inherits coasting from the last one.
        if (this.Step != before)
        {
            this.StepTime = 0f;
            this.Coasting = false;
        }

        // Approach replaces Goal with the climb or cruise point and sets its own nose and desired
        // velocity.
        if (this.Step == ParkStep.Approach)
            this.Approach(pos, vel, forward, vmax, speed, cap);
        else
            this.DesiredVelocity = this.Profile(this.Goal - pos, forward, vmax, cap);

        this.Thrust = this.Track(this.DesiredVelocity, vel, forward, vmax);

        // At the spot, and barely moving, is parked. With the thrust left on, pushing at
        // zero speed is all it is doing, and that is the judder settling there forever.
        if (this.Step == ParkStep.Parked)
        {
            // The gap between entering coasting (under 0.3 m/s and within 6 m, with defaults) and
            // leaving it (over 0.8 m/s or past 8 m) keeps it from flipping every tick.
            float off = toSpot.Length;
            // Drifting too fast or too far ends coasting, and it is not taken up again on the same tick.
            if (this.Coasting && (speed > this.DriftSpeed || off > this.DriftRadius)) this.Coasting = false;
            else if (!this.Coasting && speed < this.ParkSpeed * 0.6f && off < this.ParkRadius * 1.5f) this.Coasting = true;
            if (this.Coasting) this.Thrust = V3.Zero;
        }

        // Kept for the next tick's learning; NoteApplied can replace it with what was really
        // applied.
        this.lastThrust = this.Thrust;
    }

    /// <summary>Heads for the staging point, by way of a point above the objective when one is set,
    /// so the drone climbs first and only comes down once it is near the staging point.</summary>
    private void Approach(V3 pos, V3 vel, V3 forward, V3 vmax, float speed, float cap)
    {
        this.Goal = this.HighGoal(pos);
        V3 togo = this.Goal - pos;
        float dist = togo.Length;
        float accel = this.BrakeShare * this.Accel(this.Climbing ? vmax.Y : vmax.Z);
        // With defaults accel is 0.5 × 25 = 12.5, so 102 m out gives sqrt(2 × 12.5 × 100) = 50,
        // capped to 45. The 2 m margin brings the planned speed to zero 2 m short of the goal.
        float planned = System.Math.Min(cap, (float)System.Math.Sqrt(2f * accel * System.Math.Max(0f, dist - 2f)));
        // Under 0.3 m there is no reliable direction, so no speed is asked for rather than
        // dividing by a tiny distance.
        V3 target = dist > 0.3f ? togo * (planned / dist) : V3.Zero;
        float off = speed > 0.1f && target.Length > 0.1f
            ? (this.Climbing ? Angle3D(vel, target) : AngleBetween(vel, target)) : 0f;

        if (this.Climbing)
        {
            this.Killing = false;
            if (vel.Flat.Length > 4f) this.Nose = vel.Flat.Normalized;
            this.DesiredVelocity = target;
            return;
        }

        // Once braking, keep it that plainly until the speed is gone, rather than mixing in
        // a little forward speed or dropping it while any is left.
        if (this.Killing ? speed > 1.5f : speed > 4f && (off > 45f || (speed > planned + 8f && dist < 60f)))
        {
            // Braking begins above 4 m/s when moving over 45 degrees off the target, or over 8 m/s
            // faster than planned within 60 m; it then lasts until under 1.5 m/s.
            this.Killing = true;
            this.Nose = vel.Flat.Normalized;
            this.DesiredVelocity = V3.Zero;
            return;
        }

        this.Killing = false;
        this.Nose = togo.Flat.Length > 2f ? togo.Flat.Normalized : this.Nose;
        // Speed towards the goal is only asked for while facing roughly the way it is going,
        // and ramped in as the heading lines up; speed already held is kept.
        float along = V3.Dot(forward, this.Nose);
        // The ramp is zero at 60 degrees off the nose (dot 0.5) and full at about 26 degrees (dot
        // 0.9).
        float ramp = this.Climbing ? 1f : Clamp((along - 0.5f) / 0.4f, 0f, 1f);
        // Example: planned 20, ramp 0.25, current 12 gives max(5, 12) = 12, so lining up never
        // sheds speed already held below the plan.
        float t = System.Math.Max(planned * ramp, System.Math.Min(speed, planned));
        this.DesiredVelocity = target.ClampLength(t);
    }

    private V3 HighGoal(V3 pos)
    {
        this.Climbing = false;
        if (!this.Objective.HasValue) return this.Stage;
        V3 objective = this.Objective.Value;
        // Cruise height is ClimbHeight above the objective, never lower than the staging point.
        float high = System.Math.Max(this.Stage.Y, objective.Y + this.ClimbHeight);

        // Near the staging point only its own height has to be reached; further out the cruising height.
        bool near = (this.Stage - pos).Flat.Length <= this.DescendRadius;
        // The 10 m margin keeps climbing from switching on and off at the target height; beyond
        // ClimbRadius from the objective it never climbs first.
        if (pos.Y < (near ? this.Stage.Y : high) - 10f && (objective - pos).Flat.Length < this.ClimbRadius)
        {
            this.Climbing = true;
            // Straight up from where it is, so height is gained before any sideways travel.
            return new V3(pos.X, high, pos.Z);
        }

        // Far out it flies to a point at cruise height above the staging point; within
        // DescendRadius it heads for the staging point itself and so comes down.
        return (this.Stage - pos).Flat.Length > this.DescendRadius ? new V3(this.Stage.X, high, this.Stage.Z) : this.Stage;
    }

    /// <summary>Holds every axis to its own speed profile, each from its own braking figure, and caps the
    /// combined speed.</summary>
    private V3 Profile(V3 toGoal, V3 forward, V3 vmax, float cap)
    {
        V3 d = ToLevel(toGoal, forward);
        V3 profile = new V3(this.AxisSpeed(d.X, this.Accel(vmax.X)), this.AxisSpeed(d.Y, this.Accel(vmax.Y)), this.AxisSpeed(d.Z, this.Accel(vmax.Z)));
        // The cap scales the combined speed and keeps its direction.
        return FromLevel(profile.ClampLength(cap), forward);
    }

    /// <summary>How fast to arrive with so much distance left: the square root of 2*brake*distance.</summary>
    private float AxisSpeed(float distance, float accel)
    {
        float ahead = System.Math.Abs(distance);
        // A 0.3 m dead band, so it does not hunt around the goal.
        if (ahead < 0.3f) return 0f;
        // Example: accel 25 and 4 m left give sqrt(2 × 0.5 × 25 × 4) = 10 m/s.
        float speed = (float)System.Math.Sqrt(2f * this.BrakeShare * accel * ahead);
        return System.Math.Sign(distance) * speed;
    }

    /// <summary>Works out what to give against drag as well as for the speed we want.</summary>
    private V3 Track(V3 desiredWorld, V3 velWorld, V3 forward, V3 vmax)
    {
        V3 want = ToLevel(desiredWorld, forward);
        V3 have = ToLevel(velWorld, forward);
        float speed = velWorld.Length;
        return new V3(
            this.AxisThrust(want.X, have.X, speed, vmax.X),
            this.AxisThrust(want.Y, have.Y, speed, vmax.Y),
            this.AxisThrust(want.Z, have.Z, speed, vmax.Z));
    }

    private float AxisThrust(float want, float have, float speed, float vmax)
    {
        float accel = this.Accel(vmax);
        // An axis that cannot push gets no thrust instead of a division by nearly zero.
        if (accel < 0.0001f) return 0f;
        // Driving what we have toward what we want, plus the drag.
        float t = ((want - have) / this.TrackTime + this.K * speed * have) / accel;
        // The result is a share of full thrust. Example: want 10, have 8, K 0.007, accel 25 gives
        // (2 / 0.5 + 0.007 × 8 × 8) / 25 ≈ 0.18.
        return Clamp(t, -1f, 1f);
    }

    /// <summary>The drone is told its top speed per axis, and nothing about how each is reached, so
    /// how strongly each axis can push is worked out from that figure.</summary>
    private float Accel(float vmax)
    {
        // With drag rising as speed squared, acceleration scales with top speed squared: an axis
        // with half the forward top speed gets a quarter of ForwardAccel. Until a forward top
        // speed over 1 is known, K × vmax² is used.
        if (this.forwardVmax <= 1f) return this.K * vmax * vmax;
        return this.ForwardAccel * (vmax * vmax) / (this.forwardVmax * this.forwardVmax);
    }

    private float forwardVmax;
    private float p01 = 0f;

    /// <summary>Works out how strong the engine is and how much the drone is dragged, from what actually happened.</summary>
    /// <remarks>
    /// Only the forward axis is used: the change in forward speed is fitted against the forward thrust
    /// asked for and the drag at the speed held, in one estimate for both figures.
    /// </remarks>
    private void LearnDrag(V3 vel, V3 forward, V3 vmax, float dt)
    {
        // Seeds the engine figure the first time a forward top speed is seen, as full thrust
        // balancing drag at top speed: 0.007 × 60² = 25.2.
        if (this.forwardVmax <= 1f && vmax.Z > 1f) this.ForwardAccel = this.K * vmax.Z * vmax.Z;
        this.forwardVmax = vmax.Z;

        // Needs a previous tick to difference against and a usable dt.
        if (this.haveLast && dt > 0.0001f && vmax.Z > 1f)
        {
            V3 acceleration = (vel - this.lastVelocity) * (1f / dt);
            float change = ToLevel(acceleration, forward).Z;
            float was = ToLevel(this.lastVelocity, forward).Z;
            float thrust = this.lastThrust.Z;
            // Signed so that K × drag is the quadratic drag deceleration along the nose.
            float drag = -this.lastVelocity.Length * was;

            // A sample with neither thrust nor much drag tells nothing about either figure and is
            // skipped.
            if (System.Math.Abs(thrust) > 0.05f || System.Math.Abs(drag) > 5f)
            {
                // Recursive least squares with a forgetting factor, so that new conditions
                // outweigh old ones and the estimate keeps following the engine and the drag.
                float lambda = 0.996f;
                // With lambda 0.996 the estimate weighs roughly the last 1 / 0.004 = 250 samples.
                float px0 = this.p00 * thrust + this.p01 * drag, px1 = this.p01 * thrust + this.p11 * drag;
                float denom = lambda + thrust * px0 + drag * px1;
                float k0 = px0 / denom, k1 = px1 / denom;
                float error = change - (thrust * this.ForwardAccel + drag * this.K);
                // Both figures stay within fixed ranges whatever a single sample says.
                this.ForwardAccel = Clamp(this.ForwardAccel + k0 * error, 2f, 120f);
                this.K = Clamp(this.K + k1 * error, 0.001f, 0.05f);
                // P = (P - K*x*P) / lambda, with the forgetting, and kept within bounds.
                float p00 = (this.p00 - k0 * px0) / lambda, p01 = (this.p01 - k0 * px1) / lambda, p11 = (this.p11 - k1 * px1) / lambda;
                // These clamps keep the uncertainty from collapsing to zero or growing without end
                // under the forgetting.
                this.p00 = Clamp(p00, 0.001f, 1000f); this.p01 = p01; this.p11 = Clamp(p11, 1e-9f, 1f);
            }
        }
        this.lastVelocity = vel;
        this.haveLast = true;
    }

    /// <summary>
    /// Takes effect only when called after Update, since Update sets lastThrust itself.
    /// </summary>
    public void NoteApplied(V3 thrust) => this.lastThrust = thrust;

    /// <summary>How far off the line from the staging point to the spot it is now, in metres.</summary>
    public float OffLine(V3 pos)
    {
        V3 line = this.Spot - this.Stage;
        float length = line.Length;
        // Staging point and spot coincide, so the plain distance to the spot is used.
        if (length < 0.001f) return (pos - this.Spot).Length;
        V3 dir = line * (1f / length);
        // Clamped to the segment, so past either end the distance is to that end.
        float along = Clamp(V3.Dot(pos - this.Stage, dir), 0f, length);
        return (this.Stage + dir * along - pos).Length;
    }

    // ------------------------------------------------------------------ level frame

    /// <summary>Rewrites a world vector as right, up and forward within the horizon, which is where the drone's controls act.</summary>
    public static V3 ToLevel(V3 world, V3 forward) => new V3(V3.Dot(world, new V3(forward.Z, 0f, -forward.X)), world.Y, V3.Dot(world, forward));

    /// <summary>Rewrites a thrust back into the world.</summary>
    public static V3 FromLevel(V3 local, V3 forward) =>
        new V3(forward.Z, 0f, -forward.X) * local.X + new V3(0f, local.Y, 0f) + forward * local.Z;

    /// <summary>
    /// Ignores height; the result runs from 0 to 180 degrees.
    /// </summary>
    public static float AngleBetween(V3 a, V3 b)
    {
        a = a.Flat.Normalized;
        b = b.Flat.Normalized;
        // The clamp keeps rounding just past ±1 from turning into NaN.
        return (float)(System.Math.Acos(Clamp(V3.Dot(a, b), -1f, 1f)) * 180.0 / System.Math.PI);
    }

    /// <summary>The angle between two vectors in full 3D, for a climb where the motion is not level.</summary>
    public static float Angle3D(V3 a, V3 b)
    {
        a = a.Normalized;
        b = b.Normalized;
        return (float)(System.Math.Acos(Clamp(V3.Dot(a, b), -1f, 1f)) * 180.0 / System.Math.PI);
    }

    /// <summary>How far round the vertical axis the first is and which way to turn to line up with the second, in degrees.</summary>
    public static float SignedYaw(V3 a, V3 b)
    {
        a = a.Flat.Normalized;
        b = b.Flat.Normalized;
        // Example: a along +Z and b along +X give +90.
        return (float)(System.Math.Atan2(a.Z * b.X - a.X * b.Z, V3.Dot(a, b)) * 180.0 / System.Math.PI);
    }

    private static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
}
