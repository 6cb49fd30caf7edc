using System.Collections;
using UnityEngine;

namespace VoidDrones.Content
{
    /// Runs a coroutine on the Support manager's driver, updating the manager first.
    internal static class SupportDriverHost
    {
        public static void Run(IEnumerator routine)
        {
            DroneSupport.Update();
            // The coroutine belongs to the driver's behaviour, so it keeps running after the
            // caller is gone.
            DroneSupport.Driver.Instance.StartCoroutine(routine);
        }
    }
}
