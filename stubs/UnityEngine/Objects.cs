// Stand-in for the engine's object model: objects, game objects, components, the transform
// hierarchy, behaviours, time and the frame loop. Plain code that lets the plug-in and the
// game's stand-in run here; it is not the engine and renders nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed;
            bool bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static void Destroy(Object target)
        {
            if (target is null || target.destroyed)
            {
                return;
            }
            // Destruction is immediate here, while the engine defers it until after the current
            // Update loop; no OnDisable or OnDestroy is sent, and a Transform is silently skipped,
            // where the engine logs an error.
            if (target is GameObject go)
            {
                go.DestroyTree();
            }
            else if (target is Component c && !(c is Transform))
            {
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else if (!(target is Component))
            {
                target.destroyed = true;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                go.transform.root.gameObject.keptOnLoad = true;
            }
        }

        // A deep copy of the object's GameObject with its children and components; references
        // inside the copied hierarchy point at the copies, as the engine's do.
        public static T Instantiate<T>(T original) where T : Object
        {
            // No Awake or OnEnable reaches the copies here, while the engine awakens the
            // instantiated components of active objects.
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copies = new Dictionary<Object, Object>();
            GameObject copy = source.CloneTree(null, copies);
            copy.name = source.name + "(Clone)";
            foreach (Component component in copies.Values.OfType<Component>().Where(c => !(c is Transform)))
            {
                RemapReferences(component, copies);
            }
            return (T)copies[original];
        }

        private static void RemapReferences(Component component, Dictionary<Object, Object> copies)
        {
            for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only single Object fields and Object[] arrays are remapped; a List of
                    // references keeps pointing at the originals and, being shallow-copied, is
                    // shared by both copies, where the engine copies serialized lists.
                    object value = field.GetValue(component);
                    if (value is Object reference && copies.TryGetValue(reference, out Object mapped))
                    {
                        field.SetValue(component, mapped);
                    }
                    else if (value is Object[] array)
                    {
                        var mappedArray = (Object[])array.Clone();
                        for (int i = 0; i < array.Length; i++)
                        {
                            if (array[i] is Object element && copies.TryGetValue(element, out Object copied))
                            {
                                mappedArray[i] = copied;
                            }
                        }
                        field.SetValue(component, mappedArray);
                    }
                }
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        }

        // Components of active GameObjects only, as the engine finds them.
        public static Object[] FindObjectsOfType(Type type)
        {
            // Only components are searched, so asking for GameObject yields nothing here, while
            // the engine also returns active GameObjects.
            return GameObject.All.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components)
                .Where(type.IsInstanceOfType)
                .ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }
    }

    public class ScriptableObject : Object
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }

        public Type m_Type0;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;
        private bool active = true;

        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            All.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf => active;

        public bool activeInHierarchy =>
            active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Only the flag changes here; the engine also sends OnEnable or OnDisable to the
            // behaviours under this object.
            active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
            {
                if (GetComponent(required.m_Type0) == null)
                {
                    AddComponent(required.m_Type0);
                }
            }
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Awake runs only if the object is active now; for an inactive object the engine
            // defers Awake until activation, but nothing here sends it later, and OnEnable and
            // Start are never sent.
            if (activeInHierarchy)
            {
                EngineHost.Call(component, "Awake");
            }
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public Component GetComponent(Type type)
        {
            return components.FirstOrDefault(type.IsInstanceOfType);
        }

        public Component GetComponent(string type)
        {
            return components.FirstOrDefault(c => c.GetType().Name == type);
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return components.OfType<T>().ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
            {
                child.gameObject.CollectInChildren(found, includeInactive);
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null && (includeInactive || t.gameObject.activeInHierarchy))
                {
                    return found;
                }
            }
            return default;
        }

        internal GameObject CloneTree(Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, active = active };
            copies[this] = copy;
            copies[transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (Component component in components.Where(c => !(c is Transform)))
            {
                Component cloned = component.Clone();
                copy.Attach(cloned);
                copies[component] = cloned;
            }
            foreach (Transform child in transform.children.ToList())
            {
                child.gameObject.CloneTree(copy.transform, copies);
            }
            return copy;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToList())
            {
                child.gameObject.DestroyTree();
            }
            transform.SetParent(null, false);
            foreach (Component component in components)
            {
                component.destroyed = true;
            }
            All.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        // A component is named after its GameObject, as in the engine.
        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        internal virtual Component Clone()
        {
            // Copies every field, private and non-serialized ones included, where the engine's
            // Instantiate copies serialized fields only and leaves the rest at their initial
            // values.
            var copy = (Component)MemberwiseClone();
            copy.destroyed = false;
            return copy;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public Component GetComponent(string type)
        {
            return gameObject.GetComponent(type);
        }

        public T[] GetComponents<T>()
        {
            return gameObject.GetComponents<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            return gameObject.GetComponentInParent<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;

        public Transform root => parent == null ? this : parent.root;

        public int childCount => children.Count;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                if (t == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent == null ? inParent : parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parent == null ? point : parent.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }

        public static int frameCount { get; internal set; }
    }

    // What the engine does around the game's code: scene loads and frames. Called by whoever
    // plays the engine's part (the example, the tests).
    public static class EngineHost
    {
        // Every object that was not kept with DontDestroyOnLoad goes, as on a scene load.
        public static void LoadNewScene()
        {
            foreach (GameObject go in GameObject.All.Where(g => g.transform.parent == null && !g.keptOnLoad).ToList())
            {
                go.DestroyTree();
            }
        }

        // One frame: time advances, every enabled MonoBehaviour of an active GameObject gets
        // Update and then LateUpdate, then each enabled camera begins rendering.
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            // Unlike the engine's loop, this one sends no Start before the first Update and no
            // FixedUpdate, and runs no physics.
            foreach (string message in new[] { "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                {
                    if (behaviour != null && behaviour.isActiveAndEnabled)
                    {
                        Call(behaviour, message);
                    }
                }
            }
            foreach (Camera camera in Object.FindObjectsOfType<Camera>())
            {
                if (camera != null && camera.isActiveAndEnabled)
                {
                    Rendering.RenderPipelineManager.BeginCameraRendering(camera);
                }
            }
        }

        internal static void Call(Component component, string message)
        {
            for (Type type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(component, null);
                    return;
                }
            }
        }
    }
}
