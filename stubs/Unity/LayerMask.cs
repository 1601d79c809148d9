// Stand-in for Unity's UnityEngine (not the real engine): LayerMask, with fixed numbers for the layer names in use.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table, while Unity reads them from the project's layer
        /// settings.
        /// </summary>
        private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            ["Default"] = 0,
            ["TransparentFX"] = 1,
            ["Ignore Raycast"] = 2,
            ["Water"] = 4,
            ["UI"] = 5,
            ["Player"] = 8,
            ["PhysGrabObject"] = 9,
            ["PhysGrabObjectCart"] = 10,
            ["PhysGrabObjectHinge"] = 11,
            ["StaticGrabObject"] = 12,
            ["Enemy"] = 13,
            ["Triggers"] = 14,
            ["RoomVolume"] = 15,
        };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

        public static int NameToLayer(string layerName) =>
            layerName != null && Layers.TryGetValue(layerName, out int layer) ? layer : -1;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
