using HarmonyLib;
using UnityEngine;
using RepoLateJoin.Core;

namespace RepoLateJoin.Patches;

// Quick Grab puts things onto HUD slots. Inventory builds its slot list in
// Start, before Quick Grab's network objects exist, and a player who joined
// late never receives the connect pass that rebuilds it. Put the joined
// level's slots back in here.
[HarmonyPatch(typeof(RunManager), nameof(RunManager.UpdateLevel))]
internal static class InventorySlotPatch
{
    /// <summary>
    /// Runs after every level update, so each newly joined level gets its slots filled.
    /// </summary>
    private static void Postfix() => Register();

    /// <summary>
    /// Internal so the same pass can also be started from elsewhere than the level update.
    /// </summary>
    internal static void Register()
    {
        if (!ModConfig.On)
        {
            return;
        }

        try
        {
            var inventory = Inventory.instance;
            // Only while the HUD inventory exists and its list still has
            // empty slots to fill.
            if (inventory == null || !inventory.GetAllSpots().Exists(s => s == null))
            {
                return;
            }
            // Menu and arena levels are skipped.
            if (SemiFunc.MenuLevel() || SemiFunc.RunIsArena())
            {
                return;
            }

            int registered = 0;
            // The true argument includes inactive slots, which a hidden HUD may still hold.
            foreach (var spot in Object.FindObjectsOfType<InventorySpot>(true))
            {
                // A filled index is never overwritten, so repeated runs add nothing twice.
                if (inventory.GetSpotByIndex(spot.inventorySpotIndex) != null)
                {
                    continue;
                }
                inventory.InventorySpotAddAtIndex(spot, spot.inventorySpotIndex);
                registered++;
            }
            if (registered > 0)
            {
                Log.Debug($"Registered {registered} inventory slot(s) the join skipped.");
            }
        }
        catch (System.Exception e)
        {
            // Errors are only logged, so a failure here cannot break the level update this runs
            // after.
            Log.Debug("Could not register inventory slots: " + e);
        }
    }
}

// The voice's AudioSource can come back as null on a client. The game
// toggles the mixer unguarded; skip that pass while there is no source.
[HarmonyPatch(typeof(PlayerVoiceChat), nameof(PlayerVoiceChat.ToggleMixer))]
internal static class VoiceMixerGuardPatch
{
    /// <summary>
    /// Returning false skips the game's mixer toggle for that call only; it runs again once a
    /// source exists.
    /// </summary>
    private static bool Prefix(AudioSource ___audioSource)
        => ___audioSource != null;
}

// Start runs after the avatar has claimed this voice, but the first mixer
// pass can run before Start. Redo the pass once Start has run; a voice
// that never claimed is left untouched, as before.
[HarmonyPatch(typeof(PlayerVoiceChat), "Start")]
internal static class VoiceStartPatch
{
    private static void Postfix(PlayerVoiceChat __instance, PlayerAvatar ___playerAvatar)
    {
        try
        {
            // The menu level is skipped.
            if (___playerAvatar == null || SemiFunc.MenuLevel())
            {
                return;
            }
            __instance.ToggleMixer(false, false);
            Log.Debug($"Linked {___playerAvatar.name}'s voice that was claimed before it started.");
        }
        catch (System.Exception e)
        {
            Log.Debug("Could not link an early voice: " + e);
        }
    }
}

// The game's Start and Setup coroutines fetch the avatar's Steam id in a
// loop that never gives up. Give a player whose id is not there yet ten
// seconds, then carry on with what they have.
[HarmonyPatch]
internal static class SteamIdWaitPatch
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        // A method that cannot be found is dropped from the list, so the other targets are still
        // patched.
        foreach (var m in new System.Reflection.MethodBase[] {
            Core.Reflect.Method(typeof(PlayerAvatar), "LateStart"),
            Core.Reflect.Method(typeof(PhysGrabber), "LateStart"),
            Core.Reflect.Method(typeof(PlayerTumble), "Setup"),
            Core.Reflect.Method(typeof(PlayerDeathHead), "Setup") })
        {
            if (m != null)
            {
                yield return m;
            }
        }
    }

    /// <summary>
    /// Replaces the returned coroutine with one that waits first; the original body does not start
    /// until the wait ends.
    /// </summary>
    private static void Postfix(object __instance, ref System.Collections.IEnumerator __result)
    {
        System.Func<PlayerAvatar> owner;
        if (__instance is PlayerAvatar avatar)
        {
            owner = () => avatar;
        }
        else if (__instance is PhysGrabber)
        {
            // The field is read on every poll, because the grabber's avatar may be assigned after
            // this point.
            owner = () => Core.Reflect.Get<PlayerAvatar>(GrabberAvatarField, __instance, null);
        }
        else if (__instance is PlayerTumble tumble)
        {
            // The tumble and death-head setups are only delayed on the host; on clients their
            // coroutine is left unchanged.
            if (!SemiFunc.IsMasterClient())
            {
                return;
            }
            owner = () => tumble.playerAvatar;
        }
        else if (__instance is PlayerDeathHead head)
        {
            if (!SemiFunc.IsMasterClient())
            {
                return;
            }
            owner = () => head.playerAvatar;
        }
        else
        {
            return;
        }
        __result = AfterSteamId(owner, __result);
    }

    private static readonly System.Reflection.FieldInfo GrabberAvatarField =
        Core.Reflect.Field(typeof(PhysGrabber), "playerAvatar");

    private static System.Collections.IEnumerator AfterSteamId(
        System.Func<PlayerAvatar> owner, System.Collections.IEnumerator original)
    {
        // Polls every 0.2 s for up to 10 s, so at most about 50 checks. After that the original
        // runs whether or not an id arrived.
        float until = Time.time + 10f;
        while (Time.time < until && string.IsNullOrEmpty(Read(owner)))
        {
            yield return new WaitForSeconds(0.2f);
        }
        while (original.MoveNext())
        {
            yield return original.Current;
        }
    }

    private static string Read(System.Func<PlayerAvatar> owner)
    {
        try
        {
            var avatar = owner();
            // A missing avatar or a failing lookup counts as no id yet, so the wait carries on
            // instead of throwing inside the coroutine.
            return avatar != null ? SemiFunc.PlayerGetSteamID(avatar) : null;
        }
        catch
        {
            return null;
        }
    }
}
