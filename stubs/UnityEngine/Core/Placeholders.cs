// Stand-in for the UnityEngine.SceneManagement and UnityEngine.Playables namespaces, which the code imports but does not use.
namespace UnityEngine.SceneManagement
{
    public class SceneManager
    {
    }
}

namespace UnityEngine.Playables
{
    public class PlayableDirector : Behaviour
    {
    }
}
