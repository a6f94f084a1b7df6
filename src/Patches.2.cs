using HarmonyLib;
using UnityEngine;

namespace Schizo
{
    // Phantom items are harmless and cannot be used.
    [HarmonyPatch(typeof(GrabbableObject))]
    internal static class GrabbableObjectPatches
    {
        // Keep them out of the hoarder bug's list of items to collect.
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void Start(GrabbableObject __instance)
        {
            if (Phantoms.IsPhantom(__instance))
            {
                // Runs after the original Start, so the phantom leaves the list whatever that
                // method did.
                HoarderBugAI.grabbableObjectsInMap.Remove(__instance.gameObject);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch("UseItemOnClient")]
        private static bool UseItemOnClient(GrabbableObject __instance)
        {
            // Returning false skips the original method, so using a held phantom does nothing.
            return !Phantoms.IsPhantom(__instance);
        }

        [HarmonyPatch("ItemInteractLeftRightOnClient")]
        [HarmonyPrefix]
        private static bool ItemInteractLeftRightOnClient(GrabbableObject __instance)
        {
            return !Phantoms.IsPhantom(__instance);
        }
    }

    // The hoarder bug rebuilds its list, so phantoms would get put back in it.
    [HarmonyPatch(typeof(HoarderBugAI), "RefreshGrabbableObjectsInMapList")]
    internal static class HoarderBugRefreshPatch
    {
        private static void Postfix()
        {
            // Null or destroyed entries are left in place; only entries carrying PhantomItem are
            // removed.
            HoarderBugAI.grabbableObjectsInMap.RemoveAll(item => item != null && item.GetComponent<PhantomItem>() != null);
        }
    }
}
