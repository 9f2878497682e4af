/*
 * Reads or writes the value at the end of a chain of reflected properties, starting from a root
 * object. Two accessors are equal when they hold the same properties in the same order, and equal
 * accessors hash alike.
 */
namespace Prirorio.Services
{
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// A chain of properties from the root object; a null on the way reads as null.
    /// </summary>
    public class ReflectionPropertyPathAccessor : IPropertyAccesssor
    {
        private readonly PropertyInfo[] _path;

        public ReflectionPropertyPathAccessor(PropertyInfo[] path)
        {
            _path = path;
        }

        public object GetValue(object target)
        {
            foreach (var property in _path)
            {
                if (target == null)
                    return null;
                target = property.GetValue(target);
            }
            return target;
        }

        public void SetValue(object target, object value)
        {
            // Walks to the owner of the last property, so the path must hold at least one
            // property.
            for (var i = 0; i < _path.Length - 1; i++)
                target = _path[i].GetValue(target);
            _path[_path.Length - 1].SetValue(target, value);
        }

        public override bool Equals(object obj)
        {
            return obj is ReflectionPropertyPathAccessor other && _path.SequenceEqual(other._path);
        }

        public override int GetHashCode()
        {
            // For two properties hashing to a and b the result is (17 * 31 + a) * 31 + b, so
            // changing the order of the properties changes the hash.
            return _path.Aggregate(17, (hash, property) => hash * 31 + property.GetHashCode());
        }
    }
}
