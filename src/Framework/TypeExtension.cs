/*
 * Reflection helpers for classifying types: collection detection and element type, type comparison
 * that can ignore generic arguments, a reference-type test and default values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsabex.ObjectLounge.Framework
{
    internal static class TypeExtension
    {
        public static bool IsCollection(this Type me)
        {
            // String implements IEnumerable but is excluded; any array and any type with an
            // interface named IEnumerable counts as a collection.
            return me != typeof(string) && (me.IsArray || me.GetInterface("IEnumerable") != null);
        }

        public static Type GetCollectionType(this Type me)
        {
            if (!IsCollection(me))
            {
                return null;
            }

            // Non-generic collections, including arrays such as int[], report object as their
            // element type.
            if (!me.IsGenericType)
            {
                return typeof(object);
            }

            // For List<int> this finds IEnumerable<int> and returns int.
            var iEnumerableType = me.GetInterface("IEnumerable`1");

            return iEnumerableType.GetGenericArguments().First();
        }

        public static bool IsType(this Type me, Type t, bool ignoreGeneric)
        {
            var me1 = me;
            var t1 = t;

            if (ignoreGeneric)
            {
                // Example: with ignoreGeneric, List<int> and List<string> both reduce to List<>
                // and compare as equal.
                if (me1.GetGenericArguments().Count() > 0)
                {
                    me1 = me1.GetGenericTypeDefinition();
                }

                if (t1.GetGenericArguments().Count() > 0)
                {
                    t1 = t1.GetGenericTypeDefinition();
                }
            }

            // A closed generic base never equals the open definition, so the base is compared in turn.
            return me1.IsSubclassOf(t1) || me1 == t1 || (ignoreGeneric && me1.BaseType != null && me1.BaseType.IsType(t1, true));
        }

        public static bool IsReferenceType(this Type me)
        {
            // Primitives, string, enums and all other value types are reported as not being
            // reference types.
            return !me.IsPrimitive && !me.IsType(typeof(string), false) && !me.IsEnum && !me.IsValueType;
        }

        public static object GetDefault(this Type me)
        {
            if (me.IsValueType)
            {
                // Example: int gives a boxed 0, and any class type gives null.
                return System.Activator.CreateInstance(me);
            }
            else
            {
                return null;
            }
        }
    }
}
