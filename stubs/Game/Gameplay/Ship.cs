// Stand-in for the game's Gameplay.Ship, Gameplay.Ship.VoidJump, Gameplay.SpacePlatforms and Gameplay.Space namespaces (not available here): only the members this plug-in uses.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Gameplay.Ship { }

namespace Gameplay.Ship.VoidJump
{
    /// <summary>
    /// The ship's void jump state machine; ActiveState is the phase it is in. A jump under way aligns, spins up and
    /// then is done: the ship is in the run's next sector and the system is inactive.
    /// </summary>
    public class VoidJumpSystem : MonoBehaviour
    {
        public VoidJumpState ActiveState = new VoidJumpInactive();

        /// <summary>Seconds the aligning and spinning-up phases take.</summary>
        private const float AlignTime = 3f, SpinUpTime = 5f;
        private float enteredAt;
        /// <summary>Jumps made: each spin-up that runs its time takes the ship out of the sector.</summary>
        internal int JumpsMade;

        public bool IsExitVectorSet() => ActiveState is VoidJumpExitVectorSet;

        /// <summary>Enters the exit-vector-set phase, or goes back to inactive.</summary>
        public void ExitVectorSet(bool set)
        {
            Enter(set ? new VoidJumpExitVectorSet() : (VoidJumpState)new VoidJumpInactive());
        }

        internal void Enter(VoidJumpState state)
        {
            ActiveState = state;
            enteredAt = Time.time;
            state.OnEnter();
        }

        protected void FixedUpdate()
        {
            float inPhase = Time.time - enteredAt;
            if (ActiveState is VoidJumpAligning && inPhase >= AlignTime) Enter(new VoidJumpSpinningUp());
            else if (ActiveState is VoidJumpSpinningUp && inPhase >= SpinUpTime) { JumpsMade++; GameSessionManager.EnterNextSector(GetComponent<CG.Space.OrbitObject>()); Enter(new VoidJumpInactive()); }
        }

        public static Type GetPhase(VoidJumpState state) => state?.GetType();
    }

    public abstract class VoidJumpState
    {
        public virtual void OnEnter() { }
    }

    public class VoidJumpInactive : VoidJumpState { }

    public class VoidJumpAligning : VoidJumpState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { }
    }

    public class VoidJumpSpinningUp : VoidJumpState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { }
    }

    public class VoidJumpExitVectorSet : VoidJumpState { }
}

namespace Gameplay.SpacePlatforms
{
    /// <summary>The moving platform a ship flies as: its velocities (the angular one in °/s about its own axes) and the transform that is synced, which it moves by them each fixed step.</summary>
    public class MovingSpacePlatform : MonoBehaviour
    {
        public Vector3 Velocity;
        public Vector3 AngularVelocity;
        private Transform syncedTransform;

        public Transform SyncedTransform
        {
            get => syncedTransform != null ? syncedTransform : transform;
            set => syncedTransform = value;
        }

        protected void FixedUpdate()
        {
            SyncedTransform.position += Velocity * Time.deltaTime;
            SyncedTransform.rotation = SyncedTransform.rotation * Quaternion.Euler(AngularVelocity * Time.deltaTime);
        }
    }
}

namespace Gameplay.Space
{
    // The plug-in only imports this namespace; one type keeps it in the built assembly.
    internal static class NamespaceAnchor { }
}
