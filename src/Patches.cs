using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace Schizo;

[HarmonyPatch(typeof(StartOfRound))]
internal static class StartOfRoundPatches
{
    /// <summary>
    /// Runs once for each lobby, when StartOfRound starts.
    /// </summary>
    [HarmonyPatch("Start"), HarmonyPostfix]
    private static void LobbyStarted()
    {
        Affliction.OnLobbyStarted();
    }

    /// <summary>
    /// A prefix, so cleanup runs while the round's objects still exist.
    /// </summary>
    [HarmonyPatch("OnDestroy"), HarmonyPrefix]
    private static void LobbyEnded()
    {
        Phantoms.OnRoundEnded();
        Monsters.DestroyAll();
        Affliction.OnLobbyEnded();
    }

    // A round begins when the ship lands and ends when it leaves.
    [HarmonyPatch("OnShipLandedMiscEvents"), HarmonyPostfix]
    private static void ShipLanded()
    {
        // Does nothing unless this machine is the server; clients learn the pick by message.
        Affliction.HostAssignForRound();
    }

    [HarmonyPatch("ShipLeave"), HarmonyPostfix]
    private static void ShipLeft()
    {
        Phantoms.OnRoundEnded();
        Monsters.DestroyAll();
        Affliction.OnRoundEnded();
    }
}

/// <summary>
/// A prefix, so phantoms are gone before the real props are despawned.
/// </summary>
[HarmonyPatch(typeof(RoundManager), "DespawnPropsAtEndOfRound")]
internal static class DespawnPropsPatch
{
    // Phantoms go along with the round's props.
    private static void Prefix()
    {
        Phantoms.OnRoundEnded();
    }
}

[HarmonyPatch(typeof(PlayerControllerB))]
internal static class PlayerPatches
{
    /// <summary>
    /// A phantom under the cursor is grabbed locally; anything else falls through
    /// to the real grab.
    /// </summary>
    [HarmonyPatch("BeginGrabObject"), HarmonyPrefix]
    private static bool BeginGrabObject(PlayerControllerB __instance)
    {
        // Only the local player's grabs can involve phantoms.
        if (!Phantoms.AnyExist || __instance != Affliction.LocalPlayer)
        {
            return true;
        }

        GrabbableObject phantom = Phantoms.PhantomUnderCursor(__instance);
        if (phantom == null)
        {
            return true;
        }

        Phantoms.BeginGrab(__instance, phantom);
        // False skips the game's grab entirely.
        return false;
    }

    [HarmonyPatch("DiscardHeldObject"), HarmonyPrefix]
    private static bool DiscardHeldObject(PlayerControllerB __instance)
    {
        // Dropping a phantom must never reach the real drop code.
        if (!__instance.IsOwner || !Phantoms.IsPhantom(__instance.currentlyHeldObjectServer))
        {
            return true;
        }

        // Nothing is dropped while a grab is still animating; the drop waits for its end.
        if (!__instance.isGrabbingObjectAnimation)
        {
            Phantoms.Drop(__instance, __instance.currentlyHeldObjectServer);
        }
        else
        {
            __instance.queueDiscardObject = true;
        }
        // False even mid-animation, so the real drop code never sees a phantom.
        return false;
    }

    [HarmonyPatch("DropAllHeldItems"), HarmonyPrefix]
    private static void DropAllHeldItems(PlayerControllerB __instance)
    {
        if (Phantoms.AnyExist && __instance == Affliction.LocalPlayer)
        {
            // A prefix, so phantoms leave the inventory before the game drops everything.
            Phantoms.VanishFromInventory(__instance);
        }
    }

    [HarmonyPatch("Update"), HarmonyPostfix]
    private static void Update(PlayerControllerB __instance)
    {
        // Update runs for every player object; only the local afflicted one drives the monsters.
        if (__instance.IsOwner && Affliction.LocalPlayerIsAfflicted && __instance == Affliction.LocalPlayer)
        {
            Monsters.Tick(__instance);
        }

        if (!Phantoms.AnyExist || (__instance.isInsideFactory && !__instance.isPlayerDead))
        {
            return;
        }

        // Outside the facility or dead: the phantoms vanish.
        if (__instance == Affliction.LocalPlayer && Phantoms.HasPhantomInInventory(__instance))
        {
            Phantoms.VanishFromInventory(__instance);
        }
    }

    /// <summary>
    /// Slots where another player holds phantoms on their own screen count as taken
    /// here, so no real item is put into them.
    /// </summary>
    [HarmonyPatch("FirstEmptyItemSlot"), HarmonyPrefix]
    private static bool FirstEmptyItemSlot(PlayerControllerB __instance, GrabbableObject attemptingGrab, ref int __result)
    {
        int phantomSlots = Affliction.PhantomSlotMaskOf(__instance);
        if (phantomSlots == 0)
        {
            return true;
        }

        // A one-handed non-scrap item that may use the utility slot goes to slot 50 while that
        // slot is empty.
        if (__instance.ItemOnlySlot == null && attemptingGrab != null &&
            !attemptingGrab.itemProperties.isScrap && !attemptingGrab.itemProperties.twoHanded &&
            !attemptingGrab.itemProperties.disallowUtilitySlot)
        {
            __result = 50;
            return false;
        }

        int preferred = __instance.currentItemSlot;
        // The current slot is used first when it is free and isn't slot 50.
        if (preferred != 50 && preferred < __instance.ItemSlots.Length && IsFree(__instance, preferred, phantomSlots))
        {
            __result = preferred;
            return false;
        }

        // -1 when every slot is filled or marked by a phantom.
        __result = -1;
        for (int slot = 0; slot < __instance.ItemSlots.Length; slot++)
        {
            if (IsFree(__instance, slot, phantomSlots))
            {
                __result = slot;
                break;
            }
        }
        return false;
    }

    private static bool IsFree(PlayerControllerB player, int slot, int phantomSlots)
    {
        // The mask has 32 bits, so slots 32 and up can't be marked and count as free when empty.
        // Example: mask 6 blocks slots 1 and 2.
        return player.ItemSlots[slot] == null && (slot >= 32 || (phantomSlots & (1 << slot)) == 0);
    }
}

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
