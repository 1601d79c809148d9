// Stand-in for Unity's UnityEngine (not the real engine): Rigidbody, which only keeps its motion state.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
    }
}
