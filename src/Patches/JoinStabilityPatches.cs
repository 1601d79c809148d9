using HarmonyLib;
using UnityEngine;
using RepoLateJoin.Client;
using RepoLateJoin.Core;

namespace RepoLateJoin.Patches;

// The Truck Screen keeps the text state its round was playing; when an
// update is read with no page open, the page index is -1 and indexing the
// page list throws. Drop the update instead.
[HarmonyPatch(typeof(TruckScreenText), nameof(TruckScreenText.NextLineRPC))]
internal static class TruckScreenLinePatch
{
    private static readonly System.Reflection.FieldInfo PageField =
        Core.Reflect.Field(typeof(TruckScreenText), "currentPageIndex");

    private static bool Prefix(TruckScreenText __instance, int index, int _currentLineIndex)
    {
        // If the field cannot be read this falls back to -1, so the update is dropped.
        int page = Core.Reflect.Get(PageField, __instance, -1);
        // All three indices must be in range: page, line, and entry within that line.
        if (page >= 0 && page < __instance.pages.Count)
        {
            var lines = __instance.pages[page].textLines;
            if (_currentLineIndex >= 0 && _currentLineIndex < lines.Count)
            {
                if (index >= 0 && index < lines[_currentLineIndex].textLines.Count)
                {
                    return true;
                }
            }
        }
        Log.Debug($"Skipped truck screen line {_currentLineIndex}/{index} " +
            $"not on our page {page}.");
        // Returning false skips the game's RPC.
        return false;
    }
}

// A late join asked to remove or spawn balloons the way they are already
// arranged. Removal only takes a key that is still there; spawning does
// nothing when that key is already spawned.
[HarmonyPatch(typeof(EnemyBirthdayBoy), nameof(EnemyBirthdayBoy.RemoveBalloonRPC))]
internal static class BalloonRemovePatch
{
    private static bool Prefix(EnemyBirthdayBoy __instance, Vector3 _position)
        => __instance.balloons.ContainsKey(_position);
}

// A key whose balloon is gone may be spawned again.
[HarmonyPatch(typeof(EnemyBirthdayBoy), nameof(EnemyBirthdayBoy.SpawnBalloonRPC))]
internal static class BalloonSpawnPatch
{
    /// <summary>
    /// The null check also catches a balloon that Unity has destroyed while its key is still in the
    /// dictionary.
    /// </summary>
    private static bool Prefix(EnemyBirthdayBoy __instance, Vector3 _keyPos)
        => !__instance.balloons.TryGetValue(_keyPos, out var balloon) || balloon == null;
}

// The first extraction point is started automatically once a player leaves
// the truck. A client that joined this level late leaves that to the host.
[HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck))]
internal static class ExtractionAutoPressPatch
{
    private static bool Prefix()
    {
        // The host, and any client that did not join this level late, keep the game's behaviour.
        if (!IntroSkip.LateJoined || Photon.Pun.PhotonNetwork.IsMasterClient)
        {
            return true;
        }
        Log.Debug("Left the first extraction point alone: we joined this level late.");
        return false;
    }
}

// Pairing level points are found by a physical search when the point
// starts, and a point can start before its neighbour is there. Once the
// level has generated, pair the neighbours up: near, facing each other,
// and in front of one another.
[HarmonyPatch(typeof(LevelPoint), "Start")]
internal static class LevelPointLinkPatch
{
    private static void Postfix(LevelPoint __instance)
    {
        if (!ModConfig.On || !__instance.ModuleConnect)
        {
            return;
        }
        // Only once the level has generated.
        if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
        {
            return;
        }
        __instance.StartCoroutine(Relink(__instance));
    }

    private static System.Collections.IEnumerator Relink(LevelPoint point)
    {
        // Let every other point finish its Start first.
        yield return null;
        // The point or the level may have been destroyed during the frame that was waited out.
        if (point == null || LevelGenerator.Instance == null)
        {
            yield break;
        }
        var here = point.transform;
        foreach (var other in LevelGenerator.Instance.LevelPathPoints)
        {
            // The Contains check keeps the same neighbour from being added twice.
            if (other == null || other == point || !other.ModuleConnect
                || point.ConnectedPoints.Contains(other))
            {
                continue;
            }
            var there = other.transform;
            // The points must be under 15 units apart and their forwards at least 0.8 opposed (dot
            // ≤ -0.8), about 37° or less from facing straight at each other.
            if (Vector3.Distance(here.position, there.position) >= 15f ||
                Vector3.Dot(there.forward, here.forward) > -0.8f)
            {
                continue;
            }
            // The other's forward must also point toward this point within that same cone.
            if (Vector3.Dot(there.forward, (here.position - there.position).normalized) > 0.8f)
            {
                // Only this point gets the link. The reverse link is added only if the other point
                // runs this pass itself.
                point.ConnectedPoints.Add(other);
            }
        }
    }
}

// An error in one of LightManager's activation passes only costs that
// pass its other lights, which should not bring down the join.
[HarmonyPatch]
internal static class LightManagerActivationPatch
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        var type = Core.Reflect.TypeByName("LightManager");
        foreach (var name in new[] { "HandleLightActivation", "HandleEmissionActivation" })
        {
            var method = Core.Reflect.Method(type, name);
            if (method != null)
            {
                yield return method;
            }
        }
    }

    private static System.Exception Finalizer(System.Exception __exception,
        System.Reflection.MethodBase __originalMethod)
    {
        if (__exception == null)
        {
            return null;
        }
        // With the mod off, the exception is rethrown unchanged.
        if (!ModConfig.On)
        {
            return __exception;
        }
        Log.Debug($"Suppressed a {__exception.GetType().Name} in " +
            $"LightManager.{__originalMethod?.Name ?? "?"} " +
            $"so the rest of the level's lights still turn on.");
        // Returning null swallows the exception.
        return null;
    }
}

// The revive item chases a player target that may have been destroyed
// since. Clear the target instead.
[HarmonyPatch]
internal static class ReviveItemTargetPatch
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ItemReviveItem), "Update");
        yield return AccessTools.Method(typeof(ItemReviveItem), "FixedUpdate");
    }

    private static void Prefix(ItemReviveItem __instance,
        ref PlayerAvatar ___playerTarget, ref bool ___hasTarget)
    {
        // Unity's null check is also true for a destroyed avatar. So this case means the target
        // still counts as set but the avatar is gone.
        if (!___hasTarget || ___playerTarget != null)
        {
            return;
        }
        // The field is set to a real null so later checks no longer see the destroyed object.
        ___playerTarget = null;
        ___hasTarget = false;
        // Only the host tells every client, so all of them drop the target too.
        if (SemiFunc.IsMultiplayer() && Photon.Pun.PhotonNetwork.IsMasterClient)
        {
            __instance.GetComponent<Photon.Pun.PhotonView>()?.RPC(
                "UpdatePlayerTargetRPC",
                Photon.Pun.RpcTarget.All, -1);
        }
    }
}

// When the spectate cleanup throws, finish it by destroying the camera
// pivot and the spectate camera, so the revive completes.
[HarmonyPatch(typeof(SpectateCamera), nameof(SpectateCamera.StopSpectate))]
internal static class SpectateStopPatch
{
    private static System.Exception Finalizer(SpectateCamera __instance, System.Exception __exception)
    {
        // Without an exception the finalizer changes nothing.
        if (__exception == null)
        {
            return null;
        }
        if (__instance != null)
        {
            if (__instance.normalTransformPivot != null)
            {
                Object.Destroy(__instance.normalTransformPivot.gameObject);
            }
            // Destroying the whole object ends spectating even though the rest of the cleanup did
            // not run.
            Object.Destroy(__instance.gameObject);
        }
        Log.Debug("Spectate camera cleanup threw (" + __exception.Message +
            "); finished it so the revive completes.");
        return null;
    }
}

// Static grab objects can still hold grabbers whose owner has gone; drop
// those before the update uses them.
[HarmonyPatch(typeof(StaticGrabObject), "Update")]
internal static class StaticGrabLeaverPatch
{
    private static void Prefix(StaticGrabObject __instance)
    {
        if (__instance.playerGrabbing.Count > 0)
        {
            // Removes in place. A grabber with no grab point counts as gone too.
            __instance.playerGrabbing.RemoveAll(p => p == null || p.physGrabPoint == null);
        }
    }
}

// Player-owned scripts are torn down with their avatar, and a last frame
// can still reach these methods on parts that are already gone. Each would
// throw per frame until that avatar leaves; swallow the null and missing
// reference errors there.
[HarmonyPatch]
internal static class TornDownPlayerPatch
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (var (type, name) in new[] {
            (typeof(PlayerEyes), "LookAtTransform"),
            (typeof(PlayerEyes), "ClosestPhysGrabPoint"),
            (typeof(PhysGrabBeam), "DrawCurve"),
            (typeof(PhysGrabber), "ObjectTurning"),
            (typeof(PhysGrabber), "OverrideDisableGrabLookAt"),
            (typeof(ItemUpgradePlayerTumbleWingsLogic), "FixedUpdate"),
            (typeof(SlowWalkerAttack), "SuckInListPlayerUpdate") })
        {
            var method = Core.Reflect.Method(type, name);
            if (method != null)
            {
                yield return method;
            }
        }
    }

    /// <summary>
    /// Only these two kinds are swallowed; any other exception still propagates.
    /// </summary>
    private static System.Exception Finalizer(System.Exception __exception)
        => __exception is System.NullReferenceException or MissingReferenceException
            ? null : __exception;
}
