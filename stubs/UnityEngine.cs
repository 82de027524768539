// Stand-in for the Unity engine (namespaces UnityEngine, UnityEngine.Rendering,
// UnityEngine.AddressableAssets and UnityEngine.ResourceManagement.ResourceLocations): a plain object
// model with only the members that src/NemVivorsPlugin.cs and example/ call. It renders, simulates
// and streams nothing; assets are blank objects that carry a name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // Equals stays by reference; == and != also treat a destroyed object as null.
    public class Object
    {
        private string objectName;
        private bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => !IsNull(obj);
        private static bool IsNull(Object obj) => obj is null || obj.destroyed;

        // Copies a GameObject with its children and components, names the copy "<name>(Clone)" and
        // puts it under parent. The stand-in has no world positions, so worldPositionStays changes nothing.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject copy = ((GameObject)(Object)original).Copy();
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            return (T)(Object)copy;
        }

        // Takes effect at once, where the engine waits for the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        // A blank asset of type T: what AssetBundle and Addressables hand out in place of real art.
        internal static Object CreateBlank(Type type, string name)
        {
            Object asset = type == typeof(GameObject) ? new GameObject(name) : (Object)Activator.CreateInstance(type);
            asset.name = name;
            return asset;
        }

        // Runs an engine message such as Awake or Start, public or not, as the engine does.
        internal static void SendMessage(object target, string message)
        {
            target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }
#pragma warning restore CS0660, CS0661

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
        }

        public Transform transform { get; }

        // Runs the new component's Awake and Start, as the engine does before its first frame.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = Attach(new T());
            SendMessage(component, "Awake");
            SendMessage(component, "Start");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // The object's own components, then its children's, depth first in child order. Every
        // object of the stand-in is active, so includeInactive changes nothing.
        public T[] GetComponentsInChildren<T>(bool includeInactive) => CollectInChildren<T>().ToArray();

        private IEnumerable<T> CollectInChildren<T>()
        {
            IEnumerable<T> found = components.OfType<T>();
            for (int i = 0; i < transform.childCount; i++)
            {
                found = found.Concat(transform.GetChild(i).gameObject.CollectInChildren<T>());
            }
            return found;
        }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal void Detach(Component component) => components.Remove(component);

        internal GameObject Copy()
        {
            GameObject copy = new GameObject(name);
            foreach (Component component in components.Where(component => !(component is Transform)))
            {
                copy.Attach(component.Copy());
            }
            for (int i = 0; i < transform.childCount; i++)
            {
                transform.GetChild(i).gameObject.Copy().transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        // A destroyed GameObject leaves its parent.
        internal override void OnDestroyed() => transform.SetParent(null, false);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        // A component is named after its GameObject, as in the engine.
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal Component Copy() => (Component)MemberwiseClone();

        // A destroyed component leaves its GameObject.
        internal override void OnDestroyed() => gameObject.Detach(this);
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        // Objects at the root of the stand-in have no siblings to count.
        public int GetSiblingIndex() => parent is null ? 0 : parent.children.IndexOf(this);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        // Runs T's Awake, private or not, as the engine does.
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            T instance = new T();
            SendMessage(instance, "Awake");
            return instance;
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Mesh sharedMesh { get; set; }
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Shader : Object { }

    public class Mesh : Object { }

    public class Sprite : Object { }

    public class AnimationCurve { }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    // The placeholder for a bundle built with the engine's editor: plain text, one asset name a line.
    public class AssetBundle : Object
    {
        private readonly HashSet<string> assetNames;
        private readonly Dictionary<string, Object> loadedAssets = new Dictionary<string, Object>();

        private AssetBundle(IEnumerable<string> names)
        {
            assetNames = new HashSet<string>(names);
        }

        public static AssetBundle LoadFromStream(Stream stream)
        {
            using (StreamReader reader = new StreamReader(stream))
            {
                return new AssetBundle(reader.ReadToEnd().Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Length > 0));
            }
        }

        // For a listed name, one blank asset of type T named after the name's stem, the same object on
        // every call; for a name not listed, null.
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!assetNames.Contains(name)) return null;
            if (!loadedAssets.TryGetValue(name, out Object asset))
            {
                asset = CreateBlank(typeof(T), Path.GetFileNameWithoutExtension(name.Replace('\\', '/')));
                loadedAssets.Add(name, asset);
            }
            return asset as T;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
    }
}

namespace UnityEngine.AddressableAssets
{
    using System.Collections.Generic;

    public static class Addressables
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        // The game's asset under that key: here one blank T per key, named by the key, the same each call.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(string key) where T : Object
        {
            if (!assets.TryGetValue(key, out Object asset))
            {
                asset = Object.CreateBlank(typeof(T), key);
                assets.Add(key, asset);
            }
            return new AsyncOperationHandle<T>((T)asset);
        }
    }

    // The stand-in loads at once, so the handle already holds its result.
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        internal AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion() => result;
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    // Nothing here is called: the plug-in only has a using for this namespace, and a namespace
    // exists only with a type in it.
    internal static class NamespaceMarker { }
}
