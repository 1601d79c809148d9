// Stand-in for the game's PhysGrabber (not its real code): a player's grabbing hands and grab point.
using System.Collections;
using Photon.Pun;
using UnityEngine;

public class PhysGrabber : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public Transform physGrabPoint;

    private void Awake() => photonView = GetComponent<PhotonView>();

    private void Start() => StartCoroutine(LateStart());

    public IEnumerator LateStart()
    {
        Calls.Add("PhysGrabber.LateStart");
        yield break;
    }

    public void ObjectTurning()
    {
        Calls.Add("PhysGrabber.ObjectTurning");
        _ = playerAvatar.transform.rotation;
    }

    public void OverrideDisableGrabLookAt()
    {
        Calls.Add("PhysGrabber.OverrideDisableGrabLookAt");
        _ = playerAvatar.transform.forward;
    }
}
