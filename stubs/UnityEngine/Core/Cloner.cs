// Stand-in for Unity's serializer, as far as the game relies on it: serialized fields (public or [SerializeField])
// left null are filled on creation (empty strings, lists, arrays, [Serializable] instances, UnityEvents), and
// Instantiate clones a hierarchy with its serialized field values, references inside the clone pointing at the clone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly StandInAssembly = typeof(Object).Assembly;

        static bool IsBase(Type t) => t == null || t == typeof(object) || t == typeof(Object) || t == typeof(Component)
            || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(Transform);

        internal static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsDefined(typeof(NonSerializedAttribute), false)
            && (f.IsPublic || f.IsDefined(typeof(SerializeField), false))
            && !typeof(Delegate).IsAssignableFrom(f.FieldType);

        static bool IsSerializableClass(Type t) =>
            t.IsClass && !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Object).IsAssignableFrom(t)
            && !typeof(Delegate).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null && t != typeof(string);

        static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (var t = type; !IsBase(t); t = t.BaseType)
                foreach (var f in t.GetFields(Fields)) yield return f;
        }

        internal static void SetSerializedDefaults(object obj, int depth = 0)
        {
            // Filling stops after eight levels of nesting, shallower than Unity's serialization
            // depth limit of ten.
            if (obj == null || depth > 7) return;
            foreach (var f in AllFields(obj.GetType()))
            {
                if (!IsSerialized(f)) continue;
                var ft = f.FieldType;
                var value = f.GetValue(obj);
                if (value == null)
                {
                    if (ft == typeof(string)) value = "";
                    else if (ft.IsArray && ft.GetArrayRank() == 1) value = Array.CreateInstance(ft.GetElementType(), 0);
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) value = Activator.CreateInstance(ft);
                    else if (typeof(UnityEventBase).IsAssignableFrom(ft) && !ft.IsAbstract) value = Activator.CreateInstance(ft);
                    else if (IsSerializableClass(ft)) value = Activator.CreateInstance(ft);
                    else continue;
                    f.SetValue(obj, value);
                }
                if (IsSerializableClass(value.GetType()) && !(value is UnityEventBase)) SetSerializedDefaults(value, depth + 1);
            }
        }

        // ------------------------------------------------------------ Instantiate

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType());
                var soMap = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [so] = copy };
                CopyFields(so, copy, soMap);
                copy.name = so.name + "(Clone)";
                Loop.Message(copy, "Awake");
                Loop.Message(copy, "OnEnable");
                return copy;
            }
            if (original is not GameObject && original is not Component)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [original] = copy });
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject source = original is Component c ? c.gameObject : (GameObject)original;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            var previousScene = Loop.BuildingScene;
            if (parent != null) Loop.BuildingScene = parent.root.gameObject._scene ?? Loop.SceneForNewObjects;
            Loop.BeginBuild();
            GameObject clone;
            try
            {
                clone = CloneObject(source, map, pairs);
                foreach (var (from, to) in pairs) CopyFields(from, to, map);
                foreach (var (_, to) in pairs) Loop.Added(to);
                clone.name = source.name + "(Clone)";
                if (parent != null) clone.transform.SetParent(parent, worldPositionStays);
                if (position.HasValue) clone.transform.position = position.Value;
                if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            }
            finally
            {
                Loop.BuildingScene = previousScene;
                Loop.EndBuild();
            }
            return original is Component oc ? (Object)map[oc] : clone;
        }

        static GameObject CloneObject(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, false, src._transform is RectTransform)
            {
                tag = src.tag,
                layer = src.layer,
            };
            go._activeSelf = src._activeSelf;
            map[src] = go;
            map[src._transform] = go._transform;
            go._transform._localPosition = src._transform._localPosition;
            go._transform._localRotation = src._transform._localRotation;
            go._transform._localScale = src._transform._localScale;
            if (src._transform is RectTransform) pairs.Add((src._transform, go._transform));
            foreach (var comp in src._components)
            {
                if (comp is Transform || comp._destroyed) continue;
                var copy = (Component)Activator.CreateInstance(comp.GetType());
                copy._gameObject = go;
                if (comp is Behaviour b) ((Behaviour)copy)._enabled = b._enabled;
                go._components.Add(copy);
                map[comp] = copy;
                pairs.Add((comp, copy));
            }
            foreach (var child in src._transform._children)
            {
                var cc = CloneObject(child._gameObject, map, pairs);
                cc._transform._parent = go._transform;
                go._transform._children.Add(cc._transform);
            }
            return go;
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); !IsBase(t); t = t.BaseType)
            {
                bool standIn = t.Assembly == StandInAssembly;
                foreach (var f in t.GetFields(Fields))
                {
                    if (f.IsStatic || f.IsLiteral) continue;
                    if (!standIn && !IsSerialized(f)) continue;
                    f.SetValue(to, CloneValue(f.GetValue(from), map, 0));
                }
            }
        }

        static object CloneValue(object v, Dictionary<object, object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string: return v;
                case Delegate: return v;
            }
            var type = v.GetType();
            if (type.IsValueType || depth > 7) return v;
            // A plain object reached twice within one Instantiate stays shared in the copy,
            // whereas Unity's serializer, outside [SerializeReference], gives each field its own
            // copy.
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(type.GetElementType(), arr.Length);
                map[v] = copy;
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CloneValue(arr.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (v is UnityEventBase ev)
            {
                var copy = (UnityEventBase)Activator.CreateInstance(type);
                // persistent listeners on objects inside the clone call the clone's, as Unity's serialized calls do
                foreach (var d in ev._persistent)
                    copy._persistent.Add(d.Target is Object t && map.TryGetValue(t, out var to) ? Delegate.CreateDelegate(d.GetType(), to, d.Method) : d);
                return copy;
            }
            if (type.IsGenericType && v is IList list)
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[v] = copy;
                foreach (var item in list) copy.Add(CloneValue(item, map, depth + 1));
                return copy;
            }
            // Dictionaries are deep-copied here, but Unity does not serialize them, so its clones
            // keep whatever their field initializer made.
            if (type.IsGenericType && v is IDictionary dict)
            {
                var copy = (IDictionary)Activator.CreateInstance(type);
                map[v] = copy;
                foreach (DictionaryEntry e in dict) copy[e.Key] = CloneValue(e.Value, map, depth + 1);
                return copy;
            }
            // Every instance field of such an object is copied, private and [NonSerialized] ones
            // included, and its runtime type is kept, whereas Unity copies only serialized fields
            // and builds the field's declared type.
            if (type.Assembly == StandInAssembly || (type.IsDefined(typeof(SerializableAttribute), false) && type.Assembly != typeof(object).Assembly))
            {
                var copy = type.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(type) : RuntimeHelpers.GetUninitializedObject(type);
                map[v] = copy;
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(Fields))
                        if (!f.IsStatic && !f.IsLiteral) f.SetValue(copy, CloneValue(f.GetValue(v), map, depth + 1));
                return copy;
            }
            return v;
        }
    }
}
