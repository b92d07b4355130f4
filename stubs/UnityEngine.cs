// Stand-in for the Unity engine: only what the plugin and its host call.
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        // The engine calls Awake, Update and OnDestroy by name, whether they are public or not.
        public void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance |
                BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null);
        }
    }

    public static class Time
    {
        // The engine's clock in seconds; the host's frame loop advances it.
        public static float realtimeSinceStartup;
    }
}
