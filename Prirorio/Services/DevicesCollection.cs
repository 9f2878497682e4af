/*
 * Wraps a given list of capture devices in a read-only collection exposed through
 * IDevicesCollection, adding no behavior of its own.
 */
namespace Prirorio.Services
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using Annotations;
    using Model;

    internal class DevicesCollection : ReadOnlyCollection<ICaptureDevice>, IDevicesCollection
    {
        #region Construction
        public DevicesCollection([NotNull] IList<ICaptureDevice> list) : base(list)
        {
        }
        #endregion
    }
}
