/*
 * Holds a set of changed property accessors, lets callers narrow it by intersection or a
 * predicate, and copies the changed values from one object to another.
 */
namespace Prirorio.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ObjectsDifference
    {
        /// <summary>
        /// List of changed properties
        /// </summary>
        public readonly IPropertyAccesssor[] Changes;

        public ObjectsDifference(IPropertyAccesssor[] changes)
        {
            Changes = changes;
        }

        /// <summary>
        /// Keeps this instance's order, and keeps a change when the other difference contains an
        /// accessor equal to it under the accessors' Equals.
        /// </summary>
        public ObjectsDifference Intersect(ObjectsDifference other)
        {
            var intersect = new List<IPropertyAccesssor>();
            foreach (var change in Changes)
            {
                if (other.Changes.Contains(change))
                {
                    intersect.Add(change);
                }
            }
            return new ObjectsDifference(intersect.ToArray());
        }

        public ObjectsDifference Filter(Func<IPropertyAccesssor, bool> condition)
        {
            return new ObjectsDifference(Changes.Where(condition).ToArray());
        }

        /// <summary>
        /// Copies each changed value from source onto target in Changes order; properties not
        /// listed are left untouched.
        /// </summary>
        public void Apply(object target, object source)
        {
            foreach (var change in Changes)
            {
                var value = change.GetValue(source);
                change.SetValue(target, value);
            }
        }
    }
}
