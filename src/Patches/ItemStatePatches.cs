/*
 * Harmony prefixes on two ItemEquippable RPCs ask the inventory guard whether the game's handler
 * may run. A false return skips the original method. If the guard throws, the prefix returns true
 * so the game's own code still runs.
 */
using System;
using ExitGames.Client.Photon;
using HarmonyLib;
using RepoLateJoin.Core;
using RepoLateJoin.Join;

namespace RepoLateJoin.Patches {
    /// <summary>Item equip hooks, both wrapped so a failed check lets the game's own code run.</summary>
    [HarmonyPatch(typeof(ItemEquippable), "RPC_RequestEquip")]
    internal static class ItemRequestEquipPatch {
        private static bool Prefix(int physGrabberPhotonViewID) {
            try {
                // When HoldBack reports true for that grabber's view ID, the prefix returns false
                // and RPC_RequestEquip is skipped.
                return !InventoryGuard.HoldBack(physGrabberPhotonViewID);
            } catch (Exception ex) {
                Log.Debug("Equip request check failed: " + ex);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(ItemEquippable), "RPC_UpdateItemState")]
    internal static class ItemUpdateStatePatch {
        private static bool Prefix(ItemEquippable __instance, int state) {
            try {
                // For state 2, the inventory slot patch is registered before the state itself is
                // judged.
                if (state == 2) InventorySlotPatch.Register();
                return InventoryGuard.AllowEquipState(__instance, state);
            } catch (Exception ex) {
                Log.Debug("Item state check failed: " + ex);
                return true;
            }
        }
    }
}
