/*
 * Handles items around players whom JoinQueue reports as slotless, or who have left. HoldBack
 * tells the master whether an inventory request from an avatar view should be held back, warning
 * once per actor until Reset. AllowEquipState lets a non-master client refuse an Equipped state
 * for an item its own inventory already has equipped. ReleaseOrphans, on the master, finds
 * equipped items with no owner avatar and forces them to unequip. It moves them to the truck or
 * beside the host, removes slot records held by absent players, and shares a report.
 */
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using RepoLateJoin.Core;
using UnityEngine;

namespace RepoLateJoin.Join
{
    internal static class InventoryGuard
    {
        /// <summary>
        /// Actors already warned about; Reset clears it so the warning can repeat.
        /// </summary>
        private static readonly HashSet<int> Warned = new HashSet<int>();
        private static readonly FieldInfo InstanceNameField = Reflect.Field(typeof(ItemAttributes), "instanceName");
        private static readonly FieldInfo SteamIdField = Reflect.Field(typeof(PlayerAvatar), "steamID");
        private static readonly FieldInfo ForceUnequipField = Reflect.Field(typeof(ItemEquippable), "isForceUnequipping");

        internal static void Reset() => Warned.Clear();

        internal static bool HoldBack(int requesterAvatarViewId)
        {
            if (!PunGate.Ready || !PhotonNetwork.IsMasterClient) return false;
            PhotonView requester = PhotonView.Find(requesterAvatarViewId);
            // Unknown view IDs and actors not reported as slotless are let through.
            if (requester == null || !JoinQueue.IsSlotless(requester.OwnerActorNr)) return false;
            if (Warned.Add(requester.OwnerActorNr))
                Log.Info(JoinQueue.Name(requester.Owner) + " joined without RepoLateJoin, so their inventory slots do not work until the next level. Their items stay in hand instead of disappearing.");
            return true;
        }

        internal static bool AllowEquipState(ItemEquippable item, int state)
        {
            // Only an Equipped state on a non-master client can be refused.
            if (state != (int)ItemState.Equipped || PhotonNetwork.IsMasterClient) return true;
            return Inventory.instance == null || !Inventory.instance.IsItemEquipped(item);
        }

        internal static int ReleaseOrphans()
        {
            // Master only, and only while the leaver-items option is on.
            if (!PunGate.Ready || !PhotonNetwork.IsMasterClient || !ModConfig.ReturnLeaverItems.Value) return 0;
            if (SemiFunc.RunIsShop() || SemiFunc.RunIsArena()) return 0;
            PlayerAvatar host = SemiFunc.PlayerAvatarLocal();
            if (host == null || host.photonView == null) return 0;
            List<string> rescued = new List<string>();
            foreach (ItemEquippable item in Object.FindObjectsOfType<ItemEquippable>())
            {
                // An orphan is an equipped item whose owner avatar lookup returns null.
                if (item == null || !item.IsEquipped() || item.GetOwnerPlayerAvatar() != null) continue;
                PhotonView view = item.GetComponent<PhotonView>();
                PhysGrabObject pgo = item.GetComponent<PhysGrabObject>();
                if (view == null || pgo == null) continue;
                // Unequipping is broadcast to every client, with the host's avatar view as the
                // last argument.
                view.RPC("RPC_UpdateItemState", RpcTarget.All, (int)ItemState.Unequipping, -1, host.photonView.ViewID);
                Reflect.Set(ForceUnequipField, item, true);
                pgo.OverrideDeactivateReset();
                // Each item is raised 0.3 units per item already rescued (the third by 0.6); when
                // MoveToTruck fails it goes 1 unit ahead of and 0.5 above the host, plus that
                // offset.
                if (!Guard.TeleportGuard.MoveToTruck(pgo, 0.3f * rescued.Count)) pgo.Teleport(NextToHost(host) + Vector3.up * 0.3f * rescued.Count, Quaternion.identity);
                ForgetSlotRecord(item);
                rescued.Add(Guard.HostReports.NameOf(item));
            }
            // The report says truck whenever a truck spawn point exists, not per item outcome.
            if (rescued.Count > 0) Guard.HostReports.Share("rescue-items", "[Rescued] " + string.Join(", ", rescued) + " -> " + (TruckSafetySpawnPoint.instance != null ? "truck" : "host") + " (owner left)");
            return rescued.Count;
        }

        private static void ForgetSlotRecord(ItemEquippable item)
        {
            StatsManager stats = StatsManager.instance;
            string instanceName = Reflect.Get<string>(InstanceNameField, item.GetComponent<ItemAttributes>(), null);
            if (stats == null || string.IsNullOrEmpty(instanceName)) return;
            HashSet<string> occupants = new HashSet<string>();
            // Steam IDs of avatars still present; their slot records are kept.
            foreach (PlayerAvatar a in GameDirector.instance.PlayerList) if (a != null) occupants.Add(Reflect.Get<string>(SteamIdField, a, null));
            // Slot records hold the instance name's hash code, so matching is by hash.
            int hash = instanceName.GetHashCode();
            var spots = new[] { stats.playerInventorySpot1, stats.playerInventorySpot2, stats.playerInventorySpot3 };
            for (int s = 0; s < spots.Length; s++)
                foreach (var kv in new List<KeyValuePair<string, int>>(spots[s]))
                    if (kv.Value == hash && !occupants.Contains(kv.Key)) stats.PlayerInventoryUpdate(kv.Key, "", s, true);
        }

        private static Vector3 NextToHost(PlayerAvatar host)
        {
            Transform t = host.transform;
            return t.position + t.forward * 1f + Vector3.up * 0.5f;
        }
    }
}
