/*
 * Maps each entity type to the MappedProperties of the EntityMap<T> subclass that declares it,
 * creating that map once and caching its list under a lock, so every caller gets the same list for
 * a type. Map classes are searched for in loaded assemblies that reference this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorm.Maps
{
    /// <summary>
    ///     Finds the EntityMap of each mapped class among the loaded assemblies and keeps its MappedProperties
    /// </summary>
    public static class MapLocator
    {
        private static readonly Dictionary<Type, List<MappedProperty>> maps = new Dictionary<Type, List<MappedProperty>>();

        public static List<MappedProperty> GetMap<T>()
        {
            return GetMap(typeof(T));
        }

        public static List<MappedProperty> GetMap(Type entityType)
        {
            lock (maps)
            {
                List<MappedProperty> mappedProperties;
                if (!maps.TryGetValue(entityType, out mappedProperties))
                {
                    // First throws InvalidOperationException when no map class names the type;
                    // when several do, the first one found wins.
                    var mapType = GetMapTypes().First(t => GetMappedType(t) == entityType);
                    mappedProperties = ((IEntityMap)Activator.CreateInstance(mapType)).MappedProperties;
                    maps.Add(entityType, mappedProperties);
                }
                return mappedProperties;
            }
        }

        public static IEnumerable<Type> GetMappedTypes()
        {
            return GetMapTypes().Select(GetMappedType);
        }

        private static Type GetMappedType(Type mapType)
        {
            // Reads T from the direct base EntityMap<T>, which GetMapTypes has already checked.
            return mapType.BaseType.GetGenericArguments()[0];
        }

        private static IEnumerable<Type> GetMapTypes()
        {
            var thisAssemblyName = typeof(MapLocator).Assembly.GetName().Name;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == thisAssemblyName))
                .SelectMany(a => a.GetTypes())
                .Where(t => !t.IsAbstract && t.BaseType != null && t.BaseType.IsGenericType
                    && t.BaseType.GetGenericTypeDefinition() == typeof(EntityMap<>));
        }
    }
}
