/*
 * Finds clusters on the local IPv4 networks by broadcasting a discovery packet and collecting
 * replies. StartDiscovery works out a broadcast address for each IPv4 address on every interface
 * that is up and supports multicast. It then runs a thread-pool loop that sends the packet to each
 * address and listens for about two seconds before sending again. Valid replies and any failure
 * are raised as events, posted to the synchronization context captured at start when there is one.
 * Stop cancels that loop and waits on the completion source the worker completes when it exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Prirorio.Model;
using Prirorio.Network.DataContracts.Packets;
using Prirorio.Services;
using NLog;

namespace Prirorio.Network
{
    public class ClusterDiscovery : IClusterDiscovery
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Destination port for every discovery broadcast; replies are read back on the same client
        /// that sent them.
        /// </summary>
        private const int ManagerDiscoveryPort = 5556;
        /// <summary>
        /// Guards _isDiscovering so that two concurrent StartDiscovery calls cannot both start a
        /// worker.
        /// </summary>
        private readonly object _sync = new object();
        private CancellationTokenSource _stopToken;

        private bool _isDiscovering;
        /// <summary>
        /// The worker completes this in its finally block, so awaiting it means the socket is
        /// closed and the flag cleared.
        /// </summary>
        private TaskCompletionSource<object> _waitForStop;

        public event EventHandler<ClusterInfo> ClusterFound;
        public event EventHandler<Exception> Error;

        /// <summary>
        /// Before any StartDiscovery both fields are null and this returns at once. Otherwise it
        /// waits for the latest run's worker, which checks cancellation only between sends and 100
        /// ms polls.
        /// </summary>
        public async Task Stop()
        {
            _stopToken?.Cancel();

            if (_waitForStop != null)
                await _waitForStop.Task;
        }

        private static IPAddress GetBroadcastAddress(IPAddress ip, IPAddress mask)
        {
            var ipBytes = ip.GetAddressBytes();
            var maskBytes = mask.GetAddressBytes();

            if (ipBytes.Length != maskBytes.Length)
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");

            var broadcastBytes = new byte[ipBytes.Length];
            for (var i = 0; i < broadcastBytes.Length; i++)
            {
                broadcastBytes[i] = (byte)(ipBytes[i] | (maskBytes[i] ^ 255));
            }

            return new IPAddress(broadcastBytes);
        }

        public void StartDiscovery()
        {
            var buffer = new byte[PacketDiscovery.Size];

            var discoveryPacket = new PacketDiscovery();
            var syncContext = SynchronizationContext.Current;

            discoveryPacket.Initialize();

            // While a run is active this returns with no effect; only the worker's finally block
            // clears the flag.
            lock (_sync)
            {
                if (_isDiscovering)
                    return;

                _isDiscovering = true;
            }
            _stopToken = new CancellationTokenSource();

            // build a broadcast address list
            var addresses = new List<IPAddress>();
            foreach (var item in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Down interfaces and those without multicast support are skipped. Several
                // addresses on one subnet give one broadcast entry, because duplicates are
                // dropped.
                if (item.OperationalStatus != OperationalStatus.Up ||
                    !item.SupportsMulticast)
                    continue;

                var ipProps = item.GetIPProperties();
                foreach (var uniIpInfo in ipProps.UnicastAddresses)
                {
                    if (uniIpInfo.Address.AddressFamily ==  System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        var addr = GetBroadcastAddress(uniIpInfo.Address, uniIpInfo.IPv4Mask);
                        if (!addresses.Contains(addr))
                            addresses.Add(addr);
                    }
                }
            }

            // Replaced before the worker is queued, so a Stop issued after this call waits on this
            // run.
            var waitForStop = _waitForStop = new TaskCompletionSource<object>();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var client = new System.Net.Sockets.UdpClient();
                Exception error = null;

                // Broadcast must be enabled before sending to broadcast addresses, and each send
                // blocks for at most 1 s.
                client.EnableBroadcast = true;
                client.MulticastLoopback = false;
                client.Client.SendTimeout = 1000;
                
                try
                {
                    while (!_stopToken.IsCancellationRequested)
                    {
                        StructToBytes(ref discoveryPacket, buffer);

                        foreach (var ip in addresses)
                        {
                            var remoteEp = new IPEndPoint(ip, ManagerDiscoveryPort);

                            Logger.Trace("Sending discovery packet to " + remoteEp.ToString());
                            client.Send(buffer, PacketDiscovery.Size, remoteEp);
                        }

                        // Listens for replies for about two seconds before the next broadcast
                        // round.
                        var sw = Stopwatch.StartNew();
                        while (!_stopToken.IsCancellationRequested)
                        {
                            if (sw.Elapsed > TimeSpan.FromSeconds(2))
                                break;
                            // Poll takes microseconds, so 100000 waits up to 100 ms for readable
                            // data.
                            if (client.Client.Poll(100000, System.Net.Sockets.SelectMode.SelectRead))
                            {
                                var remoteEp = new IPEndPoint(0, 0);

                                var data = client.Receive(ref remoteEp);
                                Logger.Trace("Received discovery response from " + remoteEp.ToString());

                                // Datagrams of any other length are dropped unparsed; packets
                                // whose IsValid is false are dropped too and polling continues.
                                if (data.Length == PacketDiscovery.Size)
                                {
                                    var receivedPacket = BytesToStruct<PacketDiscovery>(data);
                                    if (!receivedPacket.IsValid)
                                        continue;

                                    var custerInfo = new ClusterInfo(receivedPacket.ClusterName, remoteEp);
                                    // With no captured context, handlers run directly on the pool
                                    // thread.
                                    if (syncContext != null)
                                        syncContext.Post(state => OnClusterFound(custerInfo), null);
                                    else
                                        OnClusterFound(custerInfo);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    client.Close();
                    // The flag is cleared before Stop is released, so a StartDiscovery called
                    // right after Stop returns is not rejected. This run's own source is
                    // completed, not that of a run started since.
                    lock (_sync)
                    {
                        _isDiscovering = false;
                    }
                    waitForStop.TrySetResult(null);
                }

                // Any failure ends discovery for good. It is reported once through Error, after the
                // flag is cleared, and StartDiscovery must be called again to resume.
                if (error != null)
                {
                    if (syncContext != null)
                        syncContext.Post(state => OnError(error), null);
                    else
                        OnError(error);
                }
            });
        }

        /// <summary>
        /// Marshals the struct into the pinned buffer, which must be at least its marshaled size;
        /// false means no old contents are freed first.
        /// </summary>
        private unsafe void StructToBytes<T>(ref T obj, byte[] buffer) where T : struct
        {
            fixed (byte* pBuffer = buffer)
            {
                Marshal.StructureToPtr(obj, (IntPtr)pBuffer, false);
            }
        }

        /// <summary>
        /// Reads a struct from the start of the pinned buffer; the caller has already checked the
        /// length against PacketDiscovery.Size.
        /// </summary>
        private unsafe T BytesToStruct<T>(byte[] buffer) where T : struct
        {
            fixed (byte* pBuffer = buffer)
            {
                return Marshal.PtrToStructure<T>((IntPtr)pBuffer);
            }
        }

        protected virtual void OnClusterFound(ClusterInfo e)
        {
            Logger.Trace("Reporting about found cluster");
            ClusterFound?.Invoke(this, e);
        }

        protected virtual void OnError(Exception e)
        {
            Error?.Invoke(this, e);
        }
    }
}
