// Stand-in for the game's Gameplay.NPC and Gameplay.NPC.AI namespaces (not available here): only the members this plug-in uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game.SpaceObjects.Controllers;
using CG.Space;
using UnityEngine;

namespace Gameplay.NPC
{
    public class NpcWeapon : MonoBehaviour
    {
        private NpcShooter shooter;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Tick(float deltaTime) { }
    }
}

namespace Gameplay.NPC.AI
{
    /// <summary>An NPC craft's brain: its movement, its behaviours and whom it is angriest at.</summary>
    public class NpcAI : MonoBehaviour
    {
        public MovementController Movement;
        public OrbitObject HighestAggroEnemy;
        public AIBehaviour ActiveBehaviour;
        public List<AIBehaviour> Behaviours = new List<AIBehaviour>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate() { }
    }

    public abstract class AIBehaviour : MonoBehaviour { }

    public class BehSniperAttack : AIBehaviour
    {
        public enum SniperAttackStep { Idle, Aiming, Shooting }
        public SniperAttackStep ActiveBehaviourStep;
        public OrbitObject Target;
    }

    public class AIBaseStateFX : MonoBehaviour { }
    public class LookTowardsAITarget : MonoBehaviour { }

    /// <summary>Picks targets for its owner.</summary>
    public class TargetSelector
    {
        private OrbitObject _owner;

        public TargetSelector(OrbitObject owner) { _owner = owner; }

        /// <summary>The nearest enemy in the owner's sector, or null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public OrbitObject GetClosestOpponent()
        {
            OrbitObject best = null;
            float bestDistance = float.MaxValue;
            if (_owner == null || _owner.Sector == null) return null;
            foreach (OrbitObject other in _owner.Sector.OrbitObjects)
            {
                if (other == null || other == _owner || !_owner.IsObjectFromEnemyFaction(other)) continue;
                float distance = Vector3.Distance(other.WorldPosition, _owner.WorldPosition);
                if (distance < bestDistance) { bestDistance = distance; best = other; }
            }
            return best;
        }
    }

    /// <summary>An aggro signal: who hit the NPC, and how hard.</summary>
    public class SignalHitFromSource
    {
        public OrbitObject Source;
        public float Amount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SignalHitFromSource(OrbitObject source, float amount)
        {
            Source = source;
            Amount = amount;
        }
    }
}
