// Stand-in for the game's SlowWalkerAttack (not its real code): an attack that pulls the players in its list.
using System.Collections.Generic;
using UnityEngine;

public class SlowWalkerAttack : MonoBehaviour
{
    public List<PlayerAvatar> suckInList = new List<PlayerAvatar>();

    public void SuckInListPlayerUpdate()
    {
        Calls.Add("SlowWalkerAttack.SuckInListPlayerUpdate");
        foreach (PlayerAvatar player in suckInList) _ = player.transform.position - transform.position;
    }
}
