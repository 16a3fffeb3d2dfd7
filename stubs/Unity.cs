// Stand-in for the engine (Unity) and its IL2CPP interop: objects with a unique native pointer, game
// objects with their components, and a frame that calls each live behaviour's Update and moves time on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine {
    public class Object {
        static long lastPointer;
        internal static IntPtr NewPointer() => new(Interlocked.Increment(ref lastPointer));
        public IntPtr Pointer { get; }
        public string name { get; set; } = "";
        public Object() : this(NewPointer()) { }
        public Object(IntPtr pointer) => Pointer = pointer;

        // A copy of the original with a new component of each of its kinds.
        public static GameObject Instantiate(GameObject original, Transform parent) {
            var copy = new GameObject { name = original.name };
            foreach (var c in original.components)
                if (c is not Transform) copy.AddComponent(c.GetType());
            copy.transform.parent = parent;
            return copy;
        }
    }

    public class GameObject : Object {
        internal readonly List<Component> components = new();
        public Transform transform { get; }
        public GameObject() => transform = (Transform)AddComponent(typeof(Transform));
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(Type type) {
            var c = (Component)Activator.CreateInstance(type, NewPointer())!;
            c.gameObject = this;
            components.Add(c);
            return c;
        }
        public T GetComponent<T>() where T : Component => components.OfType<T>().First();
    }

    public class Component : Object {
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
    }

    public class Transform : Component {
        public Transform(IntPtr pointer) : base(pointer) { }
        public Transform? parent;
    }

    public class MonoBehaviour : Component {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly List<(MonoBehaviour behaviour, MethodInfo update)> live = new();

        public MonoBehaviour(IntPtr pointer) : base(pointer) {
            if (GetType().GetMethod("Update", Any, Type.EmptyTypes) is { } update) live.Add((this, update));
        }

        // One frame: every live behaviour's Update, then time moves on.
        internal static void RunFrame() {
            foreach (var (behaviour, update) in live.ToList()) update.Invoke(behaviour, null);
            Time.unscaledTime += 1f / 60f;
        }
    }

    public static class Time {
        public static float unscaledTime { get; internal set; }
    }

    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }
}

namespace Il2CppSystem.Collections.Generic {
    public class List<T> : System.Collections.Generic.List<T> { }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays {
    // Holds the namespace that the plugin imports; nothing in it is called.
    public class Il2CppReferenceArray<T> { }
}
