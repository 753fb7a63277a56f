// Stand-in for UnityEngine.GameObject and Component: the scene's objects, their components
// (RequireComponent honoured), activation, lookup by name and the primitive shapes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool activeSelfValue = true;
        internal bool Destroying;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            Components.Add(transform);
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            transform.RefreshBehaviours();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                // Only the attribute's first type is read in this stub, while Unity also adds the
                // second and third types that a RequireComponent names.
                if (GetComponent(required.m_Type0) == null) AddComponent(required.m_Type0);
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.Live.Add(behaviour);
                behaviour.Refresh();
            }
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component component in Components)
            {
                if (type.IsInstanceOfType(component) && component != null) return component;
            }
            return null;
        }

        public T GetComponentInChildren<T>()
        {
            if (!activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.Children)
            {
                T found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject candidate in All)
            {
                if (candidate.name == name && candidate.activeInHierarchy) return candidate;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var created = new GameObject(type.ToString());
            // The mesh in this stub is a new Mesh with only the shape's name set, while Unity's
            // primitives use built-in meshes holding the shape's geometry.
            created.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            created.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // This stub adds a plain Collider for every shape, while Unity adds a box, sphere or
            // capsule collider to match the primitive.
            created.AddComponent<Collider>();
            return created;
        }

        internal override void DestroyNow()
        {
            if (this == null || Destroying) return;
            Destroying = true;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            for (int i = Components.Count - 1; i >= 0; i--) Components[i].DestroyNow();
            transform.SetParent(null, false);
            All.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        internal override void DestroyNow()
        {
            if (this is Transform && !gameObject.Destroying) throw new InvalidOperationException("A Transform is destroyed with its GameObject.");
            gameObject.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (this is MonoBehaviour behaviour) behaviour.Refresh();
            }
        }

        public bool isActiveAndEnabled => enabledValue && gameObject.activeInHierarchy;
    }
}
