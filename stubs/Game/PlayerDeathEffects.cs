// Stand-in for the game's PlayerDeathEffects (not its real code): the colours of a player's death effect.
using UnityEngine;

public class PlayerDeathEffects : MonoBehaviour
{
    public Color[] colors;

    public GradientColorKey[] GetColors()
    {
        Calls.Add("PlayerDeathEffects.GetColors");
        return new[] { new GradientColorKey(colors[0], 0f), new GradientColorKey(colors[1], 1f) };
    }
}
