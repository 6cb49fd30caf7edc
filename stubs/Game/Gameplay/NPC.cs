// Stand-in for the game's Gameplay.NPC and Gameplay.NPC.AI namespaces (not available here): only the members this plug-in uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game.SpaceObjects.Controllers;
using CG.Space;
using UnityEngine;

namespace Gameplay.NPC
{
    /// <summary>An NPC's gun: while its NPC has a target, each shot fires at it when its cooldown has run down.</summary>
    public class NpcWeapon : MonoBehaviour
    {
        private NpcShooter shooter;
        private AI.NpcAI ai;
        private float[] cooldowns;

        private void Awake()
        {
            shooter = GetComponent<NpcShooter>();
            ai = GetComponentInParent<AI.NpcAI>();
        }

        private void Update()
        {
            if (ai != null && ai.HighestAggroEnemy.Valid()) Tick(Time.deltaTime);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Tick(float deltaTime)
        {
            if (shooter == null) return;
            if (cooldowns == null || cooldowns.Length != shooter.Shots.Count) cooldowns = new float[shooter.Shots.Count];
            for (int i = 0; i < cooldowns.Length; i++)
            {
                if ((cooldowns[i] -= deltaTime) > 0f) continue;
                cooldowns[i] = shooter.Shots[i].Cooldown.Value;
                Fire(shooter.Shots[i], ai.HighestAggroEnemy);
            }
        }

        /// <summary>A projectile leaves the gun at the target, turned by up to the shot's spread, and is handed to the synchroniser, which flies it.</summary>
        private void Fire(ShotConfig shot, OrbitObject target)
        {
            var synchronizer = FindObjectOfType<CG.Space.Projectiles.SyncedProjectilesSynchronizer>();
            if (shot.Projectile == null || synchronizer == null) return;
            var aim = Quaternion.LookRotation(target.WorldPosition - transform.position, Vector3.up) * Quaternion.Euler(
                Random.Range(-shot.SpreadVertical.Value, shot.SpreadVertical.Value), Random.Range(-shot.SpreadHorizontal.Value, shot.SpreadHorizontal.Value), 0f);
            var projectile = Instantiate(shot.Projectile, transform.position, aim);
            projectile.gameObject.SetActive(true);
            projectile.Source = shooter.OrbitObject;
            synchronizer.RegisterNpcProjectile(projectile);
        }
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
        /// <summary>What the NPC patrols round when it has no enemy (a wing member's wing); without it, where it is.</summary>
        public OrbitObject PatrolAround;

        private TargetSelector selector;
        private PatrolStateLogic patrol;
        private readonly Dictionary<OrbitObject, float> aggro = new Dictionary<OrbitObject, float>();

        /// <summary>The hit signal: who hit the NPC gains aggro by the hit's amount.</summary>
        public void OnHit(SignalHitFromSource signal)
        {
            if (signal.Source != null) aggro[signal.Source] = (aggro.TryGetValue(signal.Source, out float sum) ? sum : 0f) + signal.Amount;
        }

        /// <summary>Each fixed step the live attacker with the most aggro becomes the target, else the nearest enemy, and a sniper attack
        /// runs at it as the active behaviour; with none, the NPC patrols round PatrolAround or where it is.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            HighestAggroEnemy = null;
            foreach (var entry in aggro)
                if (entry.Key.Valid() && (HighestAggroEnemy == null || entry.Value > aggro[HighestAggroEnemy])) HighestAggroEnemy = entry.Key;
            if (HighestAggroEnemy == null) HighestAggroEnemy = (selector ??= new TargetSelector(GetComponent<OrbitObject>())).GetClosestOpponent();
            ActiveBehaviour = Behaviours.Find(behaviour => behaviour is BehSniperAttack);
            (ActiveBehaviour as BehSniperAttack)?.Step(HighestAggroEnemy, Time.fixedDeltaTime);
            if (HighestAggroEnemy != null)
            {
                patrol = null;
                return;
            }
            if (patrol == null)
            {
                patrol = new PatrolStateLogic(GetComponent<NpcShipMover>(), PatrolCommand.AroundPoint(transform.position, 200f, 800f, 45f) with { orbitObject = PatrolAround });
                patrol.LogicEnter();
            }
            patrol.LogicUpdate();
        }
    }

    public abstract class AIBehaviour : MonoBehaviour { }

    /// <summary>A sniper attack: at a new target it aims for 3 s, then shoots for 1 s, and aims again; without a target it is idle.</summary>
    public class BehSniperAttack : AIBehaviour
    {
        public enum SniperAttackStep { Idle, Aiming, Shooting }
        public SniperAttackStep ActiveBehaviourStep;
        public OrbitObject Target;
        private float stepTime;

        /// <summary>One fixed step of the attack at the target (not game API).</summary>
        internal void Step(OrbitObject target, float deltaTime)
        {
            if (target == null || target != Target)
            {
                Target = target;
                ActiveBehaviourStep = target != null ? SniperAttackStep.Aiming : SniperAttackStep.Idle;
                stepTime = 0f;
            }
            else if ((stepTime += deltaTime) >= (ActiveBehaviourStep == SniperAttackStep.Aiming ? 3f : 1f))
            {
                ActiveBehaviourStep = ActiveBehaviourStep == SniperAttackStep.Aiming ? SniperAttackStep.Shooting : SniperAttackStep.Aiming;
                stepTime = 0f;
            }
        }
    }

    public class AIBaseStateFX : MonoBehaviour { }
    public class LookTowardsAITarget : MonoBehaviour { }

    /// <summary>Picks targets for its owner.</summary>
    public class TargetSelector
    {
        private OrbitObject _owner;

        public TargetSelector(OrbitObject owner) { _owner = owner; }

        /// <summary>The nearest enemy in the owner's sector within the owner's range (the farthest reach of its guns' shots), or null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public OrbitObject GetClosestOpponent()
        {
            OrbitObject best = null;
            float bestDistance = float.MaxValue, range = 0f;
            if (_owner == null || _owner.Sector == null) return null;
            foreach (NpcShooter shooter in _owner.GetComponentsInChildren<NpcShooter>())
                foreach (ShotConfig shot in shooter.Shots) range = Mathf.Max(range, shot.Projectile?.Range?.Value ?? 0f);
            foreach (OrbitObject other in _owner.Sector.OrbitObjects)
            {
                if (other == null || other == _owner || !_owner.IsObjectFromEnemyFaction(other)) continue;
                float distance = Vector3.Distance(other.WorldPosition, _owner.WorldPosition);
                if (distance <= range && distance < bestDistance) { bestDistance = distance; best = other; }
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
