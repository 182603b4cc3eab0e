/*
 * Finds plugin implementations by scanning every type of every assembly loaded in the current app
 * domain. It keeps concrete types that are assignable to the requested type and have a public
 * parameterless constructor. Candidates are ordered by priority, highest first, then by full name,
 * and each one is instantiated. Resolve keeps the first per type in a cache under one lock, while
 * ResolveAll returns new instances on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ObdeNix.ALPR.WebServer.Playback.Plugins
{
    /// <summary>
    /// Resolves plugin implementations from whatever assemblies are loaded into
    /// the process.
    /// </summary>
    public static class PluginLocator
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Only Resolve fills this; a type with no implementation is not stored, so later calls
        /// scan again.
        /// </summary>
        private static readonly Dictionary<Type, object> Cache = new Dictionary<Type, object>();

        /// <summary>
        /// First implementation of <typeparamref name="T"/>, preferring the
        /// highest <see cref="PluginPriorityAttribute"/>, or null when there is
        /// none. A single instance is created and reused.
        /// </summary>
        public static T Resolve<T>() where T : class
        {
            lock (Gate)
            {
                object cached;
                if (Cache.TryGetValue(typeof(T), out cached))
                {
                    return (T)cached;
                }

                // Every candidate is constructed even though only the first is kept.
                IList<T> all = ResolveAllCore<T>();

                if (all.Count == 0)
                {
                    return null;
                }

                Cache[typeof(T)] = all[0];
                return all[0];
            }
        }

        /// <summary>Every public implementation of <typeparamref name="T"/>.</summary>
        public static IList<T> ResolveAll<T>() where T : class
        {
            lock (Gate)
            {
                return ResolveAllCore<T>();
            }
        }

        /// <summary>Forgets every resolved instance.</summary>
        public static void Reset()
        {
            lock (Gate)
            {
                // The next Resolve scans again and creates a fresh instance, and it also sees
                // assemblies loaded since the last scan.
                Cache.Clear();
            }
        }

        private static IList<T> ResolveAllCore<T>() where T : class
        {
            var types = new List<Type>();

            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (Type type in SafeGetTypes(assembly))
                {
                    if (type.IsAbstract || type.IsInterface)
                    {
                        continue;
                    }

                    if (!typeof(T).IsAssignableFrom(type))
                    {
                        continue;
                    }

                    // GetConstructor with EmptyTypes finds only a public parameterless
                    // constructor, so a type whose constructors all take arguments or are
                    // non-public is skipped.
                    if (type.GetConstructor(Type.EmptyTypes) == null)
                    {
                        continue;
                    }

                    types.Add(type);
                }
            }

            // Example: a type marked with priority 5 comes before an unmarked one at 0; two types
            // with the same priority sort by ordinal full name, so "A.Media" comes before
            // "B.Media".
            return types
                .OrderByDescending(GetPriority)
                .ThenBy(t => t.FullName, StringComparer.Ordinal)
                .Select(t => (T)Activator.CreateInstance(t))
                .ToList();
        }

        private static int GetPriority(Type type)
        {
            var attribute = (PluginPriorityAttribute)Attribute.GetCustomAttribute(type, typeof(PluginPriorityAttribute));
            return attribute == null ? 0 : attribute.Priority;
        }

        private static IEnumerable<Type> SafeGetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Some referenced assemblies may not be present in this host;
                // take the types that did load.
                return ex.Types.Where(t => t != null);
            }
            catch (NotSupportedException)
            {
                // An assembly that cannot list its types contributes none.
                return new Type[0];
            }
        }
    }
}
