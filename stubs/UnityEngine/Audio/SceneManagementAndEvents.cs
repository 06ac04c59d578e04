// Stand-in for Unity's UnityEngine.SceneManagement and UnityEngine.Events (not the real engine): src/ only has
// `using` lines for these namespaces, so each holds just its smallest real type.
namespace UnityEngine.SceneManagement
{
    public struct Scene { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
