// Stand-in for the FMOD audio API and its Unity integration (not available here): handles and results; no sound is heard, but a channel plays for its sound's length.
using System.Collections.Generic;
using UnityEngine;

namespace FMOD
{
    public enum RESULT { OK = 0, ERR_FILE_NOTFOUND = 18, ERR_INVALID_HANDLE = 30 }

    [global::System.Flags]
    public enum MODE : uint { DEFAULT = 0x0, LOOP_OFF = 0x1, LOOP_NORMAL = 0x2, _2D = 0x8, CREATESAMPLE = 0x100 }

    [global::System.Flags]
    public enum TIMEUNIT : uint { MS = 0x1 }

    public class CONSTANTS { public const int MAX_LISTENERS = 8; }

    public struct GUID
    {
        private readonly global::System.Guid value;
        public GUID(global::System.Guid guid) { value = guid; }
        public bool IsNull => value == global::System.Guid.Empty;
        public override string ToString() => value.ToString("B");
    }

    /// <summary>What a handle stands for; copies of a handle share it, as they would share the native object.</summary>
    internal sealed class Handle
    {
        public float Volume = 1f, Pitch = 1f;
        public bool Paused, Stopped, Released;
        public uint Position, LoopStart, LoopEnd, Length;
        public float Clock;
        public MODE Mode;
        public string Path;
        public Studio.PLAYBACK_STATE State = Studio.PLAYBACK_STATE.STOPPED;
        public readonly Dictionary<string, float> Parameters = new Dictionary<string, float>();

        internal static RESULT Use(Handle h, global::System.Action<Handle> action)
        {
            if (h == null) return RESULT.ERR_INVALID_HANDLE;
            action(h);
            return RESULT.OK;
        }
    }

    /// <summary>A loaded sound. Nothing is decoded; its length is read from the file.</summary>
    public struct Sound
    {
        internal Handle h;
        public bool hasHandle() => h != null;
        public void clearHandle() => h = null;
        public RESULT getLength(out uint length, TIMEUNIT lengthtype) { length = h?.Length ?? 0u; return h != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT setMode(MODE mode) => Handle.Use(h, x => x.Mode = mode);
        public RESULT setLoopPoints(uint loopstart, TIMEUNIT loopstarttype, uint loopend, TIMEUNIT loopendtype)
            => Handle.Use(h, x => { x.LoopStart = loopstart; x.LoopEnd = loopend; });
    }

    /// <summary>
    /// A playing sound: its position moves on with the host's real time while not paused; it ends at the sound's
    /// length, or wraps at its loop points when the sound loops. Keeps volume, pause and position as set.
    /// </summary>
    public struct Channel
    {
        internal Handle h;
        public bool hasHandle() => h != null;
        public void clearHandle() => h = null;
        /// <summary>
        /// Once the channel has stopped, this still returns OK with isplaying false, and the
        /// setters still return OK; FMOD makes a stopped channel's handle invalid, so its calls
        /// return ERR_INVALID_HANDLE.
        /// </summary>
        public RESULT isPlaying(out bool isplaying) { Advance(h); isplaying = h != null && !h.Stopped; return h != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT stop() => Handle.Use(h, x => x.Stopped = true);
        public RESULT setVolume(float volume) => Handle.Use(h, x => x.Volume = volume);
        public RESULT setPaused(bool paused) => Handle.Use(h, x => { Advance(x); x.Paused = paused; });
        public RESULT setPosition(uint position, TIMEUNIT postype) => Handle.Use(h, x => { Advance(x); x.Position = position; });
        public RESULT getPosition(out uint position, TIMEUNIT postype) { Advance(h); position = h?.Position ?? 0u; return h != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }

        private static void Advance(Handle x)
        {
            if (x == null) return;
            float now = Time.realtimeSinceStartup;
            uint elapsed = (uint)((now - x.Clock) * 1000f);
            if (!x.Paused && !x.Stopped) x.Position += elapsed;
            // The fraction of a millisecond not counted yet stays on the clock for the next advance.
            x.Clock = x.Paused || x.Stopped ? now : x.Clock + elapsed / 1000f;
            // A looping sound whose loop points were never set (both 0) falls to the else branch
            // and stops at its length, while FMOD loops over the whole sound by default.
            if ((x.Mode & MODE.LOOP_NORMAL) != 0 && x.LoopEnd > x.LoopStart)
            {
                // Wraps as soon as the position reaches LoopEnd, taking it as exclusive, while
                // FMOD counts its loop end point as inclusive.
                if (x.Position >= x.LoopEnd) x.Position = x.LoopStart + (x.Position - x.LoopStart) % (x.LoopEnd - x.LoopStart);
            }
            else if (x.Position >= x.Length) x.Stopped = true;
        }
    }

    public struct ChannelGroup
    {
        internal Handle h;
        public bool hasHandle() => h != null;
        public void clearHandle() => h = null;
    }

    /// <summary>The core system: loads sounds from files and hands out channels.</summary>
    public struct System
    {
        private static readonly Handle Master = new Handle();

        public RESULT createSound(string name, MODE mode, out Sound sound)
        {
            sound = default;
            if (!global::System.IO.File.Exists(name)) return RESULT.ERR_FILE_NOTFOUND;
            sound.h = new Handle { Path = name, Mode = mode, Length = LengthOf(name) };
            return RESULT.OK;
        }

        /// <summary>An MP3's length (ms) from its size and its first frame's bit rate (MPEG-1 layer III); 0 for any other file.</summary>
        private static uint LengthOf(string path)
        {
            var head = new byte[4];
            using (var file = global::System.IO.File.OpenRead(path))
            {
                // Any file this test rejects gets length 0, so its channel stops at its first
                // advance; FMOD reports the real length of every format it can load.
                if (file.Read(head, 0, 4) < 4 || head[0] != 0xFF || (head[1] & 0xFE) != 0xFA) return 0u;
                int kbps = new[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 }[head[2] >> 4];
                return kbps == 0 ? 0u : (uint)(file.Length * 8 / kbps);
            }
        }

        public RESULT playSound(Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel)
        {
            channel = default;
            if (!sound.hasHandle()) return RESULT.ERR_INVALID_HANDLE;
            channel.h = new Handle { Path = sound.h.Path, Paused = paused, Mode = sound.h.Mode, LoopStart = sound.h.LoopStart, LoopEnd = sound.h.LoopEnd, Length = sound.h.Length, Clock = Time.realtimeSinceStartup };
            return RESULT.OK;
        }

        public RESULT getMasterChannelGroup(out ChannelGroup channelgroup)
        {
            channelgroup = new ChannelGroup { h = Master };
            return RESULT.OK;
        }
    }
}

namespace FMOD.Studio
{
    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }
    public enum PLAYBACK_STATE { PLAYING, SUSTAINING, STOPPED, STARTING, STOPPING }

    /// <summary>The Studio system. No banks are loaded.</summary>
    public struct System
    {
        public RESULT getBankList(out Bank[] array) { array = new Bank[0]; return RESULT.OK; }
        public RESULT flushCommands() => RESULT.OK;
    }

    public struct Bank
    {
        internal Handle h;
        public RESULT getBusList(out Bus[] array) { array = new Bus[0]; return h != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
    }

    public struct Bus
    {
        internal Handle h;
        public RESULT getPath(out string path) { path = h?.Path; return h != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT lockChannelGroup() => h != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        /// <summary>
        /// Always fails, even for a valid bus, where FMOD returns the group once the bus's channel
        /// group has been created.
        /// </summary>
        public RESULT getChannelGroup(out ChannelGroup group) { group = default; return RESULT.ERR_INVALID_HANDLE; }
    }

    /// <summary>An event's description: its path (from the event reference); events are taken as 2D.</summary>
    public struct EventDescription
    {
        internal Handle h;
        public bool isValid() => h != null;
        public RESULT getPath(out string path) { path = h?.Path; return h != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT is3D(out bool is3D) { is3D = false; return h != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
    }

    /// <summary>A created event: keeps volume, pitch, parameters and playback state as set; valid until released.</summary>
    public struct EventInstance
    {
        internal Handle h;
        public bool hasHandle() => h != null;
        /// <summary>
        /// False at once after release, while FMOD keeps a released instance valid until it stops
        /// and only then destroys it.
        /// </summary>
        public bool isValid() => h != null && !h.Released;
        public void clearHandle() => h = null;
        public RESULT start() => Handle.Use(h, x => x.State = PLAYBACK_STATE.PLAYING);
        /// <summary>
        /// The stop mode is ignored and the state goes straight to STOPPED; in FMOD, ALLOWFADEOUT
        /// passes through STOPPING while the event fades.
        /// </summary>
        public RESULT stop(STOP_MODE mode) => Handle.Use(h, x => x.State = PLAYBACK_STATE.STOPPED);
        public RESULT release() => Handle.Use(h, x => x.Released = true);
        public RESULT getPlaybackState(out PLAYBACK_STATE state) { state = h?.State ?? PLAYBACK_STATE.STOPPED; return h != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT setVolume(float volume) => Handle.Use(h, x => x.Volume = volume);
        public RESULT setPitch(float pitch) => Handle.Use(h, x => x.Pitch = pitch);
        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false) => Handle.Use(h, x => x.Parameters[name] = value);
        public RESULT getDescription(out EventDescription description)
        {
            description = h != null ? new EventDescription { h = new Handle { Path = h.Path } } : default;
            return h != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
    }
}

namespace FMODUnity
{
    using FMOD;
    using FMOD.Studio;

    public struct EventReference
    {
        public GUID Guid;
        public string Path;
        public bool IsNull => Guid.IsNull;
    }

    public static class RuntimeManager
    {
        /// <summary>
        /// A default handle; the System methods here never look at it, while FMOD calls on a null
        /// handle return ERR_INVALID_HANDLE.
        /// </summary>
        public static FMOD.System CoreSystem => default;
        public static FMOD.Studio.System StudioSystem => default;

        public static EventDescription GetEventDescription(EventReference eventReference)
            => new EventDescription { h = new Handle { Path = eventReference.Path } };

        public static EventInstance CreateInstance(EventReference eventReference)
            => new EventInstance { h = new Handle { Path = eventReference.Path } };

        public static void PlayOneShot(string path, Vector3 position = default)
        {
            var instance = new EventInstance { h = new Handle { Path = path } };
            instance.start();
            instance.release();
        }

        /// <summary>Nothing is heard, so nothing is positioned.</summary>
        public static void AttachInstanceToGameObject(EventInstance instance, Transform transform, bool nonRigidbodyVelocity = false) { }

        public static void SetListenerLocation(int listenerIndex, GameObject gameObject, GameObject attenuationObject = null, Vector3 attenuationOffset = default) { }
    }

    /// <summary>Plays its event while a listener is within MaxDistance, from Play until Stop.</summary>
    public class StudioEventEmitter : MonoBehaviour
    {
        public EventReference EventReference;
        private EventInstance instance;
        private bool active;

        public EventInstance EventInstance => instance;
        private float MaxDistance { get; set; } = 20f;

        public void Play() { active = true; UpdatePlayingStatus(true); }
        public void Stop() { active = false; StopInstance(); }

        public bool IsPlaying()
            => instance.isValid() && instance.getPlaybackState(out PLAYBACK_STATE state) == RESULT.OK && state != PLAYBACK_STATE.STOPPED;

        private void Update() { if (active) UpdatePlayingStatus(); }

        private void UpdatePlayingStatus(bool force = false)
        {
            bool shouldPlay = StudioListener.DistanceSquaredToNearestListener(transform.position) <= MaxDistance * MaxDistance;
            if (force || shouldPlay != IsPlaying())
            {
                if (shouldPlay) PlayInstance();
                else StopInstance();
            }
        }

        private void PlayInstance()
        {
            if (!instance.isValid()) instance = RuntimeManager.CreateInstance(EventReference);
            RuntimeManager.AttachInstanceToGameObject(instance, transform);
            instance.start();
        }

        private void StopInstance()
        {
            if (!instance.isValid()) return;
            instance.stop(STOP_MODE.ALLOWFADEOUT);
            instance.release();
            instance.clearHandle();
        }
    }

    /// <summary>A listener, numbered in the order listeners are enabled.</summary>
    public class StudioListener : MonoBehaviour
    {
        private static readonly List<StudioListener> Listeners = new List<StudioListener>();
        private int listenerNumber = -1;

        public int ListenerNumber => listenerNumber;

        private void OnEnable() { Listeners.Add(this); Renumber(); }
        private void OnDisable() { Listeners.Remove(this); listenerNumber = -1; Renumber(); }
        private static void Renumber() { for (int i = 0; i < Listeners.Count; i++) Listeners[i].listenerNumber = i; }

        private void LateUpdate()
        {
            if (listenerNumber >= 0 && listenerNumber < CONSTANTS.MAX_LISTENERS)
                RuntimeManager.SetListenerLocation(listenerNumber, gameObject, null, Vector3.zero);
        }

        public static float DistanceSquaredToNearestListener(Vector3 position)
        {
            float result = float.MaxValue;
            foreach (var listener in Listeners)
                if (listener != null) result = Mathf.Min(result, (position - listener.transform.position).sqrMagnitude);
            return result;
        }

        public static float DistanceToNearestListener(Vector3 position) => Mathf.Sqrt(DistanceSquaredToNearestListener(position));
    }
}
