// Stand-in for the game's ValuableObject (not its real code): a valuable, its value and whether it was discovered.
using Photon.Pun;
using UnityEngine;

public class ValuableObject : MonoBehaviour
{
    public bool discovered;
    public float dollarValueCurrent;
    public bool dollarValueSet;

    [PunRPC]
    public void DiscoverRPC() => discovered = true;

    [PunRPC]
    public void DollarValueSetRPC(float _value)
    {
        dollarValueCurrent = _value;
        dollarValueSet = true;
    }

    [PunRPC]
    public void AddToDollarHaulListRPC()
    {
        if (!RoundDirector.instance.dollarHaulList.Contains(gameObject)) RoundDirector.instance.dollarHaulList.Add(gameObject);
    }
}
