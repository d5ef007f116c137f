// A plain stand-in for the engine's API, written from OrbitalManager.cs's calls: not the engine.
// Objects, components, the transform hierarchy, cloning and coroutines; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        bool _destroyed;

        public string name { get; set; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (a is null ? b._destroyed : b is null && a._destroyed);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        // A deep copy under parent, named with "(Clone)", keeping the original's local transform.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = (GameObject)(Object)original;
            return (T)(Object)source.Clone(source.name + "(Clone)", parent);
        }

        // A GameObject leaves its parent, a component leaves its GameObject.
        public static void Destroy(Object obj)
        {
            // The engine delays Destroy until after the current frame's Update loop and also
            // destroys the object's components and children. This stub marks only this object
            // destroyed, and does so at once; DestroyImmediate does the same.
            obj._destroyed = true;
            if (obj is GameObject go) go.transform.SetParent(null);
            else if (obj is Component c) c.gameObject.components.Remove(c);
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);
    }

    public enum PrimitiveType { Quad }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => _active;
        /// <summary>
        /// Here SetActive only sets a flag, while the engine's SetActive also runs OnEnable or
        /// OnDisable on the object's scripts.
        /// </summary>
        public void SetActive(bool value) { _active = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            Attach(c);
            return c;
        }

        void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // This object first, then its children depth first.
        public T GetComponentInChildren<T>()
        {
            // The engine's GetComponentInChildren() skips inactive objects, but this stub also
            // returns components found on inactive ones.
            T found = GetComponent<T>();
            foreach (Transform child in transform)
            {
                if (found != null) break;
                found = child.gameObject.GetComponentInChildren<T>();
            }
            return found;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            go.AddComponent<MeshCollider>();
            return go;
        }

        internal GameObject Clone(string cloneName, Transform parent)
        {
            var copy = new GameObject(cloneName) { _active = _active };
            foreach (var c in components.Skip(1)) copy.Attach(c.Clone());
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            copy.transform.SetParent(parent, false);
            foreach (Transform child in transform) child.gameObject.Clone(child.gameObject.name, copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // Field values are copied; a subclass copies what must not be shared between clones.
        internal virtual Component Clone() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        // Each running coroutine with the Time.time at which it is resumed.
        readonly List<KeyValuePair<IEnumerator, float>> _coroutines = new List<KeyValuePair<IEnumerator, float>>();

        // Runs the routine up to its first yield.
        public void StartCoroutine(IEnumerator routine) => Step(routine);

        public void StopAllCoroutines() => _coroutines.Clear();

        // Host side: the player loop calls this every frame after Update.
        public void ResumeCoroutines()
        {
            foreach (var c in _coroutines.ToList())
            {
                if (c.Value > Time.time || !_coroutines.Remove(c)) continue;
                Step(c.Key);
            }
        }

        void Step(IEnumerator routine)
        {
            if (!routine.MoveNext()) return;
            // Any yielded value other than WaitForSeconds waits one frame here, including an
            // IEnumerator, which the engine would first run to its end as a nested coroutine.
            float wait = routine.Current is WaitForSeconds w ? w.seconds : 0f;
            _coroutines.Add(new KeyValuePair<IEnumerator, float>(routine, Time.time + wait));
        }
    }

    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? local : Matrix4x4.Multiply(parent.localToWorldMatrix, local);
            }
        }

        public Vector3 position
        {
            get { return localToWorldMatrix.MultiplyPoint3x4(Vector3.zero); }
            set { localPosition = parent == null ? value : parent.localToWorldMatrix.inverse.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : parent.rotation.Inverse() * value; }
        }

        public Vector3 forward => rotation.Rotate(Vector3.forward);
        public Vector3 up => rotation.Rotate(Vector3.up);
        public Vector3 right => rotation.Rotate(Vector3.right);

        // The world position and rotation stay.
        public void SetParent(Transform p) => SetParent(p, true);

        internal void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?._children.Remove(this);
            parent = p;
            p?._children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        // A direct child by its name.
        public Transform Find(string n) => _children.FirstOrDefault(c => c.gameObject.name == n);

        // A snapshot, so that a loop may destroy the children it visits.
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteAlways : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }
}
