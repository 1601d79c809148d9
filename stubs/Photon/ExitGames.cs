// Stand-in for Photon's ExitGames.Client.Photon library (not the real one): Hashtable, EventData, SendOptions, SupportClass.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ExitGames.Client.Photon
{
    // A missing key reads as null, as Photon's table does.
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => key != null && TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }

    public class EventData
    {
        public byte Code { get; set; }
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }

    public static class SupportClass
    {
        // The type's methods (any visibility, static or not) carrying the attribute; all of them when it is null.
        public static List<MethodInfo> GetMethods(Type type, Type attribute)
        {
            var methods = new List<MethodInfo>();
            if (type == null) return methods;
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                if (attribute == null || method.IsDefined(attribute, false)) methods.Add(method);
            return methods;
        }
    }
}
