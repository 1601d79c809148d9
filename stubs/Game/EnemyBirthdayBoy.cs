// Stand-in for the game's EnemyBirthdayBoy (not its real code): the enemy's balloons, keyed by spot.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class EnemyBirthdayBoy : MonoBehaviour
{
    public Dictionary<Vector3, GameObject> balloons = new Dictionary<Vector3, GameObject>();
    public List<int> balloonPlacements = new List<int>();

    [PunRPC]
    public void SpawnBalloonRPC(Vector3 _keyPos, Vector3 _position, Vector3 _scale, float _speed)
    {
        Calls.Add("EnemyBirthdayBoy.SpawnBalloonRPC");
        var balloon = new GameObject("Balloon").AddComponent<BirthdayBoyBalloon>();
        balloon.moveTransform = balloon.transform;
        balloon.transform.position = _position;
        balloon.transform.localScale = _scale;
        balloon.randomSpeed = _speed;
        balloons[_keyPos] = balloon.gameObject;
    }

    [PunRPC]
    public void RemoveBalloonRPC(Vector3 _position)
    {
        Calls.Add("EnemyBirthdayBoy.RemoveBalloonRPC");
        GameObject balloon = balloons[_position];
        balloons.Remove(_position);
        Destroy(balloon);
    }

    [PunRPC]
    public void SyncBalloonPlacementsRPC(int[] _placements) => balloonPlacements = new List<int>(_placements);
}
