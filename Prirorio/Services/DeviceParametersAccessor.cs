/*
 * A property accessor for a single entry of a DeviceParameters dictionary, chained after the
 * accessor that reaches that dictionary. The edit context of MachineRepository picks these out of
 * a difference to find the parameter changes it sends to the cluster.
 */
namespace Prirorio.Services
{
    using Model;

    /// <summary>
    /// One parameter, by key, of the DeviceParameters the parent accessor reaches; a missing
    /// parameter reads as null.
    /// </summary>
    public class DeviceParametersAccessor : IPropertyAccesssor
    {
        public IPropertyAccesssor Parent { get; }
        public int Key { get; }

        public DeviceParametersAccessor(IPropertyAccesssor parent, int key)
        {
            Parent = parent;
            Key = key;
        }

        public object GetValue(object target)
        {
            // The parent's value must be a DeviceParameters, or the cast throws.
            return ((DeviceParameters)Parent.GetValue(target)).TryGetValue(Key, out var value) ? value : null;
        }

        public void SetValue(object target, object value)
        {
            ((DeviceParameters)Parent.GetValue(target))[Key] = value;
        }

        public override bool Equals(object obj)
        {
            // Two chains built separately for the same parameter compare equal, because key and
            // parent are compared by value. GetHashCode combines the same two parts.
            return obj is DeviceParametersAccessor other && other.Key == Key && Equals(other.Parent, Parent);
        }

        public override int GetHashCode()
        {
            // For example, a parent hash of 10 and key 3 give 313; overflow wraps in the default
            // unchecked context.
            return Parent.GetHashCode() * 31 + Key;
        }
    }
}
