/*
 * Stand-in for the Unity engine's Instantiate: a deep copy of a game object hierarchy whose
 * components are new instances with their public and [SerializeField] fields copied and their
 * references into the copied hierarchy pointed at the copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIns
{
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static T Clone<T>(T original, Transform parent) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<object, object>());
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            GameObject root = null;
            foreach (GameObject g in source.Subtree())
            {
                var copy = new GameObject(g.name, g.activeSelf, g.transform.GetType()) { layer = g.layer, tag = g.tag };
                map[g] = copy;
                root ??= copy;
                pairs.Add((g.transform, copy.transform));
                foreach (Component c in g.components.Skip(1))
                {
                    if (!c) continue;
                    Component cc = Lifecycle.Create(c.GetType(), copy);
                    copy.components.Add(cc);
                    pairs.Add((c, cc));
                }
            }
            foreach (var (from, to) in pairs) map[from] = to;
            foreach (var (from, to) in pairs)
            {
                if (from is Transform ft && ft != source.transform) ((Transform)to).RawSetParent((Transform)map[ft.parent]);
                CopyFields(from, to, map);
            }
            root.name = source.name + "(Clone)";
            root.transform.RawSetParent(parent);
            if (root.activeInHierarchy) Lifecycle.Activate(root);
            return (T)map[original];
        }

        private static FieldInfo[] Fields(Type type)
        {
            if (FieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) list.Add(f);
                }
            return FieldCache[type] = list.ToArray();
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(from.GetType()))
                if (TryCopy(f.GetValue(from), f.FieldType, map, 0, out object value)) f.SetValue(to, value);
        }

        private static bool TryCopy(object value, Type type, Dictionary<object, object> map, int depth, out object result)
        {
            result = value;
            // A null field of a [Serializable] class type stays null in this stub, whereas Unity's
            // serializer gives the clone a new default instance.
            if (value == null || type.IsPrimitive || type.IsEnum || value is string || type.IsValueType) return true;
            if (value is Object o) { if (map.TryGetValue(o, out object m)) result = m; return true; }
            if (depth > 8 || value is Delegate) return false;
            // Jagged arrays and lists of lists are copied here, though Unity's serializer skips
            // them.
            if (value is Array arr)
            {
                Type et = arr.GetType().GetElementType();
                Array copy = Array.CreateInstance(et, arr.Length);
                for (int i = 0; i < arr.Length; i++) if (TryCopy(arr.GetValue(i), et, map, depth + 1, out object e)) copy.SetValue(e, i);
                result = copy;
                return true;
            }
            // The copy takes the value's runtime type; Unity's serializer, without
            // [SerializeReference], uses the field's declared type, so a derived instance would
            // come back as the base type.
            Type vt = value.GetType();
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et = vt.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(vt);
                foreach (object e in (IList)value) copy.Add(TryCopy(e, et, map, depth + 1, out object ce) ? ce : null);
                result = copy;
                return true;
            }
            if (vt.IsDefined(typeof(SerializableAttribute), false) && vt.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                object copy = Activator.CreateInstance(vt, true);
                foreach (FieldInfo f in Fields(vt))
                    if (TryCopy(f.GetValue(value), f.FieldType, map, depth + 1, out object fv)) f.SetValue(copy, fv);
                result = copy;
                return true;
            }
            return false;
        }
    }
}
