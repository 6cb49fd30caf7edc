// Stand-in for the game's Gameplay.Ship, Gameplay.Ship.VoidJump, Gameplay.SpacePlatforms and Gameplay.Space namespaces (not available here): only the members this plug-in uses.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Gameplay.Ship { }

namespace Gameplay.Ship.VoidJump
{
    /// <summary>The ship's void jump state machine; ActiveState is the phase it is in.</summary>
    public class VoidJumpSystem : MonoBehaviour
    {
        public VoidJumpState ActiveState;

        public bool IsExitVectorSet() => ActiveState is VoidJumpExitVectorSet;

        /// <summary>Enters the exit-vector-set phase, or goes back to inactive.</summary>
        public void ExitVectorSet(bool set)
        {
            ActiveState = set ? new VoidJumpExitVectorSet() : (VoidJumpState)new VoidJumpInactive();
            ActiveState.OnEnter();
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
    /// <summary>The moving platform a ship flies as: its velocities and the transform that is synced.</summary>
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
    }
}

namespace Gameplay.Space
{
    // The plug-in only imports this namespace; one type keeps it in the built assembly.
    internal static class NamespaceAnchor { }
}
