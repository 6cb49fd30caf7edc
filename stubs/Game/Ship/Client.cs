// Stand-in for the game's client side (CG.Client.*, Client.*; not available here): only the members this plug-in uses.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CG.Client.Audio
{
    /// <summary>An interactable's sound: played, its event's instance starts.</summary>
    public class TriggeredSound : MonoBehaviour
    {
        public FMODUnity.EventReference PrimarySound;
        private FMOD.Studio.EventInstance soundEventInstance;

        public void PlayPrimarySound()
        {
            if (!soundEventInstance.isValid()) soundEventInstance = FMODUnity.RuntimeManager.CreateInstance(PrimarySound);
            soundEventInstance.start();
        }
    }

    public class VoiceSequenceState
    {
        public bool HasEnded;
    }

    public class VoiceController : MonoBehaviour
    {
        public static VoiceController Instance;
        private List<VoiceSequenceState> voiceSequenceQueue = new List<VoiceSequenceState>();

        private void StartNextMessage()
        {
            if (voiceSequenceQueue.Count > 0) voiceSequenceQueue.RemoveAt(0);
        }
    }
}

namespace CG.Client.Player.HUD
{
    public class CameraWeaponFeedEffects : MonoBehaviour
    {
        private Gameplay.CompositeWeapons.CompositeWeaponModule _currentWeaponModule;
        internal UnityEngine.Rendering.Volume volume;
        private void NormalFireFeedback() { }

        /// <summary>The weapon the local player fires is the one on the feed; each of its shots plays the fire feedback.</summary>
        internal void Fired(Gameplay.CompositeWeapons.CompositeWeaponModule weapon)
        {
            _currentWeaponModule = weapon;
            NormalFireFeedback();
        }
    }

    public class HUD_WeaponControlScreen : MonoBehaviour
    {
        internal GameObject unpoweredGroup;
    }

    public class WeaponControlFrame : MonoBehaviour
    {
        internal Transform upGizmo, rightGizmo, downGizmo, leftGizmo;
    }

    public class WeaponControlScreenBorder : MonoBehaviour { }
    public class ReticleSpreadGizmo : MonoBehaviour { }
    public class ReticleHitGizmo : MonoBehaviour { }
    public class ReticleSpinUp : MonoBehaviour { }
    public class ReticleChargeUp : MonoBehaviour { }
    public class ReticleRayBeam : MonoBehaviour { }
}

namespace CG.Client.Player.Interactions
{
    /// <summary>
    /// A player's EVA: each fixed step out in space, a void jump being prepared (aligning or spinning up) starts the deserter
    /// warning's kill routine. The routine keeps the EVA step running until it is ended; once the jump is made (not aborted), it kills the player.
    /// </summary>
    public class EvaHandler : MonoBehaviour
    {
        private bool _isRunningKillRoutine;
        private int jumpsMadeBefore;

        private void FixedUpdate()
        {
            var player = GetComponent<CG.Game.Player.Player>();
            if (player != null && (player.IsInSpace || _isRunningKillRoutine)) FixedUpdateEva();
        }

        private void FixedUpdateEva()
        {
            var ship = CG.Game.ClientGame.Current != null ? CG.Game.ClientGame.Current.PlayerShip : null;
            var jump = ship != null ? ship.GetComponentInChildren<Gameplay.Ship.VoidJump.VoidJumpSystem>(true) : null;
            bool preparing = jump != null && (jump.ActiveState is Gameplay.Ship.VoidJump.VoidJumpAligning || jump.ActiveState is Gameplay.Ship.VoidJump.VoidJumpSpinningUp);
            if (preparing && GetComponent<CG.Game.Player.Player>().IsInSpace)
            {
                if (!_isRunningKillRoutine) jumpsMadeBefore = jump.JumpsMade;
                _isRunningKillRoutine = true;
            }
            else if (_isRunningKillRoutine && !preparing)
            {
                _isRunningKillRoutine = false;
                var local = GetComponent<CG.Game.Player.LocalPlayer>();
                if (local != null && jump != null && jump.JumpsMade > jumpsMadeBefore) local.State = CG.Ship.Object.LifeState.IsDead;
            }
        }

        private void EndKillRoutine() { _isRunningKillRoutine = false; }
    }
}

namespace CG.Client.Ship
{
    public class PoweredLightSource : MonoBehaviour
    {
        public void Initialize() { }
    }
}

namespace CG.Client.Ship.Hull
{
    /// <summary>The plug-in names this namespace in a using but uses none of its types; this keeps the namespace.</summary>
    public class HullVisuals : MonoBehaviour { }
}

namespace CG.Client.Ship.Interactions
{
    public class ModuleDeconstructButton : MonoBehaviour { }
}

namespace Client.Player.Interactions
{
    public class InteractionDescription
    {
        public DefaultableLocalizedString Description;
    }

    public class InteractionInfo : ScriptableObject
    {
        public List<InteractionDescription> Interactions = new List<InteractionDescription>();
    }

    /// <summary>A switch with several positions: a player's click moves it to the next, tells its listeners and plays its sound.</summary>
    public class MultiOptionClicker : MonoBehaviour
    {
        private InteractionInfo[] interactionInfos = new InteractionInfo[0];
        private InteractionInfo interactionInfo;
        private int selectedOption;
        public event Action<int> OptionSelected;

        public void Click()
        {
            selectedOption = (selectedOption + 1) % Math.Max(1, interactionInfos.Length);
            OptionSelected?.Invoke(selectedOption);
            foreach (var sound in GetComponentsInChildren<CG.Client.Audio.TriggeredSound>()) sound.PlayPrimarySound();
        }

        public InteractionInfo InteractionInfo
        {
            get => interactionInfo;
            set => interactionInfo = value;
        }
    }

    /// <summary>The header, body and icon an item shows.</summary>
    public class ContextInfo
    {
        public Sprite Icon;
        public string HeaderText;
        public string BodyText;

        public static ContextInfo Create(Sprite icon, string header, string body) =>
            new ContextInfo { Icon = icon, HeaderText = header, BodyText = body };
    }
}

namespace CG.Client.UserData
{
    public class FabricatorTier
    {
        public UI.Core.CraftableDataList CraftableDataList;
    }

    public class FabricatorUpgradeData : ScriptableObject
    {
        public List<FabricatorTier> FabricatorTiers = new List<FabricatorTier>();
    }
}

namespace Client.Utils
{
    public static class CollectionExtensions
    {
        private static readonly System.Reflection.MethodInfo Clone =
            typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        /// <summary>Copies the list and its items, with their own class-typed fields, a few levels deep.</summary>
        public static List<T> DeepCopy<T>(this List<T> list) => list?.ConvertAll(item => (T)Copy(item, 0));

        private static object Copy(object value, int depth)
        {
            if (value == null || depth > 3 || value.GetType().IsValueType || value is string || value is UnityEngine.Object || value is Delegate)
                return value;
            object copy = Clone.Invoke(value, null);
            foreach (var field in value.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                if (!field.FieldType.IsValueType)
                    field.SetValue(copy, Copy(field.GetValue(value), depth + 1));
            return copy;
        }
    }
}

namespace Client.Ship.Actor
{
    public class BuildBoxActor : MonoBehaviour
    {
        private void Start() { }
    }
}
