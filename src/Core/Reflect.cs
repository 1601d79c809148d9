using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace RepoLateJoin.Core;

/// <summary>
/// Reflection helpers for members of the game.
///
/// Every name is looked up once and remembered, including misses, so a member that is
/// missing on this game version costs nothing after its first lookup.
/// </summary>
internal static class Reflect
{
    private static readonly Dictionary<string, FieldInfo> FieldCache = new();
    private static readonly Dictionary<string, MethodInfo> MethodCache = new();

    internal static FieldInfo Field(Type type, string name)
    {
        if (type == null || string.IsNullOrEmpty(name)) return null;

        // The key joins the full type name and member name, so equal names on different types
        // never collide.
        var key = type.FullName + "::" + name;
        if (FieldCache.TryGetValue(key, out var cached)) return cached;

        FieldInfo field = null;
        try { field = AccessTools.Field(type, name); }
        catch (Exception e) { Log.Debug($"Field lookup failed for {key}: {e}"); }

        // A null is stored for a missing field, so a later call returns null from the cache
        // without another lookup.
        FieldCache[key] = field; // missing members are cached too, so they cost nothing twice
        if (field == null) Log.Debug($"Field {key} is missing on this game version.");
        return field;
    }

    internal static MethodInfo Method(Type type, string name, Type[] parameters = null)
    {
        if (type == null || string.IsNullOrEmpty(name)) return null;

        // A null parameter list counts as -1, keeping "any overload" apart from an explicit empty
        // list of 0 parameters.
        var count = parameters?.Length ?? -1;
        // The parameter types enter the key too, so two overloads with the same count keep
        // their own cache slots.
        var key = type.FullName + "::" + name + "/" + count
            + (parameters == null ? "" : "(" + string.Join(",", (IEnumerable<Type>)parameters) + ")");
        if (MethodCache.TryGetValue(key, out var cached)) return cached;

        MethodInfo method = null;
        try { method = AccessTools.Method(type, name, parameters); }
        catch (Exception e) { Log.Debug($"Method lookup failed for {key}: {e}"); }

        MethodCache[key] = method;
        if (method == null) Log.Debug($"Method {key} is missing on this game version.");
        return method;
    }

    internal static Type TypeByName(string name)
    {
        try { return AccessTools.TypeByName(name); }
        catch { return null; }
    }

    internal static T Get<T>(FieldInfo field, object instance, T fallback = default)
    {
        if (field == null) return fallback;
        // A value of another type, or null, yields the fallback rather than throwing.
        try { return field.GetValue(instance) is T value ? value : fallback; }
        catch { return fallback; }
    }

    internal static bool Set(FieldInfo field, object instance, object value)
    {
        if (field == null) return false;
        try { field.SetValue(instance, value); return true; }
        catch (Exception e) { Log.Debug($"Could not write {field.Name}: {e}"); return false; }
    }
}
