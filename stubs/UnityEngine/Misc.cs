// Stand-in for UnityEvent, NavMesh (the floor is walkable everywhere) and Resources (what the stand-in
// level put under a path).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public abstract class UnityEventBase { }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        [NonSerialized] readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The height of the walkable floor.</summary>
        public static float FloorHeight = 0f;

        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            var onFloor = new Vector3(source.x, FloorHeight, source.z);
            float d = Mathf.Abs(source.y - FloorHeight);
            hit = new NavMeshHit { position = onFloor, distance = d, hit = d <= maxDistance };
            return hit.hit;
        }
    }
}

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> stock = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object => stock.TryGetValue(path, out var o) && o is T t && t ? t : null;

        /// <summary>What the stand-in level puts where Resources.Load finds it.</summary>
        public static void StandInPut(string path, Object obj) { if (obj) stock[path] = obj; else stock.Remove(path); }
    }
}
