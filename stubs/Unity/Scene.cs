// Stand-in for Unity's UnityEngine.SceneManagement (not the real engine): the active scene and a kept object's scene.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public Scene(string name, int buildIndex) { this.name = name; this.buildIndex = buildIndex; }
        public string name { get; }
        public int buildIndex { get; }
    }

    public static class SceneManager
    {
        // Stand-in only: tests set the active scene's name and build index.
        public static string ActiveSceneName = "Main";
        public static int ActiveBuildIndex = 1;

        public static Scene GetActiveScene() => new Scene(ActiveSceneName, ActiveBuildIndex);
    }
}
