/*
 * Makes deep copies of object graphs by reflection. DeepClone starts a recursive Clone with an
 * identity-keyed map from each source object to its copy; that map lets an object reached twice
 * share one copy and stops cycles. Each object is first shallow-copied, then every array element
 * or instance field in the copy is replaced by a clone of its own.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Prirorio.Services
{
    public static class Utility
    {
        /// <summary>
        /// MemberwiseClone is protected on object, so it is called through reflection to
        /// shallow-copy an object of any type.
        /// </summary>
        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Copies the whole object graph field by field; strings, primitives, enums and types are
        /// shared, and an object reached twice is copied once.
        /// </summary>
        public static T DeepClone<T>(T source)
        {
            return (T)Clone(source, new Dictionary<object, object>(new ReferenceComparer()));
        }

        private static object Clone(object source, Dictionary<object, object> copies)
        {
            if (source == null || source is string || source is MemberInfo || source.GetType().IsPrimitive || source.GetType().IsEnum)
                return source;
            if (copies.TryGetValue(source, out var copy))
                return copy;
            copy = MemberwiseCloneMethod.Invoke(source, null);
            // The copy is registered before its fields are visited, so a cycle leading back to
            // this object finds the copy instead of recursing forever.
            copies.Add(source, copy);
            if (source is Array array)
            {
                var target = (Array)copy;
                for (var i = 0; i < array.Length; i++)
                    target.SetValue(Clone(array.GetValue(i), copies), i);
                return copy;
            }

            // Using DeclaredOnly on each type up the base chain visits every field exactly once,
            // including private fields declared in base classes.
            for (var type = source.GetType(); type != null; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(copy, Clone(field.GetValue(source), copies));
            }
            return copy;
        }

        /// <summary>
        /// Keys on identity, so objects whose Equals treats distinct instances as equal still get
        /// separate copies.
        /// </summary>
        private class ReferenceComparer : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);

            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}
