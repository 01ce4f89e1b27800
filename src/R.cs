/*
 * Reflection helpers that swallow every exception and return null or do nothing when a type or
 * member is missing, so game internals can be reached by name. FindType searches the loaded
 * assemblies by simple name and caches the answer. Get, Set, Static and Call look members up on a
 * runtime type, non-public ones included.
 */
using System;
using System.Reflection;

namespace GlowSticks
{
    /// <summary>Defensive reflection helpers: never throw, return null / no-op on miss.</summary>
    internal static class R
    {
        /// <summary>
        /// Covers public and non-public, instance and static members, so a single lookup finds any
        /// of them.
        /// </summary>
        const BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        // cache each type lookup by name so repeated calls do not re-walk every assembly.
        static readonly System.Collections.Generic.Dictionary<string, Type> _types = new System.Collections.Generic.Dictionary<string, Type>();

        public static Type FindType(string simpleName)
        {
            if (string.IsNullOrEmpty(simpleName)) return null;
            // Misses are cached as null too, so a type from an assembly loaded after the first
            // lookup is never found under that name. When several assemblies define the same
            // simple name, the first in the order GetAssemblies returns wins.
            if (_types.TryGetValue(simpleName, out var cached)) return cached;
            Type found = null;
            try
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] ts;
                    // An assembly whose types cannot be loaded is skipped entirely.
                    try { ts = a.GetTypes(); } catch { continue; }
                    foreach (Type t in ts) if (t.Name == simpleName) { found = t; break; }
                    if (found != null) break;
                }
            }
            catch { }
            _types[simpleName] = found;
            return found;
        }

        public static object Get(object o, string name)
        {
            if (o == null) return null;
            try
            {
                Type t = o.GetType();
                // Fields are tried before properties, and static members are read with a null
                // target. A missing member and a member holding null both return null.
                FieldInfo f = t.GetField(name, BF);
                if (f != null) return f.GetValue(f.IsStatic ? null : o);
                PropertyInfo p = t.GetProperty(name, BF);
                if (p != null && p.CanRead)
                {
                    MethodInfo g = p.GetGetMethod(true);
                    if (g != null) return p.GetValue(g.IsStatic ? null : o, null);
                }
            }
            catch { }
            return null;
        }

        public static void Set(object o, string name, object v)
        {
            if (o == null) return;
            try
            {
                Type t = o.GetType();
                FieldInfo f = t.GetField(name, BF);
                // Writes go to a field first, or else to a writable property; a value of the wrong
                // type throws and is swallowed.
                if (f != null) { f.SetValue(f.IsStatic ? null : o, v); return; }
                PropertyInfo p = t.GetProperty(name, BF);
                if (p != null && p.CanWrite)
                {
                    MethodInfo s = p.GetSetMethod(true);
                    if (s != null) p.SetValue(s.IsStatic ? null : o, v, null);
                }
            }
            catch { }
        }

        public static object Static(Type t, string name)
        {
            if (t == null) return null;
            try
            {
                // Only static members match; instance members with the same name are ignored.
                foreach (FieldInfo f in t.GetFields(BF))
                    if (f.Name == name && f.IsStatic) return f.GetValue(null);
                foreach (PropertyInfo p in t.GetProperties(BF))
                {
                    MethodInfo g = p.GetGetMethod(true);
                    if (p.Name == name && g != null && g.IsStatic) return p.GetValue(null, null);
                }
            }
            catch { }
            return null;
        }

        public static object Call(object o, string name, params object[] args)
        {
            if (o == null) return null;
            try
            {
                // Overloads are matched by name and parameter count only; if invoking one throws,
                // the next candidate with the same count is tried. A null result looks the same
                // for a void method, a null return or total failure.
                foreach (MethodInfo m in o.GetType().GetMethods(BF))
                {
                    if (m.Name != name) continue;
                    if (m.GetParameters().Length != args.Length) continue;
                    try { return m.Invoke(m.IsStatic ? null : o, args); } catch { }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Only a boxed true yields true.
        /// </summary>
        public static bool Bool(object o) { return o is bool && (bool)o; }
    }
}
