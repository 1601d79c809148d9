// Stand-in for the game's Level (not its real code): a level asset, known by its name.
public class Level : UnityEngine.Object
{
}
