/*
 * Holds the ordered accessors for one type and compares two objects of exactly that type,
 * collecting the accessors whose values differ. DeviceParameters values are compared key by key,
 * so one accessor can expand into several per-key changes.
 */
namespace Prirorio.Services
{
    using System;
    using System.Collections.Generic;
    using Model;

    public class ObjectDifferenceTemplate
    {
        public readonly IPropertyAccesssor[] Properties;
        public readonly Type ObjectType;

        public ObjectDifferenceTemplate(Type objectType, IPropertyAccesssor[] properties)
        {
            ObjectType = objectType;
            Properties = properties;
        }

        public ObjectsDifference BuildDifference(object first, object second)
        {
            var difference = new List<IPropertyAccesssor>();

            // Runtime types must equal ObjectType exactly, so subtypes are rejected; both objects
            // must be non-null because GetType is called on them.
            if (first.GetType() != ObjectType || second.GetType() != ObjectType)
            {
                throw new Exception("Objects must be of the type " + ObjectType.FullName);
            }

            foreach (var propertyPathAccessor in Properties)
            {
                var firstValue = propertyPathAccessor.GetValue(first);
                var secondValue = propertyPathAccessor.GetValue(second);

                // Two DeviceParameters values of the same runtime type are compared per key. Any
                // other pair, including mixed types or nulls, uses object.Equals, which treats two
                // nulls as equal.
                if (firstValue is DeviceParameters && secondValue is DeviceParameters
                                                   && firstValue.GetType() == secondValue.GetType())
                {
                    CompareDeviceParameters(difference, propertyPathAccessor, (DeviceParameters) firstValue,
                        (DeviceParameters) secondValue);
                }
                else
                {
                    if (!Equals(firstValue, secondValue))
                    {
                        difference.Add(propertyPathAccessor);
                    }
                }
            }

            return new ObjectsDifference(difference.ToArray());
        }

        /// <summary>
        /// Adds one DeviceParametersAccessor per differing key, skipping read-only and button
        /// definitions. Example: first {1:a, 2:b} against second {2:c, 3:d} adds key 1 (missing
        /// from second), key 2 (changed) and key 3 (only in second).
        /// </summary>
        private void CompareDeviceParameters(List<IPropertyAccesssor> difference,
            IPropertyAccesssor propertyPathAccessor, DeviceParameters firstValue, DeviceParameters secondValue)
        {
            var dispatched = new HashSet<int>();

            foreach (var param in firstValue)
            {
                dispatched.Add(param.Key);
                if (!secondValue.TryGetValue(param.Key, out var value) || !Equals(param.Value, value))
                {
                    var definition = firstValue.Definition.Find(param.Key);
                    if (definition.IsReadOnly || definition is ButtonDeviceParameterDefinition)
                    {
                        continue;
                    }
                    difference.Add(new DeviceParametersAccessor(propertyPathAccessor, param.Key));
                }
            }

            // Keys present in first were handled above, so this loop adds only keys that exist
            // solely in second, taking their definition from second.
            foreach (var param in secondValue)
            {
                if (dispatched.Contains(param.Key) || firstValue.TryGetValue(param.Key, out var value))
                {
                    continue;
                }
                var definition = secondValue.Definition.Find(param.Key);
                if (definition.IsReadOnly || definition is ButtonDeviceParameterDefinition)
                {
                    continue;
                }
                difference.Add(new DeviceParametersAccessor(propertyPathAccessor, param.Key));
            }
        }
    }
}
