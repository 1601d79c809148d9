/*
 * Sends the host's current shared state to one late joiner through RPCs aimed only at that player,
 * reading private game fields by reflection. Each Send…To method checks PunGate.Ready, a non-null
 * target and host status. It then searches the scene, inactive objects included, skips objects
 * without a networked PhotonView, and returns how many objects it updated. Failures are logged at
 * debug level and never thrown. ResendObjectStates instead asks PUN to serialise every view again.
 * The methods share no state beyond the reflection handles looked up once when the type loads.
 */
using System;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Core;
using UnityEngine;

namespace RepoLateJoin.Join;

/// <summary>
/// Host-side replay of shared state to a late joiner: item and valuable values, item names,
/// equipped items and battery charge. A joiner's local copy starts at its instance default
/// and only moves when the value next changes.
/// </summary>
internal static class WorldStateSync
{
    /// <summary>
    /// Handle to a non-public PUN method; if it is not found, ResendObjectStates returns false.
    /// </summary>
    private static readonly MethodInfo ResetSerialize = Reflect.Method(
        typeof(PhotonNetwork), "ResetPhotonViewsOnSerialize");

    /// <summary>
    /// Reflection handles to private game fields, read by the methods below.
    /// </summary>
    static readonly FieldInfo ItemValueField = Reflect.Field(typeof(ItemAttributes), "value");
    static readonly FieldInfo ValuableCurrentField = Reflect.Field(typeof(ValuableObject), "dollarValueCurrent");
    static readonly FieldInfo ValuableSetField = Reflect.Field(typeof(ValuableObject), "dollarValueSet");
    static readonly FieldInfo InstanceNameField = Reflect.Field(typeof(ItemAttributes), "instanceName");
    static readonly FieldInfo ItemStateField = Reflect.Field(typeof(ItemEquippable), "currentState");
    static readonly FieldInfo ItemSpotIndexField = Reflect.Field(typeof(ItemEquippable), "inventorySpotIndex");
    static readonly FieldInfo ItemOwnerField = Reflect.Field(typeof(ItemEquippable), "ownerPlayerId");
    static readonly FieldInfo BatteryLifeIntField = Reflect.Field(typeof(ItemBattery), "batteryLifeInt");

    /// <summary>
    /// Makes PUN serialise every photon view again, so objects whose state was only sent
    /// once are sent to a joiner as well. Host only.
    /// </summary>
    /// <returns>True if anything was re-sent.</returns>
    internal static bool ResendObjectStates()
    {
        if (ResetSerialize == null || !PhotonNetwork.IsMasterClient)
        {
            return false;
        }

        try
        {
            // A static method, so there is no target instance and no arguments.
            ResetSerialize.Invoke(null, null);
            return true;
        }
        catch (Exception e)
        {
            Log.Debug("Could not re-send object states: " + e);
            return false;
        }
    }

    /// <summary>
    /// Replay current item and valuable values to one joiner (host only).
    /// </summary>
    internal static int SendValuesTo(Player target)
    {
        if (!PunGate.Ready || target == null || !PhotonNetwork.IsMasterClient)
        {
            return 0;
        }

        int sent = 0;

        try
        {
            // Passing true includes inactive objects, so items on disabled objects are replayed
            // too.
            ItemAttributes[] items = UnityEngine.Object.FindObjectsOfType<ItemAttributes>(true);
            foreach (ItemAttributes item in items)
            {
                if (item == null) continue;
                PhotonView pv = item.GetComponent<PhotonView>();
                // A ViewID of 0 means the view has no network ID, so an RPC could not address it.
                if (pv == null || pv.ViewID == 0) continue;

                int value = Reflect.Get<int>(ItemValueField, item);
                // Only positive item values are replayed; 0 or negative is skipped.
                if (value > 0)
                {
                    pv.RPC("GetValueRPC", target, value);
                    sent++;
                }
            }
        }
        catch (Exception e)
        {
            // A failure here ends the item loop, but valuables still run, since each loop has its
            // own try.
            Log.Debug("Item value sync failed: " + e);
        }

        try
        {
            ValuableObject[] valuables = UnityEngine.Object.FindObjectsOfType<ValuableObject>(true);
            foreach (ValuableObject valuable in valuables)
            {
                // Valuables whose value has not been set yet are skipped.
                if (valuable == null || !Reflect.Get<bool>(ValuableSetField, valuable))
                {
                    continue;
                }
                PhotonView pv = valuable.GetComponent<PhotonView>();
                if (pv == null || pv.ViewID == 0) continue;

                // A 0 would zero the joiner's copy.
                float value = Reflect.Get<float>(ValuableCurrentField, valuable);
                if (value <= 0f) continue;

                pv.RPC("DollarValueSetRPC", target, value);
                sent++;
            }
        }
        catch (Exception e)
        {
            Log.Debug("Valuable value sync failed: " + e);
        }

        // The count covers both loops: for example, 3 items and 5 valuables return 8.
        if (sent > 0)
        {
            Log.Debug("Sent item and valuable values to late joiners.");
        }
        return sent;
    }

    /// <summary>
    /// Push each item's instance name to one joiner through the PUN manager (host only).
    /// </summary>
    /// <returns>The number of items updated.</returns>
    internal static int SendItemNamesTo(Player target)
    {
        if (!PunGate.Ready || target == null || !PhotonNetwork.IsMasterClient)
        {
            return 0;
        }

        // Names go through the PUN manager's view, with the item's ViewID as an argument, not
        // through each item's own view.
        PunManager manager = PunManager.instance;
        if (manager == null)
        {
            return 0;
        }
        PhotonView managerPv = manager.GetComponent<PhotonView>();
        if (managerPv == null || managerPv.ViewID == 0)
        {
            return 0;
        }

        ItemAttributes[] items;
        try
        {
            items = UnityEngine.Object.FindObjectsOfType<ItemAttributes>(true);
        }
        catch (Exception e)
        {
            Log.Debug("Could not enumerate items for name sync: " + e);
            return 0;
        }

        int sent = 0;
        foreach (ItemAttributes item in items)
        {
            if (item == null) continue;

            string instanceName = Reflect.Get<string>(InstanceNameField, item);
            // Items without an instance name are skipped.
            if (string.IsNullOrEmpty(instanceName)) continue;

            PhotonView pv = item.GetComponent<PhotonView>();
            if (pv == null || pv.ViewID == 0) continue;

            // Each send has its own try, so one failed item does not stop the rest.
            try
            {
                managerPv.RPC("SetItemNameRPC", target, new object[] { instanceName, pv.ViewID });
                sent++;
            }
            catch (Exception e)
            {
                Log.Debug("Could not send the item name for " + item.name + ": " + e);
            }
        }

        if (sent > 0)
        {
            Log.Debug("Sent item identities, battery levels and inventory placement to late joiners.");
        }
        return sent;
    }

    /// <summary>
    /// Tells a joiner which items the *other* players hold, with their state and inventory
    /// spot (host only).
    /// </summary>
    /// <returns>The number of items updated.</returns>
    internal static int SendEquippedItemsTo(Player target)
    {
        if (!PunGate.Ready || target == null || !PhotonNetwork.IsMasterClient)
        {
            return 0;
        }

        ItemEquippable[] equippables;
        try
        {
            equippables = UnityEngine.Object.FindObjectsOfType<ItemEquippable>(true);
        }
        catch (Exception e)
        {
            Log.Debug("Could not enumerate equippable items: " + e);
            return 0;
        }

        // Skip the joiner's own equipped items.
        PlayerAvatar joinerAvatar = null;
        try
        {
            // A failed lookup is swallowed; joinerViewId stays -1, which no owner view matches, so
            // no owner's items are filtered out.
            joinerAvatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(target);
        }
        catch (Exception) { }
        int joinerViewId = joinerAvatar != null && joinerAvatar.photonView != null
            ? joinerAvatar.photonView.ViewID : -1;

        int sent = 0;
        foreach (ItemEquippable item in equippables)
        {
            if (item == null) continue;
            PlayerAvatar owner = item.GetOwnerPlayerAvatar();
            if (owner == null || owner.photonView == null || owner.photonView.ViewID == joinerViewId)
            {
                continue;
            }

            // If the state field was not found, the null-conditional yields null and the item is
            // skipped, as are Idle items.
            if (!(ItemStateField?.GetValue(item) is ItemEquippable.ItemState state) || state == ItemEquippable.ItemState.Idle)
            {
                continue;
            }

            // An owner ID of -1, which is also the fallback passed in, skips the item.
            int ownerId = Reflect.Get<int>(ItemOwnerField, item, -1);
            if (ownerId == -1)
            {
                continue;
            }
            // The spot index is sent as read, including -1.
            int spotIndex = Reflect.Get<int>(ItemSpotIndexField, item, -1);

            PhotonView pv = item.GetComponent<PhotonView>();
            if (pv == null || pv.ViewID == 0)
            {
                continue;
            }
            try
            {
                // The state enum is sent as an int, followed by the spot index and the owner ID.
                pv.RPC("RPC_UpdateItemState", target, (int)state, spotIndex, ownerId);
                sent++;
            }
            catch (Exception e)
            {
                Log.Debug("Could not send item state for " + item.name + ": " + e);
            }
        }

        if (sent > 0)
        {
            Log.Debug("Sent equipped-item state to late joiners.");
        }
        return sent;
    }

    /// <summary>
    /// Replays each battery's charge to a joiner as a change: off, then the bar level, then
    /// its real on-flag. Host only.
    /// </summary>
    /// <returns>The number of batteries updated.</returns>
    internal static int SendBatteryStateTo(Player target)
    {
        if (!PunGate.Ready || target == null || !PhotonNetwork.IsMasterClient)
        {
            return 0;
        }

        int sent = 0;
        ItemBattery[] batteries;
        try
        {
            batteries = UnityEngine.Object.FindObjectsOfType<ItemBattery>(true);
        }
        catch (Exception e)
        {
            Log.Debug("Could not enumerate batteries: " + e);
            return 0;
        }

        foreach (ItemBattery battery in batteries)
        {
            if (battery == null) continue;

            PhotonView pv = battery.GetComponent<PhotonView>();
            // Only the first ItemBattery on the view's object is replayed, so a view shared by
            // several batteries gets one set of RPCs.
            if (pv == null || pv.ViewID == 0 || pv.GetComponent<ItemBattery>() != battery)
            {
                continue;
            }

            try
            {
                // Both values are read before any RPC is sent, so all three calls use one
                // snapshot.
                int bar = CurrentBarLevel(battery);
                bool active = battery.batteryActive;
                // Forcing the battery off first makes the final toggle a change on the joiner
                // whenever the real flag is true.
                pv.RPC("BatteryToggleRPC", target, false);
                pv.RPC("BatteryFullPercentChangeRPC", target, bar, false);
                pv.RPC("BatteryToggleRPC", target, active);
                sent++;
            }
            catch (Exception e)
            {
                Log.Debug("Battery sync failed for " + battery.name + ": " + e);
            }
        }

        if (sent > 0)
        {
            Log.Debug("Sent battery charge states to late joiners.");
        }
        return sent;
    }

    /// <summary>
    /// The charge in bars; estimated from the percentage when the stored bar count is
    /// missing or out of range.
    /// </summary>
    private static int CurrentBarLevel(ItemBattery battery)
    {
        // At least 1 bar, so the division below never divides by zero.
        int bars = Mathf.Max(1, battery.batteryBars);
        int bar = Reflect.Get<int>(BatteryLifeIntField, battery);
        // Example with 4 bars: a stored 0 with batteryLife 60 is recomputed as 60 / 25 = 2.4,
        // rounded to 2; a stored 7 is also recomputed.
        if (bar < 0 || bar > bars || (bar == 0 && battery.batteryLife > 0f))
        {
            bar = Mathf.RoundToInt(battery.batteryLife / (100f / bars));
        }
        // Guards estimates above the bar count: batteryLife 130 with 4 bars gives 5, clamped to 4.
        return Mathf.Clamp(bar, 0, bars);
    }
}
