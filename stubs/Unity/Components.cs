// Stand-in for Unity's UnityEngine (not the real engine): Camera and AudioSource.
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera");
    }

    public class AudioSource : Behaviour { }
}
