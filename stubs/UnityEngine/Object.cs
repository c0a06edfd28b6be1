// Stands in for the Unity engine: objects, GameObjects and their components, written from the project's calls.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Copies the original's GameObject with all its components and their values, and gives back the copy of the original.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            GameObject copy = new GameObject(source.name + "(Clone)", false);
            copy.SetActive(source.activeSelf);
            Object result = copy;
            foreach (Component component in source.components)
            {
                Component clone = (Component)component.MemberwiseClone();
                copy.Add(clone);
                if (component == (Object)original) result = clone;
            }
            return (T)result;
        }

        public static void Destroy(Object obj)
        {
            // Destroying a component, or anything but a GameObject, does nothing in this stub,
            // unlike Unity, which removes that component.
            if (obj is GameObject gameObject) gameObject.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool destroyed;

        public string name;
        public bool activeSelf { get; private set; } = true;
        public Transform transform => GetComponent<Transform>();

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            if (withTransform) Add(new Transform());
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value) => activeSelf = value;

        internal void Add(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) EngineLoop.Register(behaviour);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Vector3 eulerAngles { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);
    }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }
    }
}
