using System.Collections.Generic;
using CG;
using CG.Space;
using CG.Game;
using Gameplay.NPC.AI;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Cinemachine;
using VoidDrones.Patches;

namespace VoidDrones.Content
{
    /// <summary>
    /// The small craft itself: its muzzle, hull strength, boost and the movement flown by its pilot.
    /// Remote copies ease their pose toward what the network reports.
    /// </summary>
    public class DroneController : MonoBehaviour, IPunInstantiateMagicCallback
    {
        public const byte BayViewIdKey = 200;
        /// <summary>Instantiation data key for the drone's tier.</summary>
        public const byte TierKey = 201;

        public static readonly Dictionary<int, DroneController> ByBay = new Dictionary<int, DroneController>();

        private static readonly HashSet<Transform> Roots = new HashSet<Transform>();

        /// <summary>True when the component sits on a live drone.</summary>
        public static bool IsDrone(Component component) =>
            component != null && Roots.Contains(component.transform);

        /// <summary>The drone model this one was launched as.</summary>
        public int TypeIndex;
        public DroneType Type => (DroneType)TypeIndex;

        public int Tier { get; private set; }

        /// <summary>How much better the drone is for its tier: the base drone is 1, and each level
        /// adds the configured tier bonus.</summary>
        public float TierMultiplier => 1f + Plugin.TierBonus.Value * Tier;

        /// <summary>Set once the one-liner saying what the Void Launch Bay does for it has been shown, so it
        /// is not repeated with every new drone.</summary>
        internal bool UpgradeSummaryShown { get; set; }

        /// <summary>What the Void Launch Bay does for this drone, in words, for the first drone a pilot sees
        /// after installing one - so it doesn't have to hunt through the mod settings to find out that
        /// upgraded drones are faster, tougher or better at turning.</summary>
        internal string UpgradeSummary()
        {
            var parts = new List<string>();
            if (Upgrades.Contains(DroneUpgrade.Plating))
                parts.Add($"Plating +{Plugin.UpgradePlatingHealth.Value:P0} hull ({Craft.MaxHitPoints.Value:0} HP)");
            if (Upgrades.Contains(DroneUpgrade.Wings))
                parts.Add($"Wings +{Plugin.UpgradeWingsSpeed.Value:P0} speed, +{Plugin.UpgradeWingsTurn.Value:P0} turning");
            if (Upgrades.Contains(DroneUpgrade.Thrusters))
                parts.Add($"Thrusters boost {BoostDurationNow:0.#} s, recharge {BoostCooldownNow:0.#} s");
            return string.Join("; ", parts);
        }

        private float UpgradeSpeed => Upgrades.Contains(DroneUpgrade.Wings) ? 1f + Plugin.UpgradeWingsSpeed.Value : 1f;
        private float UpgradeTurn => Upgrades.Contains(DroneUpgrade.Wings) ? 1f + Plugin.UpgradeWingsTurn.Value : 1f;
        private float BoostDurationNow =>
            Plugin.BoostDuration.Value * (Upgrades.Contains(DroneUpgrade.Thrusters) ? 1f + Plugin.UpgradeThrusterDuration.Value : 1f);
        private float BoostCooldownNow =>
            DroneRelics.BoostCooldown * (Upgrades.Contains(DroneUpgrade.Thrusters) ? Mathf.Clamp01(1f - Plugin.UpgradeThrusterCooldown.Value) : 1f);

        public int BayViewId { get; private set; }
        public SpaceCraft Craft { get; private set; } = null!;
        public PhotonView View => Craft.photonView;

        /// <summary>True on the one client whose mouse/keyboard is currently flying this drone.</summary>
        public bool LocallyPiloted { get; set; }

        public static DroneController? LocalPiloted
        {
            get
            {
                foreach (var drone in ByBay.Values)
                    if (drone != null && drone.LocallyPiloted)
                        return drone;
                return null;
            }
        }
        /// <summary>Where shots spawn: just ahead of the drone's hull, so they never clip it.</summary>
        public Transform Muzzle { get; private set; } = null!;

        private void Awake()
        {
            Craft = GetComponent<SpaceCraft>();
            Roots.Add(transform);

            var muzzle = new GameObject("VoidDrones_Muzzle").transform;
            muzzle.SetParent(transform, false);
            // Clearance is added past the frontmost point of the hull, so shots spawn 4 m beyond
            // the nose.
            muzzle.localPosition = new Vector3(0f, 0f, FrontExtent() + MuzzleClearance);
            muzzle.localRotation = Quaternion.identity;
            Muzzle = muzzle;
            DroneVfxRecolor.Apply(gameObject, DroneTypeDef.Get(Type).Palette);
        }

        private void Start()
        {
            DroneKitbash.ApplyToDrone(gameObject);
            gameObject.AddComponent<DroneEngineAudio>();
            gameObject.AddComponent<DroneShipClearance>();
            if (DroneLink.Enabled)
            {
                // The warp-in effect and the launch boost only come with DroneLink.
                DroneLinkFx.WarpIn(Type, transform.position, transform.rotation);
                launchBoostEnd = Time.time + LaunchBoostTime;
            }

            Upgrades = DroneUpgrades.ForBay(BayViewId);

            // A tougher drone: the tier and the Void Launch Bay's plating multiply the configured health.
            var health = Plugin.DroneHealthMultiplier.Value * TierMultiplier
                         * (Upgrades.Contains(DroneUpgrade.Plating) ? 1f + Plugin.UpgradePlatingHealth.Value : 1f);
            // A multiplier of 1, within a small tolerance, leaves the base hit points as they are.
            if (Mathf.Abs(health - 1f) > 1e-4f)
                Craft.MaxHitPoints.SetBaseValue(Craft.MaxHitPoints.BaseValue * health);
            // The drone starts out at full health after any change to its maximum.
            Craft.HitPoints = Craft.MaxHitPoints.Value;

            Plugin.Log.LogInfo($"{DroneTypeDef.Get(Type).Label} drone {View.ViewID}: tier {Tier + 1}, x{TierMultiplier * UpgradeSpeed:0.00} speed, "
                               + $"x{UpgradeTurn:0.00} turning, boost {BoostDurationNow:0.#} s / cooldown {BoostCooldownNow:0.#} s, "
                               + $"x{health:0.00} health, HP {Craft.MaxHitPoints.Value:0}"
                               + (Upgrades.Count > 0 ? $"; upgrades {string.Join(", ", Upgrades)}: {DroneUpgrades.ApplyVisuals(this, Upgrades)}" : ""));

            gameObject.AddComponent<DroneDamageFx>().Drone = this;
            UpgradeSummaryShown = false;
        }

        /// <summary>Distance from the drone's pivot to its outermost point in the direction it flies: the longest
        /// the hull pokes out ahead of it. Read from the renderers once, when the drone spawns.</summary>
        private float FrontExtent()
        {
            var extent = 0f;
            foreach (var candidate in GetComponentsInChildren<Renderer>())
            {
                // Only real meshes count toward the hull; particle and line renderers are left
                // out.
                if (candidate is not (MeshRenderer or SkinnedMeshRenderer)) continue;
                if (!candidate.enabled || IsEffect(candidate)) continue;
                var bounds = candidate.localBounds;
                // Corners, not centre +/- extents: the mesh points forward, so where its extremes sit depends on
                // the corner - taking the box's extent on every axis would push the muzzle too far forward.
                for (var corner = 0; corner < 8; corner++)
                {
                    // Each of the three low bits of corner picks the minus or plus side on one
                    // axis, so the values 0 to 7 cover all eight corners of the box.
                    var local = bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    // Brings the corner from the renderer's own space into the drone's space, so
                    // child offsets, rotation and scale all count; z is the forward direction.
                    var inDrone = transform.InverseTransformPoint(candidate.transform.TransformPoint(local));
                    extent = Mathf.Max(extent, inDrone.z);
                }
            }
            // A hull that sits entirely behind the pivot gives 0, which puts the muzzle at the
            // clearance distance alone.
            return Mathf.Clamp(extent, 0f, MaxFrontExtent);
        }

        private const float MuzzleClearance = 4f;
        /// <summary>A stray mesh far up the drone's nose (an outlier that isn't part of it) shouldn't drag
        /// the muzzle out to where nothing fires from.</summary>
        private const float MaxFrontExtent = 30f;

        private static bool IsEffect(Renderer renderer)
        {
            var material = renderer.sharedMaterial;
            var shader = material != null && material.shader != null ? material.shader.name : string.Empty;
            foreach (var part in EffectShaderParts)
                if (shader.Contains(part)) return true;
            return false;
        }

        private static readonly string[] EffectShaderParts = { "Beam", "Shield", "Glow", "Flare", "VFX" };

        /// <summary>Switches off the lens flare effects on a drone model, the glow on its nose.</summary>
        public static void HideNoseFlare(GameObject root)
        {
            foreach (var effect in root.GetComponentsInChildren<UnityEngine.VFX.VisualEffect>(true))
                if (effect.visualEffectAsset != null && effect.visualEffectAsset.name.Contains("LensFlare")) effect.enabled = false;
        }

        public void OnPhotonInstantiate(PhotonMessageInfo info)
        {
            var data = InstantiationDataParser.ParseInstantiationData(info.photonView.InstantiationData);
            // Registers the drone under its bay only when the instantiation data carries an int
            // bay id; without one, BayViewId stays 0.
            if (data.TryGetValue(BayViewIdKey, out var bay) && bay is int i) ByBay[BayViewId = i] = this;
            if (data.TryGetValue(TierKey, out var tier) && tier is int t) Tier = t;
            Plugin.Log.LogInfo($"Drone {info.photonView.ViewID} spawned for bay {BayViewId}, owner {info.photonView.Owner?.NickName}, "
                               + $"muzzle {Muzzle.localPosition.z:0.#} m ahead");
        }

        private void OnDestroy()
        {
            var reason = EndReason;
            // Only the host decides that a drone with no end reason which reaches zero hit points
            // was destroyed, and it is the one that tells the other clients.
            if (reason == null && PhotonNetwork.IsMasterClient
                && Craft != null && Craft.HitPoints <= 0f)
            {
                reason = LinkEvent.Destroyed;
                DroneLink.SendOthers(BayViewId, LinkEvent.Destroyed);
            }
            DroneLink.OnDroneGone(this, reason);

            Roots.Remove(transform);
            DroneCooldowns.OnDroneRemoved(this);
            DronePartDamagePatch.Forget(this);
            // Removes the entry only if it still points at this drone, so a newer drone already
            // registered for the same bay is kept.
            if (ByBay.TryGetValue(BayViewId, out var mapped) && mapped == this) ByBay.Remove(BayViewId);

            // Take the drone off the guns that were firing at it: a barrel left pointing at a drone that no
            // longer exists would keep aiming at nothing.
            PhotonView.Find(BayViewId)?.GetComponent<DroneBayModule>()?.RetargetBarrels(null);

            if (LocallyPiloted)
                DroneChaseCamera.Deactivate();
        }

        /// <summary>Distance to the player's ship, or NaN when there is no player ship.</summary>
        public float DistanceToShip
        {
            get
            {
                var ship = ClientGame.Current?.PlayerShip;
                return ship != null ? Vector3.Distance(transform.position, ship.WorldPosition) : float.NaN;
            }
        }

        // ----- boost
        private float boostEndTime = float.NegativeInfinity;
        private float launchBoostEnd = float.NegativeInfinity;
        /// <summary>How long the launch boost holds, so every drone pulls clear of its bay before the pilot steers.</summary>
        private const float LaunchBoostTime = 1f;
        private bool launchKicked;

        /// <summary>True while the drone is burning its launch boost to pull clear of the bay.</summary>
        public bool Launching => Time.time < launchBoostEnd;

        public bool Boosting => Time.time < boostEndTime || Launching;
        public float BoostRemaining => Mathf.Max(0f, Mathf.Max(boostEndTime, launchBoostEnd) - Time.time);
        public float CooldownRemaining
        {
            get
            {
                // While the boost burns, the cooldown shows zero; the recharge is counted from the
                // end of the burn.
                if (Time.time < boostEndTime) return 0f;   // not recharging while burning
                return Mathf.Max(0f, boostEndTime + BoostCooldownNow - Time.time);
            }
        }
        public bool BoostReady => !Boosting && CooldownRemaining <= 0f;

        /// <summary>Why the drone is going, once <see cref="BeginEnd"/> has been called.</summary>
        public LinkEvent? EndReason { get; private set; }
        public bool Recalling => EndReason.HasValue && DroneLink.IsRecall(EndReason.Value);

        public void BeginEnd(LinkEvent reason)
        {
            // The first reason given wins; later calls don't change it.
            if (EndReason != null) return;
            EndReason = reason;
            if (Recalling && LocallyPiloted)
                DroneLinkOverlay.Recalling(reason);
        }

        private float lastSentHitPoints = float.NaN;

        private float SteeringMultiplier => (Boosting ? Plugin.BoostSteering.Value : 1f) * UpgradeTurn;

        private Vector2 pendingMouseDegrees;
        private float nextHealthSendTime, nextHealthHeartbeatTime;

        private void Update()
        {
            InterpolatePose();

            // The host keeps the drone's hit points in step on the other clients.
            DroneHealthSync.HostUpdate(this, ref lastSentHitPoints,
                ref nextHealthSendTime, ref nextHealthHeartbeatTime);

            // DistanceToShip is NaN when there is no player ship, and comparisons with NaN are
            // false, so no recall happens then.
            if (PhotonNetwork.IsMasterClient && DistanceToShip > DroneRelics.MaxRange)
            {
                DroneLauncher.Recall(this, "signal lost (out of range)");
                return;
            }

            // Mouse motion gathered while the drone isn't being flown is thrown away, so it can't
            // turn into a sudden spin later.
            if (!LocallyPiloted || Plugin.InputBlocked || Mouse.current == null)
            {
                pendingMouseDegrees = Vector2.zero;
                return;
            }

            // A recalled drone can't be boosted.
            if (Keyboard.current?[Plugin.KeyBoost.Value].wasPressedThisFrame == true && BoostReady && !Recalling)
                boostEndTime = Time.time + BoostDurationNow;

            var mouse = Mouse.current.delta.ReadValue() * Plugin.MouseSensitivity.Value * SteeringMultiplier;
            if (Plugin.InvertMouseY.Value) mouse.y = -mouse.y;
            pendingMouseDegrees += mouse;   // applied in the physics step so the turn rate is frame-rate-independent
        }

        private bool interpolating;

        private void RestoreSimulatedPose()
        {
            if (!interpolating) return;
            // Anything that moved the drone since the smoothed pose was written moved the simulated pose too;
            // a pose that's still exactly what we wrote goes back to the simulated one.
            var worldPos = transform.position;
            var worldRot = transform.rotation;
            // A difference here means something outside the smoothing moved the drone; that move
            // is carried over to the simulated pose so it is neither lost nor applied twice.
            if (worldPos != renderedPosition || worldRot != renderedRotation)
            {
                simPosition += worldPos - renderedPosition;
                // The outside rotation is worked out against the rendered rotation and then
                // applied on top of the simulated one, in world space.
                simRotation = worldRot * Quaternion.Inverse(renderedRotation) * simRotation;
            }
            transform.SetPositionAndRotation(simPosition, simRotation);
        }

        private void RecordSimulatedPose()
        {
            // On the first record there is no earlier simulated pose yet, so the current transform
            // stands in for it and the blend starts with no jump.
            previousPosition = interpolating ? simPosition : transform.position;
            previousRotation = interpolating ? simRotation : transform.rotation;
            simPosition = transform.position;
            simRotation = transform.rotation;
            renderedPosition = simPosition;
            renderedRotation = simRotation;
            interpolating = true;
        }

        /// <summary>The pose from the last physics step, without the smoothing shown between steps.</summary>
        public Vector3 SimulatedPosition => interpolating ? simPosition : transform.position;
        public Quaternion SimulatedRotation => interpolating ? simRotation : transform.rotation;
        private Vector3 simPosition;
        private Vector3 previousPosition;
        private Vector3 renderedPosition;
        private Quaternion simRotation = Quaternion.identity;
        private Quaternion previousRotation = Quaternion.identity;
        private Quaternion renderedRotation = Quaternion.identity;

        /// <summary>Smooths the drone's pose between physics steps instead of snapping to each one:
        /// blends from the previous to the latest simulated pose by how far into the current physics
        /// step the frame is.</summary>
        private void InterpolatePose()
        {
            if (!interpolating) return;
            // Something else moved the drone since the smoothed pose was written: fold that into the simulation first.
            if (transform.position != renderedPosition || transform.rotation != renderedRotation)
                RestoreSimulatedPose();
            // How far into the current physics step this frame sits, 0 to 1. Time.time runs ahead
            // of Time.fixedTime between steps; with a 0.02 s step and a frame 0.015 s after the
            // last step, alpha is 0.75.
            var alpha = Mathf.Clamp01((Time.time - Time.fixedTime) / Time.fixedDeltaTime);
            renderedPosition = Vector3.Lerp(previousPosition, simPosition, alpha);
            renderedRotation = Quaternion.Slerp(previousRotation, simRotation, alpha);
            transform.SetPositionAndRotation(renderedPosition, renderedRotation);
        }

        private static readonly AccessTools.FieldRef<MovementController, Vector3> PositionOffset =
            AccessTools.FieldRefAccess<MovementController, Vector3>("positionOffset");
        private static readonly AccessTools.FieldRef<MovementController, Quaternion> RotationOffset =
            AccessTools.FieldRefAccess<MovementController, Quaternion>("rotationOffset");

        private MovementController? lastMovement;

        public void MovementTick(MovementController movement)
        {
            lastMovement = movement;
            // The step must start from the real simulated pose, not the blended one shown on
            // screen, or each step would build on an interpolated position and lag behind.
            RestoreSimulatedPose();   // the simulation step is measured against the drone's own pose
            MovementStep(movement);
            // The pose this step produced becomes the newest end of the blend, and the pose before
            // it becomes the start.
            RecordSimulatedPose();
        }

        /// <summary>The physics step's movement: the owner sets the velocities from its pilot and keeps the
        /// hull out of obstacles; remote copies ease out the network position and rotation offsets.</summary>
        private void MovementStep(MovementController movement)
        {
            var dt = Time.fixedDeltaTime;

            if (View.AmOwner) UpdateOwnerVelocities(movement, dt);

            movement.Transform.rotation *= Quaternion.Euler(movement.AngularVelocity * dt);
            var step = movement.Transform.rotation * (movement.Velocity * dt);

            if (View.AmOwner)
                step = ResolveCollision(movement, step);

            movement.Transform.position += step;

            if (!View.AmOwner)
            {
                ref var posOffset = ref PositionOffset(movement);
                // Larger network corrections drain faster: the rate goes from 5 m/s when the
                // offset is zero up to 40 m/s at 10 m and beyond. A 5 m offset drains at 22.5 m/s,
                // which is 0.45 m in a 0.02 s step.
                var posDrainRate = Mathf.Lerp(5f, 40f, posOffset.magnitude / 10f);
                var posLeft = Vector3.MoveTowards(posOffset, Vector3.zero, dt * posDrainRate);
                // Only the part drained this step is added to the pose, so the whole offset is
                // applied gradually over several steps rather than all at once.
                movement.Transform.position += posOffset - posLeft;
                posOffset = posLeft;

                ref var rotOffset = ref RotationOffset(movement);
                // The same scheme for rotation: from 5 deg/s at no offset up to 75 deg/s once the
                // offset reaches 15 degrees.
                var rotDrainRate = Mathf.Lerp(5f, 75f, Quaternion.Angle(rotOffset, Quaternion.identity) / 15f);
                var rotLeft = Quaternion.RotateTowards(rotOffset, Quaternion.identity, dt * rotDrainRate);
                // Rotates by the part of the offset drained this step, which is offset times the
                // inverse of what is left.
                movement.Transform.rotation *= rotOffset * Quaternion.Inverse(rotLeft);
                rotOffset = rotLeft;
            }

            // The craft's velocity is reported in world space, after any collision has adjusted
            // the local velocity.
            Craft.Velocity = movement.Transform.rotation * movement.Velocity;
        }

        private const float CollisionSkin = 0.3f;

        /// <summary>Keeps the drone's hull off whatever the movement's step would run it into
        /// - ships, stations, anything on the drone collision layers - by stopping it short of the
        /// surface and taking the into-surface motion off the command; the rest of the step slides
        /// along the surface.</summary>
        private UnityEngine.Vector3 ResolveCollision(MovementController movement, UnityEngine.Vector3 step)
        {
            var radius = Plugin.CollisionRadius.Value;
            var length = step.magnitude;
            if (radius <= 0f || length < 0.0001f)
                return step;

            var direction = step / length;
            var hits = UnityEngine.Physics.SphereCastAll(movement.Transform.position, radius, direction,
                length + CollisionSkin, Plugin.CollisionLayerMask.Value, UnityEngine.QueryTriggerInteraction.Ignore);

            var blocked = false;
            var first = default(UnityEngine.RaycastHit);
            foreach (var hit in hits)
            {
                // The drone's own colliders would otherwise block every step.
                if (hit.collider.transform.IsChildOf(this.transform)) continue;
                // A hit at distance zero means the sphere started out overlapping, and that hit
                // carries no usable contact normal, so it is skipped.
                if (hit.distance <= 0f) continue;   // started inside something - no first-contact normal for it
                if (!blocked || hit.distance < first.distance) { first = hit; blocked = true; }
            }
            if (!blocked)
                return step;

            var normal = first.normal;
            var rotation = movement.Transform.rotation;
            var worldVelocity = rotation * movement.Velocity;
            var inward = UnityEngine.Vector3.Dot(worldVelocity, normal);
            if (inward < 0f)   // the drone's own command would drive it into the surface
            {
                // Only the part of the velocity that points into the surface is removed; motion
                // along it is kept, so the drone slides instead of sticking.
                worldVelocity -= normal * inward;
                movement.Velocity = UnityEngine.Quaternion.Inverse(rotation) * worldVelocity;
            }

            // Moves up to the contact point, less the skin. If the drone is already within the
            // skin, this part is zero.
            var free = direction * UnityEngine.Mathf.Max(0f, first.distance - CollisionSkin);
            var remainder = step - free;
            remainder -= normal * UnityEngine.Vector3.Dot(remainder, normal);   // the rest slides along it
            return free + remainder;
        }

        /// <summary>The drone's top speed: the larger of its frame's own speed and the configured minimum,
        /// times the configured multiplier, the tier and the Wings upgrade.</summary>
        public float MaxSpeed =>
            Mathf.Max(Craft.MaximumSpeed, Plugin.MinimumDroneSpeed.Value) * Plugin.SpeedMultiplier.Value * TierMultiplier * UpgradeSpeed;

        public float TurnSpeed => lastMovement == null ? 0f : lastMovement.AngularVelocity.magnitude;

        /// <summary>The angular velocity of the drone's movement in its last physics step, or zero before the first.</summary>
        public UnityEngine.Vector3 AngularVelocity => lastMovement == null ? UnityEngine.Vector3.zero : lastMovement.AngularVelocity;

        /// <summary>The owner knows its own boost; everyone else judges from the speed, with a little margin
        /// for the smoothing's overshoot.</summary>
        public bool IsBoostingForAudio =>
            View.AmOwner ? Boosting : Craft.Velocity.magnitude > MaxSpeed * 1.1f;

        private void UpdateOwnerVelocities(MovementController movement, float dt)
        {
            var accelerationTime = Plugin.AccelerationTime.Value;

            // Axial: accelerate the local velocity toward the commanded thrust direction, capped at speed.
            var targetSpeed = MaxSpeed;
            if (Boosting) targetSpeed *= Plugin.BoostSpeedMultiplier.Value;
            // The acceleration time has a floor of 0.05 s, so a zero setting can't divide by zero.
            var acceleration = targetSpeed / Mathf.Max(0.05f, accelerationTime);

            var thrust = Vector3.zero;
            var spin = Vector3.zero;

            if (LocallyPiloted && !Plugin.InputBlocked)
            {
                var keyboard = Keyboard.current;
                if (keyboard != null && !Recalling)
                {
                    thrust = Vector3.ClampMagnitude(new Vector3(
                        Axis(keyboard, Plugin.KeyRight.Value, Plugin.KeyLeft.Value),
                        Axis(keyboard, Plugin.KeyUp.Value, Plugin.KeyDown.Value),
                        Axis(keyboard, Plugin.KeyForward.Value, Plugin.KeyBack.Value)), 1f) * targetSpeed;
                    thrust.x *= Plugin.StrafeSpeedMultiplier.Value;

                    var roll = Axis(keyboard, Plugin.KeyRollLeft.Value, Plugin.KeyRollRight.Value);
                    // Degrees gathered since the last step, divided by the step time, give the
                    // turn rate in degrees per second. Mouse up becomes negative pitch.
                    var pitchYaw = new Vector2(-pendingMouseDegrees.y / dt, pendingMouseDegrees.x / dt);
                    // A max turn rate of zero or below means there is no cap.
                    if (Plugin.MaxTurnRate.Value > 0f)
                        pitchYaw = Vector2.ClampMagnitude(pitchYaw, Plugin.MaxTurnRate.Value * SteeringMultiplier);
                    spin = new Vector3(pitchYaw.x, pitchYaw.y, roll * Plugin.RollSpeed.Value * SteeringMultiplier);
                }
            }
            pendingMouseDegrees = Vector2.zero;

            // A recalled drone breaks off and races back, spinning.
            if (Recalling)
            {
                // Doubled acceleration lets a recalled drone change course quickly; its thrust
                // stays zero because all input is ignored.
                acceleration *= 2f;
                spin = new Vector3(0f, 0f, RecallSpin);
            }
            else if (Launching)
            {
                if (!launchKicked)
                {
                    // The kick: full speed straight ahead on the first physics step, so the drone is
                    // already clear of the ship however the rest of the boost blends in.
                    launchKicked = true;
                    movement.Velocity = Vector3.forward * targetSpeed;
                }
                // During launch, forward thrust is at least full speed; pressing back does
                // nothing.
                thrust.z = Mathf.Max(thrust.z, targetSpeed);   // forward, regardless of held keys
            }

            var rotation = movement.Transform.rotation;
            var worldVelocity = rotation * movement.Velocity;
            // Velocity moves toward the thrust by at most acceleration times dt each step. With an
            // acceleration time of 0.5 s, a drone reaches top speed from a standstill in 0.5 s.
            worldVelocity = Vector3.MoveTowards(worldVelocity, rotation * thrust, acceleration * dt);
            movement.Velocity = Quaternion.Inverse(rotation) * worldVelocity;

            // Rotational: smoothed for natural-feeling pitch/yaw/roll.
            var smoothing = Plugin.TurnSmoothing.Value;
            // Exponential smoothing that doesn't depend on the step size. With a smoothing time of
            // 0.1 s and a 0.02 s step, each step covers about 18% of the gap. A smoothing of zero
            // or below snaps to the target at once.
            var blend = smoothing <= 0f ? 1f : 1f - Mathf.Exp(-dt / smoothing);
            movement.AngularVelocity = Vector3.Lerp(movement.AngularVelocity, spin, blend);
        }

        private const float RecallSpin = 300f;

        private static float Axis(Keyboard keyboard, Key positive, Key negative) =>
            (keyboard[positive].isPressed ? 1f : 0f) - (keyboard[negative].isPressed ? 1f : 0f);

        // ----- Void Launch Bay upgrades: what this drone's bay has fitted. The Wings' and Thrusters' effects
        // are folded into the speed, turning, boost and recharge above; the Plating's into the hull.
        internal HashSet<DroneUpgrade> Upgrades { get; private set; } = new HashSet<DroneUpgrade>();
    }
}
