/*
 * Event payload that reports whether the manager link is ready, together with the
 * ManagerConnection it concerns.
 */
using System;

namespace Prirorio.Network
{
    class ClusterConnectionStatusChangedArgs : EventArgs
    {
        public bool IsReady { get; }
        public ManagerConnection ManagerConnection { get; }

        public ClusterConnectionStatusChangedArgs(bool isReady, ManagerConnection managerConnection)
        {
            IsReady = isReady;
            ManagerConnection = managerConnection;
        }
    }
}
