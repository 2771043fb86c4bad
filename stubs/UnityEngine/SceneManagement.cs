// Stand-in for the Unity engine (UnityEngine.SceneManagement): BoomOnline imports the namespace
// and calls nothing in it.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
