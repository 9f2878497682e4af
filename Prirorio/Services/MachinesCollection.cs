namespace Prirorio.Services
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using Model;

    /// <summary>
    /// Read-only view over the machines.
    /// </summary>
    internal class MachinesCollection : ReadOnlyCollection<Machine>, IMachinesCollection
    {
        public MachinesCollection(IList<Machine> list) : base(list)
        {
        }
    }
}
