// Stand-in for the game's StaticGrabObject (not its real code): a fixed object players grab, and its grabbers.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class StaticGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    public void Update()
    {
        foreach (PhysGrabber grabber in playerGrabbing) _ = grabber.physGrabPoint.position - transform.position;
    }

    [PunRPC]
    public void GrabStartedRPC(int playerPhotonID)
    {
        Calls.Add("StaticGrabObject.GrabStartedRPC");
        PhysGrabber grabber = PhotonView.Find(playerPhotonID).GetComponent<PhysGrabber>();
        if (!playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
    }

    [PunRPC]
    public void GrabEndedRPC(int playerPhotonID)
    {
        Calls.Add("StaticGrabObject.GrabEndedRPC");
        playerGrabbing.Remove(PhotonView.Find(playerPhotonID).GetComponent<PhysGrabber>());
    }

    [PunRPC]
    public void DestroyPhysGrabObjectRPC(PhotonMessageInfo _info = default)
    {
        Calls.Add("StaticGrabObject.DestroyPhysGrabObjectRPC");
        Destroy(gameObject);
    }
}
