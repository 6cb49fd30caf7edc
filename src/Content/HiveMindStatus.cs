using CG.Space;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using VoidCrewCommon.Messages.Data;
using VoidManager.ModMessages;

namespace VoidDrones.Content;

/// <summary>
/// What the Hive Mind is doing, for the hijack readout. The host sets it and sends it to the other players,
/// on every change and again every ten seconds.
/// </summary>
internal static class HiveMindStatus
{
    public static string Task { get; private set; } = "Standby - engage cruise mode to hand over the helm";
    private static float nextResend;

    public static void SetTask(string task)
    {
        // On clients this does nothing; there the task changes only through Receive.
        if (!PhotonNetwork.IsMasterClient)
        {
            return;
        }
        bool changed = task != Task;
        Task = task;
        // Sent on a change and again once ten seconds have passed, so a player who missed the last
        // message catches up within that time.
        if (changed || Time.unscaledTime >= nextResend)
        {
            nextResend = Time.unscaledTime + 10f;
            if (PhotonNetwork.InRoom)
            {
                ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(HiveMindStatusMessage)), ReceiverGroup.Others, new object[] { task }, true);
            }
        }
    }

    internal static void Receive(string task) => Task = task;
}

public class HiveMindStatusMessage : ModMessage
{
    public override void Handle(object[] arguments, Player sender)
    {
        // Only a string from the master client is accepted; anything else is ignored.
        if (sender != null && sender.IsMasterClient && arguments != null && arguments.Length > 0 && arguments[0] is string task)
        {
            HiveMindStatus.Receive(task);
        }
    }
}
