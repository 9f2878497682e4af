/*
 * Builds a flat list of property-path accessors for a type and caches it, for comparing and
 * copying objects. LinearizeObject walks public instance properties depth first. It turns leaf
 * properties into accessors and descends into the types of other properties.
 */
namespace Prirorio.Services
{
    using System.Collections.Generic;
    using System.Reflection;
    using Annotations;
    using Model;

    public class ObjectDifferenceBuilder
    {
        /// <summary>
        /// Each type's template is built once and reused; later calls return the same instance.
        /// </summary>
        private readonly Dictionary<System.Type, ObjectDifferenceTemplate> _templateCache
            = new Dictionary<System.Type, ObjectDifferenceTemplate>();

        [NotNull]
        public ObjectDifferenceTemplate BuildObjectDifferenceTempate([NotNull] System.Type objectType)
        {
            if (_templateCache.TryGetValue(objectType, out var template))
            {
                return template;
            }
            var accessors = new List<IPropertyAccesssor>();

            LinearizeObject(objectType, new PropertyInfo[0], accessors);

            template = new ObjectDifferenceTemplate(objectType, accessors.ToArray());

            _templateCache.Add(objectType, template);

            return template;
        }

        private void LinearizeObject(System.Type type, PropertyInfo[] currentPath, List<IPropertyAccesssor> accessors)
        {
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetCustomAttribute<ParametersUpdateIgnoreAttribute>() != null)
                {
                    continue;
                }
                // The path holds every property from the root type down, so one accessor can reach
                // a nested value.
                var path = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(currentPath, new[] {property}));
                
                // Because && binds tighter than ||, a DeviceParameters-derived property is a leaf
                // whatever its accessors. A value-type or string property is a leaf only when it
                // is readable and writable. Example: A { int X {get;set;} B Child {get;} } with B
                // { string Name {get;set;} } yields paths X and Child.Name.
                if (typeof(DeviceParameters).IsAssignableFrom(property.PropertyType)
                    || (property.PropertyType.IsValueType || property.PropertyType == typeof(string))
                    && property.CanRead && property.CanWrite)
                {
                    accessors.Add(new ReflectionPropertyPathAccessor(path));
                    continue;
                }
                // Recurses on the declared property type, so members only present on a runtime
                // subtype are not seen. A type already on the path (a read-only DateTime's Date, a
                // property referring back to its own type) is not walked again.
                if (System.Linq.Enumerable.Any(path, p => p.ReflectedType == property.PropertyType))
                {
                    continue;
                }
                LinearizeObject(property.PropertyType, path, accessors);
            }
        }
    }
}
