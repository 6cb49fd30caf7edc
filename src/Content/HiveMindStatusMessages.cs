using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using VoidManager.ModMessages;

namespace VoidDrones.Content
{
    /// <summary>
    /// The hive mind's current task, set by the host and shared with every
    /// other player.
    /// </summary>
    internal static class HiveMindStatus
    {
        public static string Task { get; private set; } = "Standby - engage cruise mode to hand over the helm";

        private static float nextResend;

        public static void SetTask(string task)
        {
            // Only the host sets the task. Calls on clients are ignored.
            if (!PhotonNetwork.IsMasterClient)
                return;

            bool changed = task != Task;
            Task = task;

            // Sent to every other player on change, and resent as a heartbeat
            // so a missed message (or a player who joined later) self-corrects.
            if (changed || Time.unscaledTime >= nextResend)
            {
                // A heartbeat every 10 s, also when nothing changed, provided SetTask keeps being
                // called.
                nextResend = Time.unscaledTime + 10f;

                // Reliable send to all other players. Outside a room only the local value updates.
                if (PhotonNetwork.InRoom)
                    ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(HiveMindStatusMessage)), ReceiverGroup.Others, new object[] { task }, true);
            }
        }

        internal static void Receive(string task)
        {
            Task = task;
        }
    }

    public class HiveMindStatusMessage : ModMessage
    {
        public override void Handle(object[] arguments, Player sender)
        {
            // Only accept the host's status.
            if (sender == null || !sender.IsMasterClient || arguments == null || arguments.Length == 0)
                return;

            // Arguments that are not strings are ignored.
            if (arguments[0] is string task)
                HiveMindStatus.Receive(task);
        }
    }
}
