/*
 * Keeps TCP links open to a cluster's manager and its data-stream machines, and dials again any
 * wanted endpoint that lacks a link. Start seeds the wanted list with the manager alone and starts
 * a background thread that dials each wanted endpoint with no active link. Status messages from
 * the manager then rewrite that list through SynchronizeConnections, which wakes the thread. Each
 * new socket becomes a manager or data connection, and its events are forwarded through this
 * class's events. _sync guards both lists and IsReady, and events are raised outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Prirorio.Model;
using Prirorio.Network.DataContracts;
using NLog;

namespace Prirorio.Network
{
	class ClusterConnection:IDisposable
	{
		public bool IsReady { get; private set; }

		/// <summary>
		/// These three timeouts are copied into each manager link when it is registered, so a later
		/// change only reaches links made after it.
		/// </summary>
		public int OperationTimeout { get; set; } = 50000;

		public int LongOperationTimeout { get; set; } = 300000;

		public int WriteSocketTimeout { get; set; } = 50000;

		/// <summary>
		/// Links registered later get the flag in RegisterConnection.
		/// </summary>
		public bool SuspendReceive
		{
			get => _suspendReceive;
			set
			{
				_suspendReceive = value;
				lock (_sync)
				{
					foreach (var connection in _activeConnections)
					{
						connection.SuspendReceive = value;
					}
				}
			}
		}

		public IPEndPoint ManagerEndpoint
		{
			get
			{
				lock (_sync)
				{
					// The manager is the link whose id is MachineId.Zero; with none, an
					// IPAddress.None endpoint with port 0 is returned rather than null.
					var connection = _activeConnections.FirstOrDefault(x => x.MachineId == MachineId.Zero);
					return connection == null ? new IPEndPoint(IPAddress.None, 0) : connection.EndPoint;
				}
			}
		}

		public MachineId[] ConnectedDataStreams
		{
			get
			{
				lock (_sync)
				{
					return _activeConnections.Where(x => x.MachineId != MachineId.Zero).Select(x => x.MachineId).ToArray();
				}
			}
		}

		public event EventHandler<ClusterConnectionStatusChangedArgs> ConnectionStatusChanged;
		public event EventHandler<DataStreamConnectionInfo> DataStreamConnectionChanged;
		public event EventHandler<AsyncMessage<ClusterStatus>> StatusChanged;
		public event EventHandler<MachineMetrics> MetricsUpdated;
		public event EventHandler<AsyncMessage<object>> AsyncMessage;
		public event EventHandler<DataFrameReceivedEventArgs> DataBlock;

		/// <summary>
		/// _activeConnections holds the live links and _allEndpoints the links that should exist;
		/// the tracking thread compares the two lists.
		/// </summary>
		private readonly List<IConnection>            _activeConnections = new List<IConnection>();
		private readonly List<MachineConnectionInfo> _allEndpoints       = new List<MachineConnectionInfo>();
		private readonly ClusterInfo                 _clusterInfo;
		private readonly object                      _sync = new object();
		/// <summary>
		/// One memory manager is shared by every data connection this instance creates.
		/// </summary>
		private readonly MemoryManager               _memoryManager = new MemoryManager(4200);

		private readonly INetSerializationContext _serializationContext;
		private          bool                     _isRunning;
		private          bool                     _suspendReceive;
		/// <summary>
		/// Created here and started by Start; a Thread object can be started only once.
		/// </summary>
		private readonly Thread _trackMachineConnectionsThread;

		public ClusterConnection(ClusterInfo clusterInfo, INetSerializationContext serializationContext)
		{
			_clusterInfo = clusterInfo;
			_serializationContext = serializationContext;

			_trackMachineConnectionsThread = new Thread(TrackMachineConnections)
			{
				Name = "MachinesConnectionTrackingThread"
			};
		}

		void TrackMachineConnections()
		{
			var missingEndpoints = new List<MachineConnectionInfo>();
			Logger.Info("Connection tracking thread started");

			while (_isRunning)
			{
				lock (_sync)
				{
					// The lists are compared by count only: with 3 wanted endpoints and 3 live
					// links the thread sleeps. Each wait lasts at most one second, and PulseAll
					// from SynchronizeConnections or Stop wakes it early.
					while (_allEndpoints.Count == _activeConnections.Count && _isRunning)
						Monitor.Wait(_sync, TimeSpan.FromSeconds(1));
					if (!_isRunning) break;

					// Missing endpoints are gathered under the lock but dialed outside it, so a
					// slow Connect does not block the event handlers that need _sync.
					missingEndpoints.Clear();
					foreach (var endpoint in _allEndpoints)
					{
						if (_activeConnections.Any(x => Equals(x.EndPoint, endpoint.EndPoint)))
							continue;
						missingEndpoints.Add(endpoint);
					}
				}

				foreach (var missingEndpoint in missingEndpoints)
				{
					// Only IPv4 endpoints can be dialed with this socket.
					var clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
					try
					{
						clientSocket.Connect(missingEndpoint.EndPoint);
					}
					catch (Exception)
					{
						// A failed dial leaves the endpoint missing, so the next pass tries it
						// again.
						clientSocket.Dispose();
						continue;
					}

					// If Stop ran while this socket was connecting, RegisterConnection disposes it
					// instead of registering it.
					RegisterConnection(clientSocket, missingEndpoint.Machine.Id);
				}
			}
			Logger.Info("Connection tracking thread stopped");
		}

		/// <summary>
		/// For each reported machine: a link is closed if the machine is Unknown; an entry with a
		/// changed endpoint is dropped and its links closed; a new entry is added for a new or
		/// moved machine unless it is Unknown. A matching endpoint is left as it is. Links are
		/// removed here, so if a Disconnected event later arrives for them, the handler's Contains
		/// check ends it at once.
		/// </summary>
		private void SynchronizeConnections(MachineStatus[] machines)
		{
			lock (_sync)
			{
				foreach (var machine in machines)
				{
					if (machine.General == GeneralState.Unknown)
					{
						foreach (var connection in _activeConnections.Where(x => x.MachineId == machine.MachineId).ToArray())
						{
							connection.Close(false);
							_activeConnections.Remove(connection);
						}
					}

					var endpoint = machine.Endpoint;

					var connectionRequired = true;
					for (var i = 0; i < _allEndpoints.Count; i++)
					{
						var existingEndpoint = _allEndpoints[i];
						if (existingEndpoint.Machine.Id == machine.MachineId)
						{
							if (!Equals(existingEndpoint.EndPoint, endpoint))
							{
								_allEndpoints.RemoveAt(i);
								foreach (var connection in _activeConnections.Where(x => x.MachineId == machine.MachineId).ToArray())
								{
									connection.Close(false);
									_activeConnections.Remove(connection);
								}
							}
							else
								connectionRequired = false;
							// Only the first entry with this machine id is examined.
							break;
						}
					}

					if (connectionRequired && machine.General != GeneralState.Unknown)
						_allEndpoints.Add(new MachineConnectionInfo(endpoint, machine.RecoveryEndpoint, new Machine(machine.MachineId, machine.MachineId.ToString())));
				}

				// Wakes the tracking thread so that new entries are dialed without waiting out its
				// one-second timeout.
				Monitor.PulseAll(_sync);
			}
		}

		/// <summary>
		/// Does nothing when the machine id has no entry; the command goes by UDP to the machine's
		/// recovery endpoint, and Connect only sets the default remote host.
		/// </summary>
		public async Task SendRecoveryCommand(MachineId machineId, RecoverControlType commandType)
		{
			using (var recoveryConnection = new UdpClient())
			{
				MachineConnectionInfo machine;
				lock (_sync)
				{
					machine = _allEndpoints.FirstOrDefault(x => x.Machine.Id == machineId);
					if (machine == null)
					{
						return;
					}
				}

				recoveryConnection.Connect(machine.RecoveryEndPoint);
				await ManagerConnection.SendRecoveryCommand(recoveryConnection, commandType);
			}
		}

		public async Task SendRecoveryCommand(RecoverControlType commandType)
		{
			MachineConnectionInfo[] machines;
			lock (_sync)
			{
				// The entries are copied under the lock and sent to outside it, since C# forbids
				// await inside a lock block.
				machines = _allEndpoints.Where(x => x.Machine.Id != MachineId.Zero).ToArray();
			}

			foreach (var machine in machines)
			{
				using (var recoveryConnection = new UdpClient())
				{
					// Entries whose main address is IPAddress.None are skipped.
					if (!Equals(machine.EndPoint.Address, IPAddress.None))
					{
						recoveryConnection.Connect(machine.RecoveryEndPoint);
						await ManagerConnection.SendRecoveryCommand(recoveryConnection, commandType);
					}
				}
			}
		}

		/// <summary>
		/// The lock covers the link's type, its registration and a snapshot of the data streams;
		/// the identity send and the events run outside it.
		/// </summary>
		private void RegisterConnection(Socket socket, MachineId machineId)
		{
			IConnection connection;
			ManagerConnection managerConnection = null;

			bool raiseConnectionStatusChanged = false;
			DataStreamConnectionInfo dataStreamConnectionInfo;

			lock (_sync)
			{
				if (!_isRunning)
				{
					socket.Dispose();
					return;
				}

				if (machineId == MachineId.Zero)
				{
					connection = managerConnection = RegisterManagerConnection(socket);
					// ConnectionStatusChanged fires only when the manager link makes a not-ready
					// session ready; every other registration raises DataStreamConnectionChanged.
					raiseConnectionStatusChanged = !IsReady;
					IsReady = true;
				}
				else
				{
					connection = RegisterMachineConnection(socket, machineId);
				}

				_activeConnections.Add(connection);
				connection.SuspendReceive = _suspendReceive;
				// The snapshot lists every non-manager link as connected, so the event carries the
				// full current set rather than a change.
				dataStreamConnectionInfo = new DataStreamConnectionInfo();
				foreach (var connectionInfo in _activeConnections)
				{
					if (connectionInfo.MachineId != MachineId.Zero)
					{
						dataStreamConnectionInfo.ConnectedDataStreams[connectionInfo.MachineId] = true;
					}
				}
			}

			Logger.Trace($"Connected to {connection.EndPoint}!");

			if (managerConnection != null)
			{
				try
				{
					// The identity send blocks this thread, and RegisterConnection runs on the
					// tracking thread, so the wait also holds up further dialing.
					managerConnection.SendIdentity().Wait();
				}
				catch (Exception ex)
				{
					Logger.Error(ex, "Failed to send identity packet to Manager");
					socket.Dispose();
					// Receiving on the closed socket ends at once and reports the link lost.
					connection.Start();
					return;
				}
			}

			if (raiseConnectionStatusChanged)
			{
				OnConnectionChanged(true, managerConnection);
			}
			else
			{
				OnDataStreamConnectionChanged(dataStreamConnectionInfo);
			}

			// Receiving starts once the link is announced, so a status the manager pushes after the
			// identity finds the session ready.
			connection.Start();
		}

		private ManagerConnection RegisterManagerConnection(Socket socket)
		{
			// Opens a UDP link to the manager's address on port 5557, stored with the manager
			// connection, and copies the timeouts across.
			var recoveryConnection = new UdpClient();

			var remoteEndpoint = (IPEndPoint) socket.RemoteEndPoint;
			Logger.Info($"Using {remoteEndpoint.Address}:{remoteEndpoint.Port} as Manager address");
			recoveryConnection.Connect(new IPEndPoint(remoteEndpoint.Address, 5557));

			var connection = new ManagerConnection(socket, recoveryConnection, _serializationContext);
			connection.Disconnected += ConnectionOnDisconnected;
			connection.StatusUpdated += ConnectionOnStatusUpdated;
			connection.AsyncMessage += OnAsyncMessage;
			connection.MetricsUpdated += OnMetricsUpdated;

			connection.LongOperationTimeout = LongOperationTimeout;
			connection.OperationTimeout     = OperationTimeout;
			connection.WriteSocketTimeout   = WriteSocketTimeout;

			return connection;
		}

		private IConnection RegisterMachineConnection(Socket socket, MachineId machineId)
		{
			var connection = new DataConnection(socket, machineId, _memoryManager, _serializationContext);
			var remoteEndpoint = (IPEndPoint) socket.RemoteEndPoint;
			Logger.Info($"Using {remoteEndpoint.Address}:{remoteEndpoint.Port} as Machine {machineId} address");
			connection.Disconnected += ConnectionOnDisconnected;
			connection.AsyncMessage += OnAsyncMessage;
			connection.FrameReceived += ConnectionOnFrameReceived;
			return connection;
		}

		private void ConnectionOnFrameReceived(object sender, DataFrameReceivedEventArgs e)
		{
			DataBlock?.Invoke(sender, e);
		}

		private void ConnectionOnStatusUpdated(object sender, AsyncMessage<ClusterStatus> status)
		{
			OnStatusChanged(sender, status);
		}

		/// <summary>
		/// A link that is not in the active list is ignored, which covers links that
		/// SynchronizeConnections has already removed. Losing the manager link clears IsReady and
		/// raises ConnectionStatusChanged while the link is still listed; losing any other link
		/// raises DataStreamConnectionChanged with the remaining set.
		/// </summary>
		private void ConnectionOnDisconnected(object sender, EventArgs eventArgs)
		{
			var raiseConnectionChanged = false;
			DataStreamConnectionInfo dataStreamConnectionInfo;
			
			lock (_sync)
			{
				if (!_activeConnections.Contains((IConnection) sender))
					return;
				
				if (((IConnection) sender).MachineId == MachineId.Zero)
				{
					raiseConnectionChanged = IsReady;
					IsReady = false;
				}
			}

			Logger.Trace($"Client {((IConnection) sender).EndPoint} disconnected.");
			if (raiseConnectionChanged)
			{
				OnConnectionChanged(false, null);
			}
			
			lock (_sync)
			{
				_activeConnections.Remove((IConnection) sender);
				dataStreamConnectionInfo = new DataStreamConnectionInfo();
				foreach (var connectionInfo in _activeConnections)
				{
					if (connectionInfo.MachineId != MachineId.Zero)
					{
						dataStreamConnectionInfo.ConnectedDataStreams[connectionInfo.MachineId] = true;
					}
				}
			}

			if (!raiseConnectionChanged)
			{
				OnDataStreamConnectionChanged(dataStreamConnectionInfo);
			}
		}

		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// A second call while running does nothing; otherwise the wanted list is reset to the
		/// manager alone, on port 5555 with recovery port 5559, at the cluster address.
		/// </summary>
		public void Start()
		{
			lock (_sync)
			{
				if (_isRunning)
					return;
				_isRunning = true;

				_allEndpoints.Clear();
				_allEndpoints.Add(new MachineConnectionInfo(new IPEndPoint(_clusterInfo.Endpoint.Address, 5555), new IPEndPoint(_clusterInfo.Endpoint.Address, 5559), new Machine(MachineId.Zero, "Manager")));
			}

			try
			{
				_trackMachineConnectionsThread.Start();
			}
			catch (Exception e)
			{
				// Thread start failures are wrapped, so callers see InvalidOperationException.
				throw new InvalidOperationException("Can't create connections monitoring thread.", e);
			}
		}

		public void Stop()
		{
			IConnection[] connections;

			lock (_sync)
			{
				if (!_isRunning)
					return;
				_isRunning = false;
				connections = _activeConnections.ToArray();
				// Wakes the tracking thread so it sees _isRunning cleared and exits.
				Monitor.PulseAll(_sync);
			}

			// Links are closed outside the lock, so any handlers this raises do not run while
			// _sync is held.
			foreach (var connection in connections)
			{
				connection.Close(true);
			}
		}

		public void Dispose()
		{
			Stop();
			// Dispose returns after five seconds even if the thread is still inside a Connect
			// call.
			_trackMachineConnectionsThread.Join(TimeSpan.FromSeconds(5));
		}

		private void OnConnectionChanged(bool isReady, ManagerConnection connection)
		{
			ConnectionStatusChanged?.Invoke(this, new ClusterConnectionStatusChangedArgs(isReady, connection));
		}

		protected virtual void OnStatusChanged(object sender, AsyncMessage<ClusterStatus> status)
		{
			// Endpoints are reconciled before subscribers see the status.
			SynchronizeConnections(status.Message.MachineStatus);
			StatusChanged?.Invoke(sender, status);
		}

		protected virtual void OnAsyncMessage(object sender, AsyncMessage<object> args)
		{
			// A ClusterStatus that comes as an async message also reconciles the endpoints.
			if (args.Message is ClusterStatus)
				SynchronizeConnections(((ClusterStatus) args.Message).MachineStatus);
			AsyncMessage?.Invoke(sender, args);
		}

		protected virtual void OnMetricsUpdated(object sender, MachineMetrics e)
		{
			MetricsUpdated?.Invoke(sender, e);
		}

		protected virtual void OnDataStreamConnectionChanged(DataStreamConnectionInfo e)
		{
			DataStreamConnectionChanged?.Invoke(this, e);
		}

		/// <summary>
		/// One wanted link: its main endpoint, its UDP recovery endpoint and the machine it belongs
		/// to.
		/// </summary>
		class MachineConnectionInfo
		{
			public readonly IPEndPoint       EndPoint;
			public readonly IPEndPoint       RecoveryEndPoint;
			public readonly Machine          Machine;

			public MachineConnectionInfo(IPEndPoint endPoint, IPEndPoint recoveryEndPoint, Machine machine)
			{
				EndPoint = endPoint;
				Machine = machine;
				RecoveryEndPoint = recoveryEndPoint;
			}
		}
	}
}
