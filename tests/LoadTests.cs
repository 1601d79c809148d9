/*
 * Checks that the plugin loaded as a whole. It verifies that every class in the two patch
 * namespaces carrying a HarmonyPatch attribute has at least one patch applied under the plugin's
 * Harmony id. It also checks that no log line reports an unapplied patch or a missing game member,
 * and that the load message was written during loading. The remaining tests cover the warning
 * about superseded mods and Reflect.Method's lookup by parameter types.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Xunit;

namespace RepoLateJoin.Tests;

public class LoadTests : PluginTest
{
    [Fact]
    public void EveryPatchGroupIsAppliedAndNoMemberIsMissing()
    {
        // Running every static constructor forces members resolved in static initialisers to be
        // looked up now, so any missing-member warning appears in the log before the check below.
        foreach (Type type in typeof(Plugin).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);

        var log = ManualLogSource.Lines;
        Assert.DoesNotContain(log, l => l.Contains("could not be applied") || l.Contains("is missing on this game version"));
        Assert.Contains(log.Take(LoadLogEnd), l => l.Contains("RepoLateJoin 2.8.0 loaded. Late join on"));

        var groups = typeof(Plugin).Assembly.GetTypes()
            .Where(t => (t.Namespace == "RepoLateJoin.Patches" || t.Namespace == "RepoLateJoin.Patches.Late")
                        && t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0)
            .ToList();
        // Gathers the declaring type of every prefix, postfix, finalizer and transpiler owned by
        // the plugin's GUID, across all methods Harmony has patched.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Finalizers).Concat(p.Transpilers))
            .Where(p => p.owner == RepoLateJoin.Plugin.Guid)
            .Select(p => p.PatchMethod.DeclaringType)
            .ToHashSet();
        // A lower bound on the number of groups keeps the next check from passing on an empty list
        // if the namespace filter stopped matching.
        Assert.True(groups.Count > 60);
        Assert.Empty(groups.Where(g => !applied.Contains(g)).Select(g => g.Name));
    }

    [Fact]
    public void SupersededModsAreNamedOnce()
    {
        string[] guids = { "alder.latejoin", "com.tamsin.anti_Item_teleport" };
        // Registering the two GUIDs with null info makes them look installed; finally removes them
        // so the chainloader's list is the same for later tests.
        foreach (string guid in guids) Chainloader.PluginInfos[guid] = null;
        try { typeof(Plugin).GetMethod("WarnAboutSupersededMods", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Plugin, null); }
        finally { foreach (string guid in guids) Chainloader.PluginInfos.Remove(guid); }
        // Both mods must appear in a single warning line, and nothing else is logged.
        Assert.Equal(new[] { "[Warning:RepoLateJoin] RepoLateJoin already contains the features of: LateJoin (Alder Labs), " +
                             "AntiItemTeleport (tamsin). Remove them - running both leaves two mods fighting over the same lobby state." },
                     Logged);
    }

    [Fact]
    public void OverloadsWithTheSameCountAreLookedUpApart()
    {
        // Both Abs overloads take one parameter, so only the parameter types tell them apart: int
        // gives an int-returning method, double a double-returning one.
        Assert.Equal(typeof(int), Core.Reflect.Method(typeof(Math), "Abs", new[] { typeof(int) }).ReturnType);
        Assert.Equal(typeof(double), Core.Reflect.Method(typeof(Math), "Abs", new[] { typeof(double) }).ReturnType);
    }
}
