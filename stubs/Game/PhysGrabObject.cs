// Stand-in for the game's PhysGrabObject (not its real code): a grabbable physics object, its grabbers and teleport.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public PhotonView photonView;
    public Rigidbody rb;
    public bool dead;
    public bool spawned;
    public bool isMelee;
    public Vector3 centerPoint;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        rb = GetComponent<Rigidbody>();
    }

    private void Start() => rb = GetComponent<Rigidbody>();

    public void Update() => centerPoint = transform.position;

    public void PhysicsGrabbingManipulation()
    {
        Calls.Add("PhysGrabObject.PhysicsGrabbingManipulation");
        foreach (PhysGrabber grabber in playerGrabbing) _ = grabber.playerAvatar.transform.position;
    }

    public void OverrideDeactivateReset() => Calls.Add("PhysGrabObject.OverrideDeactivateReset");

    public void Teleport(Vector3 _position, Quaternion _rotation)
    {
        SetPositionRPC(_position, _rotation);
        if (SemiFunc.IsMultiplayer() && photonView != null)
            photonView.RPC("SetPositionRPC", RpcTarget.Others, _position, _rotation);
    }

    [PunRPC]
    public void SetPositionRPC(Vector3 _position, Quaternion _rotation, PhotonMessageInfo _info = default)
    {
        Calls.Add("PhysGrabObject.SetPositionRPC");
        transform.position = _position;
        transform.rotation = _rotation;
        centerPoint = _position;
    }

    [PunRPC]
    public void DestroyPhysGrabObjectRPC(PhotonMessageInfo _info = default)
    {
        Calls.Add("PhysGrabObject.DestroyPhysGrabObjectRPC");
        Destroy(gameObject);
    }
}
