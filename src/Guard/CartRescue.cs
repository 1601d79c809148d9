/*
 * Moves carts and vehicles back to the truck when they sit in a death pit, and reports each move
 * through HostReports.Share. Tick is throttled to one pass every 0.25 s of unscaled time. Only
 * every 3 s does it rebuild the Watched list by searching the scene, so the costly searches run
 * less often than the pit tests. Each pass tests the watched objects with InDeathPit, which uses
 * IsPit and SolidAbove, and sends every hit to Rescue. Protects is a separate test on impact
 * detectors and does not touch the watch list.
 */
using System;
using System.Collections.Generic;
using RepoLateJoin.Core;
using UnityEngine;

namespace RepoLateJoin.Guard;

/// <summary>
/// Puts a cart or vehicle back into the truck when it is over a death pit.
/// </summary>
internal static class CartRescue
{
    /// <summary>
    /// Unscaled seconds between pit checks in Tick.
    /// </summary>
    private const float CheckEvery = 0.25f;
    /// <summary>
    /// Seconds between scene searches; a cart or vehicle spawned in between is not checked until
    /// the next rebuild.
    /// </summary>
    private const float ListEvery = 3f;
    /// <summary>
    /// Upward reach of the pit raycast, so a pit trigger up to 40 units above the object's centre
    /// can still count.
    /// </summary>
    private const float LookUp = 40f;

    /// <summary>
    /// Whether the impact detector belongs to a cart or a vehicle.
    /// </summary>
    internal static bool Protects(PhysGrabObjectImpactDetector impact)
    {
        // The vehicle test looks only on the detector's own game object, not on its parents or
        // children.
        return impact.isCart || impact.GetComponent<ItemVehicle>() != null;
    }

    /// <summary>
    /// Filled by each rebuild, so it can hold objects destroyed since then; Tick checks each for
    /// null before use.
    /// </summary>
    private static readonly List<PhysGrabObject> Watched = new List<PhysGrabObject>();
    /// <summary>
    /// Unscaled-time deadline for the next pit check.
    /// </summary>
    private static float _nextCheck;
    /// <summary>
    /// Unscaled-time deadline for the next list rebuild; 0 forces a rebuild at the next check.
    /// </summary>
    private static float _nextList;

    /// <summary>
    /// All four must hold, and shop levels are always excluded.
    /// </summary>
    internal static bool On => TeleportGuard.Active
        && ModConfig.RescueCarts.Value
        && TeleportGuard.CanMoveObjects
        && !SemiFunc.RunIsShop();

    /// <summary>
    /// Move the cart back to the truck and report it. Host only.
    /// </summary>
    internal static bool Rescue(PhysGrabObject obj)
    {
        // Gives up without a report when the object is gone or dead, or when MoveToTruck reports
        // failure.
        if (obj == null || obj.dead || !TeleportGuard.MoveToTruck(obj, 0f))
        {
            return false;
        }
        // The key is fixed, so every cart rescue shares one throttle: at most one line per second,
        // with skipped repeats counted in the tail.
        HostReports.Share("rescue-cart", "[Rescued] " + HostReports.NameOf(obj) + " -> truck");
        return true;
    }

    internal static void Tick()
    {
        if (Time.unscaledTime < _nextCheck)
        {
            return;
        }
        _nextCheck = Time.unscaledTime + CheckEvery;

        if (!On)
        {
            // Resetting both means that when On becomes true again, the list is rebuilt at the
            // first check instead of after up to 3 s.
            Watched.Clear();
            _nextList = 0f;
            return;
        }

        if (Time.unscaledTime >= _nextList)
        {
            _nextList = Time.unscaledTime + ListEvery;
            // Cleared before the searches so each object appears once per rebuild.
            Watched.Clear();
            foreach (PhysGrabCart cart in UnityEngine.Object.FindObjectsOfType<PhysGrabCart>())
            {
                Watch(cart);
            }
            foreach (ItemVehicle vehicle in UnityEngine.Object.FindObjectsOfType<ItemVehicle>())
            {
                Watch(vehicle);
            }
        }

        foreach (PhysGrabObject obj in Watched)
        {
            // Unspawned, dead or kinematic bodies, and ones without a rigidbody, are not tested.
            if (obj == null || obj.dead || !obj.spawned || obj.rb == null || obj.rb.isKinematic)
            {
                continue;
            }
            if (InDeathPit(obj))
            {
                Rescue(obj);
            }
        }
    }

    private static void Watch(Component part)
    {
        // Only a PhysGrabObject on the same game object as the cart or vehicle is watched; others
        // are ignored.
        PhysGrabObject obj = part.GetComponent<PhysGrabObject>();
        if (obj != null)
        {
            Watched.Add(obj);
        }
    }

    /// <summary>
    /// Inside a death pit's trigger, or below one with nothing solid between.
    /// </summary>
    private static bool InDeathPit(PhysGrabObject obj)
    {
        Vector3 at = obj.centerPoint;
        int mask = LayerMask.GetMask("Triggers");

        // First test: any pit trigger within 0.3 units of the centre counts at once.
        foreach (Collider hit in Physics.OverlapSphere(at, 0.3f, mask, QueryTriggerInteraction.Collide))
        {
            if (IsPit(hit))
            {
                return true;
            }
        }

        // Second test, upward: for example, a pit trigger 10 units up with a Default-layer floor 5
        // units up is rejected by SolidAbove.
        foreach (RaycastHit hit in Physics.RaycastAll(at, Vector3.up, LookUp, mask, QueryTriggerInteraction.Collide))
        {
            if (IsPit(hit.collider) && !SolidAbove(obj, at, hit.distance))
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsPit(Collider c)
    {
        // The HurtCollider may sit on the hit collider's object or any parent; only ones flagged
        // deathPit count.
        HurtCollider hurt = c.GetComponentInParent<HurtCollider>();
        return hurt != null && hurt.deathPit;
    }

    private static bool SolidAbove(PhysGrabObject self, Vector3 at, float distance)
    {
        int mask = LayerMask.GetMask("Default");
        foreach (RaycastHit hit in Physics.RaycastAll(at, Vector3.up, distance, mask, QueryTriggerInteraction.Ignore))
        {
            // The object's own colliders are ignored so its body does not count as a ceiling.
            if (!hit.collider.transform.IsChildOf(self.transform))
            {
                return true;
            }
        }
        return false;
    }
}
