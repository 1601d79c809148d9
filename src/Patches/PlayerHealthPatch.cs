using HarmonyLib;
using UnityEngine;
using RepoLateJoin.Core;

namespace RepoLateJoin.Patches;

// A health update can run before its avatar is known. A menu avatar's
// health is pointed at the local player; any other waits.
[HarmonyPatch(typeof(PlayerHealth), "Update")]
internal static class PlayerHealthUpdatePatch
{
    /// <summary>
    /// Returning false skips only this frame's update. Each later frame checks again.
    /// </summary>
    private static bool Prefix(PlayerHealth __instance, ref PlayerAvatar ___playerAvatar)
    {
        if (___playerAvatar != null)
        {
            return true;
        }
        if (!__instance.isMenuAvatar || PlayerAvatar.instance == null)
        {
            return false;
        }
        // Writes the game's private field through the ref, so later updates take the normal path.
        ___playerAvatar = PlayerAvatar.instance;
        return true;
    }
}

// The ambient and fog passes read the local player's avatar; skip them
// while there is none.
[HarmonyPatch]
internal static class AmbientLightAfterLeavePatch
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (var name in new[] { "AmbientLightLogic", "FogLogic" })
        {
            var method = Core.Reflect.Method(typeof(EnvironmentDirector), name);
            if (method != null)
            {
                yield return method;
            }
        }
    }

    /// <summary>
    /// Both the controller and its avatar must exist, or the game's pass is skipped.
    /// </summary>
    private static bool Prefix()
        => PlayerController.instance != null && PlayerController.instance.playerAvatarScript != null;
}

// Grab objects can still hold a grabber whose avatar has gone; drop those
// before the manipulation uses them.
[HarmonyPatch(typeof(PhysGrabObject), "PhysicsGrabbingManipulation")]
internal static class GrabberLeaverPatch
{
    private static void Prefix(PhysGrabObject __instance)
    {
        if (__instance.playerGrabbing.Count > 0)
        {
            // An entry counts as gone when the grabber itself or its avatar has been destroyed.
            __instance.playerGrabbing.RemoveAll(g => g == null || g.playerAvatar == null);
        }
    }
}

// The grabber component is where the game's own code looks, so hand the
// avatar's network link and avatar to it if they are missing.
[HarmonyPatch(typeof(PlayerAvatar), "Awake")]
internal static class GrabberViewPatch
{
    private static void Postfix(PlayerAvatar __instance)
    {
        // Only an avatar that has a PhysGrabber on the same object is touched.
        var grabber = __instance.GetComponent<PhysGrabber>();
        if (grabber == null)
        {
            return;
        }
        // Values the grabber already holds are never overwritten.
        if (grabber.photonView == null)
        {
            grabber.photonView = __instance.photonView;
        }
        if (grabber.playerAvatar == null)
        {
            grabber.playerAvatar = __instance;
        }
    }
}

// When the death colours cannot be read yet, use plain ones; they are
// cosmetic for the brief death effect.
[HarmonyPatch(typeof(PlayerDeathEffects), "GetColors")]
internal static class DeathColorsPatch
{
    private static System.Exception Finalizer(System.Exception __exception,
        ref GradientColorKey[] __result)
    {
        if (__exception == null)
        {
            return null;
        }
        // Two keys: white at the start of the gradient, gray at the end.
        __result = new[] { new GradientColorKey(Color.white, 0f),
                           new GradientColorKey(Color.gray, 1f) };
        Log.Debug($"Death effect colours were not there yet " +
            $"({__exception.GetType().Name}); used plain ones.");
        return null;
    }
}

// The attached mouth can outlive the enemy it belonged to and then throws
// each frame. Remove the mouth with its parts once its enemy is gone.
[HarmonyPatch(typeof(EnemySlowMouthAttached), "Update")]
internal static class SpewerMouthPatch
{
    private static readonly System.Reflection.FieldInfo EnemyField =
        Core.Reflect.Field(typeof(EnemySlowMouthAttached), "enemySlowMouth");

    private static System.Exception Finalizer(EnemySlowMouthAttached __instance,
        System.Exception __exception)
    {
        // Only null and missing-reference errors are handled; anything else is rethrown.
        if (__exception is not (System.NullReferenceException or MissingReferenceException))
        {
            return __exception;
        }
        // While the enemy still exists, the error is swallowed for this frame and the mouth is
        // kept.
        if (__instance == null ||
            Core.Reflect.Get<EnemySlowMouth>(EnemyField, __instance, null) != null)
        {
            return null;
        }
        // Each part is destroyed on its own, and a part already gone is skipped.
        foreach (var part in new[] { __instance.otherTopJawTransform,
                                     __instance.otherBotJawTransform,
                                     __instance.localParentTransform })
        {
            if (part != null)
            {
                Object.Destroy(part.gameObject);
            }
        }
        Object.Destroy(__instance.gameObject);
        Log.Debug("Removed a Spewer mouth left on a player after its enemy was gone.");
        return null;
    }
}

// The host only starts an extraction point that exists, is not locked and
// is still idle; other requests are ignored.
[HarmonyPatch]
internal static class ExtractionActivationPatch
{
    private static readonly System.Reflection.FieldInfo StateField =
        Core.Reflect.Field(typeof(ExtractionPoint), "currentState");

    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(RoundDirector), "RequestExtractionPointActivationRPC");
        yield return AccessTools.Method(typeof(RoundDirector), "ExtractionPointActivate");
    }

    private static bool Prefix(int photonViewID)
    {
        // Clients and single-player games keep the game's handling.
        if (!SemiFunc.IsMultiplayer() || !Photon.Pun.PhotonNetwork.IsMasterClient)
        {
            return true;
        }
        var view = Photon.Pun.PhotonView.Find(photonViewID);
        var point = view != null ? view.GetComponent<ExtractionPoint>() : null;
        // If the state field cannot be read, it counts as Idle, so only a missing or locked point
        // is refused.
        if (point != null && !point.isLocked &&
            Core.Reflect.Get(StateField, point, ExtractionPoint.State.Idle)
                == ExtractionPoint.State.Idle)
        {
            return true;
        }
        Log.Debug($"Ignored a request to start extraction point {photonViewID}: " +
            (point == null ? "no such point" : point.isLocked ? "locked" : "not ready") + ".");
        return false;
    }
}

// Unity warns about setting the velocity of a kinematic body and about box
// colliders with a negative scale or size, over and over; keep those two
// warnings out of the log.
[HarmonyPatch(typeof(BepInEx.Logging.UnityLogSource), "OnUnityLogMessageReceived")]
internal static class KinematicWarningPatch
{
    /// <summary>
    /// A null message passes. Matching is an exact, case-sensitive substring test. Returning false
    /// keeps the message out of the BepInEx log.
    /// </summary>
    private static bool Prefix(string message)
        => message == null
        || (message.IndexOf(
                "velocity of a kinematic body is not supported", System.StringComparison.Ordinal) < 0
            && message.IndexOf(
                "BoxCollider does not support negative scale or size", System.StringComparison.Ordinal) < 0);
}

// A player's name tag can end up missing. About once a second, give a tag
// to any other player that has been without one for a while.
[HarmonyPatch(typeof(PlayerNameChecker), "Update")]
internal static class PlayerNameTagPatch
{
    private static readonly System.Reflection.FieldInfo TagField =
        Core.Reflect.Field(typeof(PlayerAvatar), "worldSpaceUIPlayerName");
    private static readonly System.Reflection.FieldInfo LocalField =
        Core.Reflect.Field(typeof(PlayerAvatar), "isLocal");
    private static float _next;

    private static bool Prefix()
    {
        // With no main camera, the game's own name check is skipped too.
        if (Camera.main == null)
        {
            return false;
        }
        // Unscaled time keeps the once-a-second check running while time scale is zero or changed.
        if (Time.unscaledTime >= _next)
        {
            _next = Time.unscaledTime + 1f;
            try
            {
                GiveMissingTags();
            }
            catch (System.Exception e)
            {
                Log.Debug("Could not give a player their name tag: " + e);
            }
        }
        return true;
    }

    // How long a player has to be in the list without a tag before one is
    // given, so the game's own hand-off gets the chance to make it first.
    private const float Grace = 5f;

    private static readonly System.Collections.Generic.Dictionary<PlayerAvatar, float> MissingSince
        = new();

    private static void GiveMissingTags()
    {
        if (WorldSpaceUIParent.instance == null || GameDirector.instance == null
            || SemiFunc.MenuLevel())
        {
            return;
        }
        var seen = new System.Collections.Generic.HashSet<PlayerAvatar>();
        foreach (var player in GameDirector.instance.PlayerList)
        {
            // If the local flag cannot be read, every player counts as local and none is given a
            // tag.
            if (player == null || Core.Reflect.Get<bool>(LocalField, player, true)
                || Core.Reflect.Get<WorldSpaceUIPlayerName>(TagField, player, null) != null
                || string.IsNullOrEmpty(SemiFunc.PlayerGetName(player)))
            {
                continue;
            }
            seen.Add(player);
            // The first time a player is seen without a tag, that time is noted. A tag is given 5
            // s later if one is still missing.
            if (!MissingSince.TryGetValue(player, out var since))
            {
                MissingSince[player] = since = Time.unscaledTime;
            }
            if (Time.unscaledTime - since < Grace)
            {
                continue;
            }
            // The entry is kept until a later pass finds the tag, then removed below.
            WorldSpaceUIParent.instance.PlayerName(player);
            Log.Debug($"Gave {SemiFunc.PlayerGetName(player)} the name tag their start never made.");
        }
        // A player with a tag again, or one that is no longer here, restarts its
        // grace from scratch if it is ever missing again.
        foreach (var player in new System.Collections.Generic.List<PlayerAvatar>(MissingSince.Keys))
        {
            // The keys were copied into a list first, because removing from the dictionary while
            // enumerating its keys would throw.
            if (!seen.Contains(player))
            {
                MissingSince.Remove(player);
            }
        }
    }

    /// <summary>
    /// Only these two kinds are swallowed; other exceptions still propagate.
    /// </summary>
    private static System.Exception Finalizer(System.Exception __exception)
        => __exception is System.NullReferenceException or MissingReferenceException
            ? null : __exception;
}

// A late join can leave an Oogly in its ceiling phase with no level point,
// and its ceiling roam then reads that missing point. Treat no point as
// not in the start room; once a point is there the game's own logic takes
// over, as it always did.
[HarmonyPatch(typeof(EnemyOogly), "StateCeilingRoam")]
internal static class OoglyCeilingRoamPatch
{
    private static readonly System.Reflection.FieldInfo PointField =
        Core.Reflect.Field(typeof(EnemyOogly), "currentLevelPoint");
    private static readonly System.Reflection.FieldInfo StartRoomField =
        Core.Reflect.Field(typeof(LevelPoint), "inStartRoom");

    private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction>
        Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
        var code = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(instructions);
        // If either field cannot be found, the method is left unchanged.
        if (PointField == null || StartRoomField == null)
        {
            return code;
        }
        // Replace the game's `currentLevelPoint.inStartRoom` with a call that
        // also copes with no point.
        for (int i = 0; i + 1 < code.Count; i++)
        {
            // The Oogly is already on the stack for the first field load. The static call takes it
            // and pushes a bool, just as the two loads did, so the stack shape stays the same.
            if (code[i].LoadsField(PointField, false)
                && code[i + 1].LoadsField(StartRoomField, false))
            {
                code[i].opcode = System.Reflection.Emit.OpCodes.Call;
                code[i].operand = AccessTools.Method(
                    typeof(OoglyCeilingRoamPatch), nameof(InStartRoom));
                // After the removal, the loop moves on to the instruction that followed the pair.
                code.RemoveAt(i + 1);
            }
        }
        return code;
    }

    // False while the Oogly has no point.
    public static bool InStartRoom(EnemyOogly oogly)
    {
        var point = Core.Reflect.Get<LevelPoint>(PointField, oogly, null);
        // Reads the field again on each call, so a point that appears later is used at once.
        return point != null && Core.Reflect.Get(StartRoomField, point, false);
    }
}
