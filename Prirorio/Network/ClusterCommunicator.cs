/*
 * Turns a cluster connection into typed events and a request session for the application. The
 * constructor subscribes to the connection's events and converts async messages, metrics, status
 * and data blocks into this class's events, or publishes preview frames on its own event
 * aggregator. When the connection reports it is ready, a nested session object is created around
 * the manager connection. Communicate hands that session out under the same lock that replaces it,
 * so callers get an exception until the cluster is connected. Each session method builds one or
 * more packets, awaits the manager's reply and converts the response objects into model types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Prirorio.Events;
using Prirorio.Model;
using Prirorio.Network.DataContracts;
using Prirorio.Network.DataContracts.Packets;
using Prirorio.Network.DataContracts.Responses;
using Prirorio.Network.ResponseParsers;
using Prirorio.Services;
using NLog;
using Prism.Events;
using ClusterConfiguration = Prirorio.Model.ClusterConfiguration;
using Configuration = Prirorio.Model.Configuration;
using MediaContainerFormat = Prirorio.Model.MediaContainerFormat;
using MediaListItem = Prirorio.Network.DataContracts.MediaListItem;
using NetMediaList = Prirorio.Network.DataContracts.NetMediaList;
using NetPacketExportStart = Prirorio.Network.DataContracts.Packets.NetPacketExportStart;
using NetPacketProcessingStart = Prirorio.Network.DataContracts.Packets.NetPacketProcessingStart;
using NetStorageStatus = Prirorio.Network.DataContracts.Packets.NetStorageStatus;
using NetVector3D = Prirorio.Network.DataContracts.NetVector3D;
using RecoverControlType = Prirorio.Network.DataContracts.RecoverControlType;
using Recording = Prirorio.Model.Recording;
using Scene = Prirorio.Model.Scene;
using SceneStatus = Prirorio.Model.SceneStatus;
using StorageStatus = Prirorio.Model.StorageStatus;
using TelemetryStreamHeader = Prirorio.Network.DataContracts.TelemetryStreamHeader;
using Volume = Prirorio.Model.Volume;



namespace Prirorio.Network
{
	internal class ClusterCommunicator : IClusterCommunicator
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Source of every inbound event and target of the recovery commands. It is disposed by
		/// Dispose.
		/// </summary>
		private readonly ClusterConnection _clusterConnection;
		/// <summary>
		/// Shared with each session; it maps model device types to wire device types and builds
		/// parameter objects and serialization proxies.
		/// </summary>
		private readonly INetSerializationContext _serializationContext;
		/// <summary>
		/// A private EventAggregator created per communicator; live preview frames go out through
		/// it rather than through a .NET event.
		/// </summary>
		public IEventAggregator PlaybackEventsSink { get; }

		/// <summary>
		/// Resolved once in the constructor so ClusterOnDataBlock can publish without a lookup on
		/// every frame.
		/// </summary>
		private readonly NewPreviewFrameEvent _newPreviewFrameEvent;
		/// <summary>
		/// Current session, or null while the cluster is not ready. It is read and written only
		/// under _sync.
		/// </summary>
		private ICommunicationSession _communicationSession;
		private readonly Configuration _configuration;
		public event EventHandler<ClusterConnectivityChangedEventArgs> ClusterConnectivityChanged;
		public event EventHandler<DataStreamConnectionInfo> DataStreamConnectivityChanged;
		public event EventHandler<MachineMetricsReceivedEventArgs> MachineMetricsReceived;
		public event EventHandler<ClusterStatusReceivedEventArgs> ClusterStatusReceived;
		public event EventHandler<TelemetryReceivedEventArgs> TelemetryReceived;
		public event EventHandler<MachineOperationProgressChangedEventArgs> CurrentOperationProgressChanged;
		public event EventHandler<ClusterError> AsyncError;
		public event EventHandler<DeviceSettingsUpdatedEventArgs> SettingsUpdated;

		/// <summary>
		/// Status messages get the manager endpoint stamped on before they are passed on, so
		/// subscribers can tell which manager reported them.
		/// </summary>
		private void OnClusterStatusChanged(object sender, AsyncMessage<Model.ClusterStatus> status)
		{
			status.Message.ManagerStatus.Endpoint = _clusterConnection.ManagerEndpoint;
			OnClusterStatusReceived(new ClusterStatusReceivedEventArgs(status.Message));
		}

		private void ClusterConnectionOnDataStreamConnectionChanged(object sender, DataStreamConnectionInfo dataStreamConnectionInfo)
		{
			DataStreamConnectivityChanged?.Invoke(this, dataStreamConnectionInfo);
		}

		/// <summary>
		/// Guards _communicationSession between the connection's status callback and callers of
		/// Communicate.
		/// </summary>
		private readonly object _sync = new object();
		/// <summary>
		/// Every ready notification builds a new session over the manager connection in the event,
		/// and a not-ready one clears it. The connectivity event is raised after the lock is
		/// released, so handlers that call Communicate do not deadlock.
		/// </summary>
		private void OnClusterConnectionStatusChanged(object sender, ClusterConnectionStatusChangedArgs e)
		{
			lock (_sync)
			{
				_communicationSession = e.IsReady ? new CommunicationSession(this, e.ManagerConnection, _serializationContext, _configuration) : null;
			}

			OnClusterConnectivityChanged(new ClusterConnectivityChangedEventArgs(e.IsReady));
		}

		/// <summary>
		/// The machine id for the event args is taken from the metrics themselves.
		/// </summary>
		private void ClusterOnMetricsUpdated(object sender, MachineMetrics machineMetrics)
		{
			OnMachineMetricsReceived(new MachineMetricsReceivedEventArgs(machineMetrics, machineMetrics.MachineId));
		}

		/// <summary>
		/// Dispatches on the runtime type of the message. An error is reported first and on its
		/// own, so a message that carries both an error and a payload produces both events.
		/// </summary>
		private void ClusterOnAsyncMessage(object sender, AsyncMessage<object> o)
		{
			var message = o.Message;
			if (o.Error != null)
			{
				OnAsyncError(o.Error);
			}

			// A status message is routed through the same path as the StatusChanged event, so both
			// sources raise ClusterStatusReceived in the same way.
			if (message is Model.ClusterStatus)
			{
				var status = (Model.ClusterStatus)o.Message;
				status.ManagerStatus.Endpoint = _clusterConnection.ManagerEndpoint;
				OnClusterStatusChanged(sender, new AsyncMessage<Model.ClusterStatus>(status, o.Error));
			}

			// Progress carries exactly two storage slots; they become a two-element StorageStatus
			// array. The machine id is MachineId.Zero because the packet does not name a machine.
			if (message is NetPacketOperationProgress)
			{
				var progress = ((NetPacketOperationProgress)message).OperationProgress;
				NetStorageStatus netStorageStatus1 = ((NetPacketOperationProgress)message).StorageStatus1;
				NetStorageStatus netStorageStatus2 = ((NetPacketOperationProgress)message).StorageStatus2;
				OnCurrentOperationProgressChanged(new MachineOperationProgressChangedEventArgs(MachineId.Zero, progress)
				{
					StorageStatus = new[] { new StorageStatus { FreeSpace = netStorageStatus1.FreeSpace, Location = netStorageStatus1.Location, RecordingTimeLeft = netStorageStatus1.RecordingTimeLeft}, new StorageStatus { FreeSpace = netStorageStatus2.FreeSpace, Location = netStorageStatus2.Location, RecordingTimeLeft = netStorageStatus2.RecordingTimeLeft} }
				});
				// Returning here skips the settings check below. A message can match only one of
				// the type tests, so nothing is lost.
				return;
			}



			// Builds one parameter object per device definition and fills it with the default
			// values sent by the manager.
			if (message is NetNotificationSettingUpdated)
			{
				List<DeviceParametersInfo> deviceParameters = new List<DeviceParametersInfo>();
				foreach (var deviceParametersDefinitionWithValues in ((NetNotificationSettingUpdated)message).Definitions)
				{
					DeviceParameters parameters = _serializationContext.CreateCaptureDeviceParameters(deviceParametersDefinitionWithValues.DeviceId.Type, deviceParametersDefinitionWithValues.Definition);
					// Devices whose parameter object cannot be created are skipped without an
					// error. LoadDeviceSettings throws in the same case.
					if (parameters != null)
					{
						deviceParameters.Add(new DeviceParametersInfo(deviceParametersDefinitionWithValues.DeviceId, parameters));
						// The info was added to the list before the defaults are written, but it
						// holds the same parameters object, so the defaults are still visible in
						// the event.
						foreach (var deviceParametersDefinitionWithValuesDefaultValue in deviceParametersDefinitionWithValues.DefaultValues)
						{
							parameters[deviceParametersDefinitionWithValuesDefaultValue.Key] = deviceParametersDefinitionWithValuesDefaultValue.Value;
						}
					}
				}

				OnSettingsUpdated(new DeviceSettingsUpdatedEventArgs() { Parameters = deviceParameters.ToArray() });
			}
		}
		/// <summary>
		/// Pass-through to the connection; the communicator keeps no copy of the flag.
		/// </summary>
		public bool SuspendReceive { get { return _clusterConnection.SuspendReceive; } set { _clusterConnection.SuspendReceive = value; } }

		/// <summary>
		/// Read by GetConfiguration to mark machines whose data stream is currently connected.
		/// </summary>
		public MachineId[] ConnectedDataStreams { get { return _clusterConnection.ConnectedDataStreams; } }

		/// <summary>
		/// Only subscribes to the connection. Nothing is received until Start is called, and no
		/// session exists until the connection reports it is ready.
		/// </summary>
		public ClusterCommunicator(ClusterConnection clusterConnection, Configuration configuration,
			INetSerializationContext serializationContext)
		{
			PlaybackEventsSink = new EventAggregator();
			_newPreviewFrameEvent = PlaybackEventsSink.GetEvent<NewPreviewFrameEvent>();
			_clusterConnection = clusterConnection;
			_configuration = configuration;
			_serializationContext = serializationContext;
			// The six subscriptions are never removed; Dispose disposes the connection instead.
			_clusterConnection.AsyncMessage += ClusterOnAsyncMessage;
			_clusterConnection.MetricsUpdated += ClusterOnMetricsUpdated;
			_clusterConnection.DataBlock += ClusterOnDataBlock;
			_clusterConnection.StatusChanged += OnClusterStatusChanged;
			_clusterConnection.ConnectionStatusChanged += OnClusterConnectionStatusChanged;
			_clusterConnection.DataStreamConnectionChanged += ClusterConnectionOnDataStreamConnectionChanged;
		}

		/// <summary>
		/// Same result as Communicate, including the exceptions when no session exists.
		/// </summary>
		public Task<ICommunicationSession> ConfigCommunicate()
		{
			return Communicate();
		}

		public void Start()
		{
			_clusterConnection.Start();
		}

		/// <summary>
		/// Returns the current session as an already completed task. It does not wait for a
		/// connection, so callers must wait for ClusterConnectivityChanged with a ready state or
		/// handle the exceptions.
		/// </summary>
		public Task<ICommunicationSession> Communicate()
		{
			if (_clusterConnection == null)
			{
				throw new InvalidOperationException("No cluster has been selected");
			}

			lock (_sync)
			{
				if (_communicationSession == null)
				{
					throw new InvalidOperationException("Cluster is not connected");
				}

				// Returning inside the lock is fine because Task.FromResult completes at once; the
				// caller still receives the session object that is shared.
				return Task.FromResult(_communicationSession);
			}
		}

		/// <summary>
		/// Recovery commands go straight through the connection and do not need a session, so they
		/// work while the manager is not ready.
		/// </summary>
		public Task RestartMachine(MachineId machineId, bool hardReset)
		{
			return _clusterConnection.SendRecoveryCommand(machineId, hardReset ? RecoverControlType.HardReset : RecoverControlType.SoftReset);
		}

		/// <summary>
		/// Unlike RestartMachine, no machine id is given, so the quit command is sent without a
		/// target machine.
		/// </summary>
		public async Task QuitSoftwareCluster()
		{
			await _clusterConnection.SendRecoveryCommand(RecoverControlType.QuitSoftware);
		}

		/// <summary>
		/// Wraps the raw data block and releases the wrapper in the finally block on every path:
		/// early returns, frames with no notification, stream types that are not handled, and
		/// exceptions.
		/// </summary>
		private void ClusterOnDataBlock(object sender, DataFrameReceivedEventArgs e)
		{
			var container = new DataFrame(e.Data);
			try
			{

			if (e.StreamType == StreamType.Live)
			{
				// The numeric device id and the wire device type from the frame header are
				// combined into a model DeviceId.
				var deviceId = new DeviceId((int)e.DeviceHeader.DeviceId, _serializationContext.GetDeviceType(e.DeviceHeader.DeviceType));
				var notification = _serializationContext.CreateStreamingFrameNotification((byte[])e.DataHeader,
					container, deviceId, e.DeviceHeader.StreamId);
				
				// When no notification can be built, the frame is dropped and only released.
				if (notification != null)
				{
					_newPreviewFrameEvent.Publish(notification);
					return;
				}
			}
			else if (e.StreamType == StreamType.Telemetery && e.DataHeader != null)
			{
				// For telemetry the data header is cast to TelemetryStreamHeader, so other header
				// types would throw here. Frames without a header are ignored by the condition
				// above.
				var header = (TelemetryStreamHeader)e.DataHeader;
				// The machine is known only when the sender is a DataConnection; otherwise
				// MachineId.Zero is reported.
				MachineId machineId = (sender as DataConnection)?.MachineId ?? MachineId.Zero;
				using (Stream ms = container.GetStream())
				{
					// Only value blocks are parsed; any other telemetry data type is released
					// without an event.
					if (header.DataType != TelemetryStreamHeader.ValueType.Values)
					{
						return;
					}
					// The parser reads from the frame's stream, which the using block disposes
					// before the finally releases the frame.
					var telemetry = TelemetryParser.Current.Parse(ms, _serializationContext);
					OnTelemetryReceived(new TelemetryReceivedEventArgs(machineId, telemetry));
				}
			}


			}
			finally
			{
				container.Release();
			}
		}

		/// <summary>
		/// The On... methods below raise the matching event with this object as sender and do
		/// nothing when no handler is attached. They are virtual so subclasses can intercept them.
		/// </summary>
		protected virtual void OnClusterConnectivityChanged(ClusterConnectivityChangedEventArgs e)
		{
			ClusterConnectivityChanged?.Invoke(this, e);
		}

		protected virtual void OnMachineMetricsReceived(MachineMetricsReceivedEventArgs e)
		{
			MachineMetricsReceived?.Invoke(this, e);
		}

		protected virtual void OnClusterStatusReceived(ClusterStatusReceivedEventArgs e)
		{
			ClusterStatusReceived?.Invoke(this, e);
		}

		protected virtual void OnTelemetryReceived(TelemetryReceivedEventArgs e)
		{
			TelemetryReceived?.Invoke(this, e);
		}

		protected virtual void OnCurrentOperationProgressChanged(MachineOperationProgressChangedEventArgs e)
		{
			CurrentOperationProgressChanged?.Invoke(this, e);
		}

		protected virtual void OnAsyncError(ClusterError e)
		{
			AsyncError?.Invoke(this, e);
		}

		protected virtual void OnSettingsUpdated(DeviceSettingsUpdatedEventArgs e)
		{
			SettingsUpdated?.Invoke(this, e);
		}

		

		/// <summary>
		/// Disposes only the connection. Events and the current session reference are left as they
		/// are.
		/// </summary>
		public void Dispose()
		{
			_clusterConnection?.Dispose();
		}

		/// <summary>
		/// Wraps one manager connection. Each method sends one or more command packets and turns
		/// the response objects into model types.
		/// </summary>
		private class CommunicationSession : ICommunicationSession
		{
			private readonly ClusterCommunicator _communicator;
			private readonly ManagerConnection _connection;
			private readonly Configuration _configuration;
			private readonly INetSerializationContext _serializationContext;
			/// <summary>
			/// Bits of the playback request flags word. The low bits select behaviour, and the feed
			/// delay occupies the upper 16 bits.
			/// </summary>
			private const uint pbReqFlag_StickToLeft = 0x0001u;
			private const uint pbReqFlag_StickToRight = 0x0002u;
			private const uint pbReqFlag_Cancel = 0x0004u;
			private const uint pbReqFlag_StreamParamValid = 0x0008u;
			private const uint pbReqFlag_UpdateSpeed = 0x0010u;
			private const uint pbReqFlag_Seek = 0x0020u;
			private const uint pbReqFlag_SingleFrame = 0x0040u;
			/// <summary>
			/// Mask and shift together place the feed delay in bits 16 to 31.
			/// </summary>
			private const uint pbReqFlag_FeedDelayMask = 0xFFFF0000u;
			private const int pbReqFlag_FeedDelayShift = 16;


			public CommunicationSession(ClusterCommunicator communicator, ManagerConnection connection, INetSerializationContext serializationContext,
				Configuration configuration)
			{
				_communicator = communicator;
				_connection = connection;
				_serializationContext = serializationContext;
				_configuration = configuration;
			}

			/// <summary>
			/// The first response object is cast directly to ClusterConfiguration; a reply of
			/// another type throws InvalidCastException.
			/// </summary>
			public async Task<ClusterConfiguration> GetConfiguration()
			{
				var response = await _connection.SendCommand(new NetPacketConfigRequest());
				var config = (ClusterConfiguration)(response.Responses[0]);
				if (config.Machines != null)
				{
					// Machines whose id appears among the connected data streams are marked
					// Connected. Others keep whatever state the reply carried.
					var dataMachines = _communicator.ConnectedDataStreams;
					foreach (var machine in config.Machines)
					{
						if (dataMachines.Contains(machine.Id))
						{
							machine.DataConnectionState = MachineConnectionState.Connected;
						}
					}
				}


				return config;
			}

			/// <summary>
			/// Unlike GetConfiguration, a wrong response type is turned into a plain Exception with
			/// a message.
			/// </summary>
			public async Task<Model.ClusterStatus> QueryStatus()
			{
				var response = await _connection.SendCommand(new NetPacketStatusRequest());
				var status = response.Responses[0] as Model.ClusterStatus;
				if (status == null)
				{
					throw new Exception("Invalid response to status request");
				}

				return status;
			}

			/// <summary>
			/// Casts the first response directly; an empty or mismatched reply throws.
			/// </summary>
			public async Task<string> GetGeneralStoragePath()
			{
				return ((NetPacketResponseGeneralStoragePath)(await _connection.SendCommand(new NetPacketGetGeneralStoragePath())).Responses[0]).Path;

			}

			/// <summary>
			/// Sends one set packet per runtime device type, awaiting each in turn. The returned
			/// infos are the concatenated replies in group order.
			/// </summary>
			public async Task<DeviceParametersInfo[]> ChangeDeviceParameters(DeviceParametersGroup[] groups, IDeviceParameterDefinitionResolver definitionResolver)
			{
				// Grouping key is the concrete type of each group's device, because the wire
				// device type is derived from it.
				var groupsByType = groups.GroupBy(x => new { Type = x.Device.GetType() });
				List<DeviceParametersInfo> infos = new List<DeviceParametersInfo>();
				foreach (var deviceGroup in groupsByType)
				{
					var response = await _connection.SendCommand(
						new NetPacketDeviceParametersSet()
						{
							DeviceType = _serializationContext.GetNetDeviceType(deviceGroup.Key.Type),
							DeviceCount = deviceGroup.Count(),
							DefinitionResolver = new NetParametersDefinitionResolver(definitionResolver),
							DeviceSettings = deviceGroup.Select(x => new DeviceSettings()
							{
								Id = x.Device.Id.Id,
								Count = x.Parameters.Length,
								Settings = x.Parameters.Select(ConvertDeviceSettings).ToArray()
							})
								.ToArray()
						});
					// The reply is expected to be a list of per-device parameter responses, which
					// are parsed with the same resolver that was sent.
					infos.AddRange(ParseDeviceParametersResponse((List<NetPacketResponseDeviceParameters>)response.Responses[0], definitionResolver));
				}

				return infos.ToArray();
			}


			/// <summary>
			/// An action is sent as a parameter set for a single device, with the action id used as
			/// the setting id and the value converted like any other setting.
			/// </summary>
			public async Task<DeviceParametersInfo[]> ExecuteAction(ICaptureDevice captureDevice, int actionId, object value, IDeviceParameterDefinitionResolver definitionResolver)
			{
				var response = await _connection.SendCommand(
					new NetPacketDeviceParametersSet
					{
						DeviceType = _serializationContext.GetNetDeviceType(captureDevice.GetType()),
						DeviceCount = 1,
						DefinitionResolver = new NetParametersDefinitionResolver(definitionResolver),
						DeviceSettings = new[]
						{
							new DeviceSettings()
							{
								Id = captureDevice.Id.Id,
								Count = 1,
								Settings = new[]
								{
									ConvertDeviceSettings(new KeyValuePair<int, object>(actionId, value))
								}
							}
						}
					});
				var actionResponse = (List<NetPacketResponseDeviceParameters>)response.Responses[0];
				return ParseDeviceParametersResponse(actionResponse, definitionResolver).ToArray();
			}

			/// <summary>
			/// Maps a setting value to an integer or floating wire value. Integer types and bool
			/// become the integer form, with true as 1 and false as 0. float and double become the
			/// floating form. Any other type throws, and a null value throws NullReferenceException
			/// when its type is read for the message.
			/// </summary>
			private object ConvertDeviceSettings(KeyValuePair<int, object> setting)
			{
				if (setting.Value is long)
				{
					return new DeviceSettingsIntValue { Id = setting.Key, Value = (long)setting.Value };
				}
				if (setting.Value is int)
				{
					return new DeviceSettingsIntValue { Id = setting.Key, Value = (int)setting.Value };
				}
				if (setting.Value is bool)
				{
					return new DeviceSettingsIntValue { Id = setting.Key, Value = (bool)setting.Value ? 1 : 0 };
				}
				if (setting.Value is float)
				{
					return new DeviceSettingsDoubleValue { Id = setting.Key, Value = (float)setting.Value };
				}
				if (setting.Value is double)
				{
					return new DeviceSettingsDoubleValue { Id = setting.Key, Value = (double)setting.Value };
				}

				// An IPAddress is sent as its numeric Address property.
				if (setting.Value is IPAddress)
				{
					var ipAddress = (IPAddress)setting.Value;
					return new DeviceSettingsIntValue { Id = setting.Key, Value = ipAddress.Address };
				}

				// A string is packed little-endian into one long from its first eight ASCII bytes.
				// For example "ab" becomes 0x61 | 0x62 << 8 = 0x6261. Characters after the eighth
				// are dropped, and characters outside ASCII become the encoder's replacement byte.
				if (setting.Value is string)
				{
					var s = 0L;
					var bytes = System.Text.Encoding.ASCII.GetBytes((string)setting.Value);
					for (int i = 0; i < Math.Min(8, bytes.Length); i++)
					{
						// Widening to long before shifting keeps bytes 4 to 7 from overflowing a
						// 32-bit int shift.
						s |= (((long)bytes[i]) << (i * 8));
					}
					return new DeviceSettingsIntValue { Id = setting.Key, Value = s };
				}

				throw new InvalidOperationException(string.Format("Unsupported type {0} for device settings", setting.Value.GetType()));
			}

			/// <summary>
			/// Adapts the caller's resolver to the interface that the packet serializer asks for
			/// definitions through.
			/// </summary>
			private class NetParametersDefinitionResolver : INetParametersDefinitionResolver
			{
				private readonly IDeviceParameterDefinitionResolver _resolver;

				public NetParametersDefinitionResolver(IDeviceParameterDefinitionResolver resolver)
				{
					_resolver = resolver;
				}

				public DeviceParameterDefinition GetDefinition(Model.DeviceId deviceId)
				{
					return _resolver.GetParametersDefinition(deviceId);
				}
			}

			/// <summary>
			/// Fetches the definitions and default values for every device of the type and builds
			/// one filled parameter object per device.
			/// </summary>
			public async Task<DeviceParametersInfo[]> LoadDeviceSettings(Type deviceType, IDeviceParameterDefinitionResolver resolver)
			{
				var result = new List<DeviceParametersInfo>();
				var netDeviceType = _serializationContext.GetNetDeviceType(deviceType);
				var response = await _connection.SendCommand(new NetPacketDeviceParametersGetList { DeviceType = netDeviceType });
				var deviceParameterResponses = (DeviceParametersDefinitionWithValues[])(response.Responses[0]);
				foreach (var deviceResponse in deviceParameterResponses)
				{
					var settings = _serializationContext.CreateCaptureDeviceParameters(deviceType, 
						deviceResponse.Definition);
					// A null here means the serialization context cannot build parameters for this
					// type, which is reported against the deviceType argument.
					if (settings == null) throw new ArgumentOutOfRangeException("deviceType", deviceType, null);
					result.Add(new DeviceParametersInfo(deviceResponse.DeviceId, settings));
					foreach (var parameter in deviceResponse.DefaultValues)
					{
						settings[parameter.Key] = parameter.Value;
					}
				}

				return result.ToArray();
			}

			/// <summary>
			/// Builds a parameter object from the resolver's definition for each device in the
			/// reply, then copies the returned values over it. Devices whose parameters cannot be
			/// built are left out, so the result can be shorter than the reply.
			/// </summary>
			private List<DeviceParametersInfo> ParseDeviceParametersResponse(List<NetPacketResponseDeviceParameters> response, IDeviceParameterDefinitionResolver definitionResolver)
			{
				var infos = new List<DeviceParametersInfo>();
				foreach (var netPacketResponseDeviceParameters in response)
				{
					var parameters =
						_serializationContext.CreateCaptureDeviceParameters(netPacketResponseDeviceParameters.DeviceId.Type,
							definitionResolver.GetParametersDefinition(netPacketResponseDeviceParameters.DeviceId));
					if (parameters != null)
					{
						var info = new DeviceParametersInfo(netPacketResponseDeviceParameters.DeviceId, parameters);
						foreach (var deviceParameter in netPacketResponseDeviceParameters.Parameters)
						{
							info.Parameters[deviceParameter.Key] = deviceParameter.Value;
						}

						infos.Add(info);
					}
				}

				return infos;
			}

			/// <summary>
			/// Takes the first string array in the reply; when there is none, an empty array is
			/// returned instead of throwing.
			/// </summary>
			public async Task<string[]> GetDirectoryList(string path)
			{
				return (await _connection.SendCommand(new NetPacketGetDirectoryList { Path = path }))
						.Responses.OfType<string[]>()
						.FirstOrDefault() ??
						new string[0];
			}

			/// <summary>
			/// The mask with every bit set addresses all capture devices of the type. A reply
			/// without a parameter list yields an empty array.
			/// </summary>
			public async Task<DeviceParametersInfo[]> ApplyDefferedParameters(Type deviceType, IDeviceParameterDefinitionResolver definitionResolver)
			{
				var deviceParameterResponses = (await _connection.SendCommand(new NetPacketApplyDeferredSettings
				{
					CaptureDeviceMask = ulong.MaxValue,
					DeviceType = _serializationContext.GetNetDeviceType(deviceType),
					DefinitionResolver = new NetParametersDefinitionResolver(definitionResolver)
				}))
				.Responses.OfType<List<NetPacketResponseDeviceParameters>>().FirstOrDefault();
				if (deviceParameterResponses == null)
				{
					return new DeviceParametersInfo[0];
				}
				return ParseDeviceParametersResponse(deviceParameterResponses, definitionResolver).ToArray();

			}

			/// <summary>
			/// Names longer than 64 characters are cut to their first 64 before sending. The name
			/// must not be null, because its Length is read.
			/// </summary>
			public Task SaveDeviceSettings(Type deviceType, string name)
			{
				if (name.Length > 64)
				{
					name = name.Substring(0, 64);
				}

				return
					_connection.SendCommand(new NetPacketSaveSettings
					{
						DeviceType = _serializationContext.GetNetDeviceType(deviceType),
						Name = name
					});
			}

			/// <summary>
			/// Load and Delete send the name unchanged, without the 64-character cut applied by
			/// Save.
			/// </summary>
			public Task LoadDeviceSettings(Type deviceType, string name)
			{
				return
					_connection.SendCommand(new NetPacketLoadSettings
					{
						DeviceType = _serializationContext.GetNetDeviceType(deviceType),
						Name = name
					});
			}

			public Task DeleteDeviceSettings(Type deviceType, string name)
			{
				return
					_connection.SendCommand(new NetPacketDeleteSettings
					{
						DeviceType = _serializationContext.GetNetDeviceType(deviceType),
						Name = name
					});
			}

			/// <summary>
			/// Takes the first string array in the reply and throws when the reply has none.
			/// </summary>
			public async Task<string[]> ListStoredSettings(Type deviceType)
			{
				var response =  (await _connection.SendCommand(new NetPacketLoadSettingsList
				{
					DeviceType = _serializationContext.GetNetDeviceType(deviceType),
				}));
				var nameResponse = response.Responses.OfType<string[]>().FirstOrDefault();
				if (nameResponse == null)
				{
					throw new Exception("Invalid response");
				}

				return nameResponse;
			}

			

			/// <summary>
			/// Takes the first DeviceInfoPack in the reply and throws when there is none.
			/// </summary>
			public async Task<DeviceInfoPack> GetDeviceInfo()
			{
				var deviceInfo =
					(await _connection.SendCommand(new NetPacketGetDeviceInfo()))
						.Responses.OfType<DeviceInfoPack>()
						.FirstOrDefault();
				if (deviceInfo == null)
				{
					throw new Exception("Invalid response");
				}

				return deviceInfo;
			}

			/// <summary>
			/// Converts each device entry to its wire form, narrowing direction, location and
			/// rotation to float.
			/// </summary>
			public Task SetDeviceInfo(DeviceInfoPack pack)
			{
				var netPacket = new NetPacketSetDeviceInfo
				{
					DeviceInfos = pack.DeviceInfos.Select(x => new NetPacketSetDeviceInfo.CaptureDeviceInfoDesc
					{
						DeviceId = x.DeviceId.Id,
						DeviceType = _serializationContext.GetNetDeviceType(x.DeviceId.Type),
						Name = x.Name,
						Position = new DataContracts.DevicePosition()
						{
							Direction = new NetVector3D()
							{
								X = (float)x.Position.Direction.X,
								Y = (float)x.Position.Direction.Y,
								Z = (float)x.Position.Direction.Z
							},
							Location = new NetVector3D()
							{
								X = (float)x.Position.Location.X,
								Y = (float)x.Position.Location.Y,
								Z = (float)x.Position.Location.Z
							},
							Rotation = (float)x.Position.Rotation
						}
					}).ToArray(),
					
				};
				// The count is taken from the built array, so it always matches the number of
				// entries sent.
				netPacket.DeviceCount = netPacket.DeviceInfos.Length;
				return _connection.SendCommand(netPacket);
			}

			/// <summary>
			/// The stream id is chosen by the caller and returned unchanged once the manager
			/// accepts the start packet. The capability bits are cast straight to StreamFlags.
			/// </summary>
			public async Task<ulong> StartPreview(ICaptureDevice device, ulong streamId, uint caps, object streamParameters)
			{
				await _connection.SendCommand(new NetPacketStreamStart
				{
					DeviceType = _serializationContext.GetNetDeviceType(device.Id.Type),
					DeviceId = (uint)device.Id.Id,
					StreamId = streamId,
					uiFlags = (StreamFlags)caps,
					StreamParameters = _serializationContext.GetStreamParametersSerializationProxy(streamParameters)
				});
				return streamId;
			}

			/// <summary>
			/// The device's runtime type selects the wire device type here, while StartPreview uses
			/// device.Id.Type.
			/// </summary>
			public async Task SetStreamParameters(ICaptureDevice device, object streamParameters)
			{
				await _connection.SendCommand(new NetPacketStreamSetParameters
				{
					DeviceType = _serializationContext.GetNetDeviceType(device.GetType()),
					DeviceId = (uint)device.Id.Id,
					StreamParameters = _serializationContext.GetStreamParametersSerializationProxy(streamParameters)
				});
			}

			public async Task StopPreview(ICaptureDevice device)
			{
				await _connection.SendCommand(new NetPacketStreamStop
				{
					DeviceType = _serializationContext.GetNetDeviceType(device.GetType()),
					DeviceId = (uint)device.Id.Id,
				});
			}

			public Task SetLtsStoragePath(string path)
			{
				return
					_connection.SendCommand(new NetPacketSetGeneralStoragePath { Path = path });
			}

			/// <summary>
			/// Builds the flags word from the playback options and sends a single-device request
			/// for the given frame range and step.
			/// </summary>
			public async Task Play(DeviceId deviceId, ulong streamingId, ulong startingFrame, ulong endingFrame, ulong stepTime, int frameDelay, PlaybackFlags playbackFlags, object streamParameters)
			{
				// Stream parameters are always marked valid, because they are always sent with a
				// play request.
				uint flags = pbReqFlag_StreamParamValid;
				// StartAtEnd maps to the seek bit.
				if ((playbackFlags & PlaybackFlags.StartAtEnd) == PlaybackFlags.StartAtEnd)
				{
					flags |= pbReqFlag_Seek;
				}

				if ((playbackFlags & PlaybackFlags.SingleFrame) == PlaybackFlags.SingleFrame)
				{
					flags |= pbReqFlag_SingleFrame;
				}

				if ((playbackFlags & PlaybackFlags.Cancel) == PlaybackFlags.Cancel)
				{
					flags |= pbReqFlag_Cancel;
				}

				if ((playbackFlags & PlaybackFlags.StickLeftBound) == PlaybackFlags.StickLeftBound)
				{
					flags |= pbReqFlag_StickToLeft;
				}

				if ((playbackFlags & PlaybackFlags.StickRightBound) == PlaybackFlags.StickRightBound)
				{
					flags |= pbReqFlag_StickToRight;
				}

				// The feed delay is encoded only when SingleFrame is not requested.
				if ((playbackFlags & PlaybackFlags.SingleFrame) != PlaybackFlags.SingleFrame)
				{
					// Delays above 0xFFFF are clamped to 0xFFFF. For example, 40 becomes
					// 0x00280000, and 70000 becomes 0xFFFF0000.
					flags |= (uint)(Math.Min(frameDelay, 0xFFFF) << pbReqFlag_FeedDelayShift) & pbReqFlag_FeedDelayMask;
				}

				await _connection.SendCommand(new NetPacketPlaybackGetData
				{
					Devices = new[] { new NetPacketPlaybackGetData.DeviceInfo()
					{
						DeviceType = _serializationContext.GetNetDeviceType(deviceId.Type),
						DeviceId = (uint)deviceId.Id,
						StartTime = startingFrame,
						EndTime = endingFrame,
						StepTime = stepTime,
						StreamId = streamingId,
						Flags = flags,
						StreamParameters = _serializationContext.GetStreamParametersSerializationProxy(streamParameters)
					} }
				});
			}

			/// <summary>
			/// Speed changes reuse the playback packet with only the update-speed bit and the delay
			/// set; no frame range or stream parameters are sent.
			/// </summary>
			public async Task ChangeSpeed(DeviceId deviceId, ulong streamingId, ulong stepTime, int frameDelay)
			{
				uint flags = pbReqFlag_UpdateSpeed | ((uint)(Math.Min(frameDelay, 0xFFFF) << pbReqFlag_FeedDelayShift) & pbReqFlag_FeedDelayMask);
				await _connection.SendCommand(new NetPacketPlaybackGetData
				{
					Devices = new[] { new NetPacketPlaybackGetData.DeviceInfo()
					{
						DeviceType = _serializationContext.GetNetDeviceType(deviceId.Type),
						DeviceId = (uint)deviceId.Id,
						StepTime = stepTime,
						StreamId = streamingId,
						Flags = flags,
					} }
				});
			}

			/// <summary>
			/// Stopping sends the playback packet with only the cancel bit for the stream.
			/// </summary>
			public async Task StopPlayback(DeviceId deviceId, ulong streamId)
			{
				uint flags = pbReqFlag_Cancel;
				await _connection.SendCommand(new NetPacketPlaybackGetData
				{
					Devices = new[] { new NetPacketPlaybackGetData.DeviceInfo()
					{
						DeviceType = _serializationContext.GetNetDeviceType(deviceId.Type),
						DeviceId = (uint)deviceId.Id,
						StreamId = streamId,
						Flags = flags,
					} }
				});
			}

			/// <summary>
			/// Media commands take the location and ids from the scene's recording and volume, so
			/// the scene must be attached to both.
			/// </summary>
			public async Task CloseMedia()
			{
				await _connection.SendCommand(new NetPacketCloseMedia());
			}

			/// <summary>
			/// Identifies the scene by location, volume id, recording id and scene id.
			/// </summary>
			public async Task OpenMedia(Scene scene)
			{
				await _connection.SendCommand(new NetPacketOpenMedia
				{
					MediaLocation = scene.Recording.MediaLocation,
					VolumeId = scene.Recording.Volume.Id,
					RecordId = scene.Recording.RecordingId,
					SceneId = scene.SceneId
				});
			}

			/// <summary>
			/// The power commands differ only in the IsPowered value.
			/// </summary>
			public async Task PowerOnDevices()
			{
				await _connection.SendCommand(new NetPacketSetCameraPowerState { IsPowered = true });
			}

			public async Task PowerOffDevices()
			{
				await _connection.SendCommand(new NetPacketSetCameraPowerState { IsPowered = false });
			}

			/// <summary>
			/// Frame capture start and stop packets carry no fields.
			/// </summary>
			public async Task StartCapturingFrames()
			{
				await _connection.SendCommand(new NetPacketPreviewStart());
			}

			public async Task StopCapturingFrames()
			{
				await _connection.SendCommand(new NetPacketPreviewStop());
			}

			public Task SetDebugParameters(int logLevel)
			{
				return _connection.SendCommand(new NetPacketSetDebugParameters { LogLevel = (uint)logLevel });
			}

			/// <summary>
			/// Nested initializers set fields on the sub-objects the packet already holds rather
			/// than replacing them. Motion detection is sent as 1 or 0.
			/// </summary>
			public Task SetRecordingParameters(AcquisitionMode acqMode, Model.Compression compression, MediaContainerFormat container,
				RecordingMode recordingMode, float totalTime, float postRollTime, bool motionDetection, float motionSensitivity, uint photoBurstFrameCount)
			{
				return _connection.SendCommand(new NetPacketSetRecordingParameters
				{
					AcqMode = acqMode,
					RecMode = recordingMode,
					TriggeringParameters =
						{
							TotalTime = totalTime,
							PostRollTime = postRollTime,
							MotionDetection = (uint)(motionDetection ? 1 : 0),
							MotionDetectionSensitivity = motionSensitivity
						},
					PhotoBurstParameters =
						{
							FrameCount = photoBurstFrameCount,
							Reserved = 0,
						},
					Format =
						{
							Compression = compression,
							Container = container
						}
				});
			}

			/// <summary>
			/// Sends both names and ids for the volume, recording and scene in one start packet.
			/// </summary>
			public Task StartRecording(string volumeName, string recordName, string sceneName, Guid volumeId,
				Guid recordId, Guid sceneId)
			{
				return _connection.SendCommand(new NetPacketRecordingStart
				{
					VolumeId = volumeId,
					VolumeName = volumeName,
					RecordingName = recordName,
					SceneName = sceneName,
					RecordingId = recordId,
					SceneId = sceneId
				});
			}

			public Task StopRecording()
			{
				return _connection.SendCommand(new NetPacketRecordingStop());
			}

			/// <summary>
			/// Uses the same scene addressing as OpenMedia.
			/// </summary>
			public Task StartMove(Scene scene)
			{
				return _connection.SendCommand(new NetPacketMoveStart
				{
					MediaLocation = scene.Recording.MediaLocation,
					VolumeId = scene.Recording.Volume.Id,
					RecordId = scene.Recording.RecordingId,
					SceneId = scene.SceneId
				});

			}

			public Task StopBackup()
			{
				return _connection.SendCommand(new NetPacketBackupStop());
			}

			/// <summary>
			/// Groups the devices by type, attaching that type's export settings proxy when one
			/// exists, and sends one export packet for all groups.
			/// </summary>
			public Task StartExport(Scene scene, string destPath, IDeviceMetadata[] captureDevices, ulong start,
				ulong end, uint flags, Dictionary<Type, object> exportSettings)
			{
				// With no devices nothing is sent, and an already completed task is returned.
				if (captureDevices.Length == 0)
				{
					return Task.FromResult<object>(null);
				}

				var deviceGroups = captureDevices.GroupBy(x => x.Id.Type);
				var deviceGroupInfos = new List<NetPacketExportStart.DeviceExportInfo>();
				foreach (var deviceGroup in deviceGroups)
				{
					// TryGetValue leaves settings null for types without an entry, so those groups
					// are sent with no settings, as when exportSettings itself is null.
					object settings;
					if (exportSettings != null)
					{
						exportSettings.TryGetValue(deviceGroup.Key, out settings);
						if (settings != null) settings = _serializationContext.GetExportSettingsSerializationProxy(settings);
					}
					else
					{
						settings = null;
					}
					// Each group carries its wire device type, its device ids and its settings
					// proxy or null.
					deviceGroupInfos.Add(new NetPacketExportStart.DeviceExportInfo(_serializationContext.GetNetDeviceType(deviceGroup.Key),
						deviceGroup.Select(x => x.Id.Id).ToArray(), settings)
					);
				}
				var netPacketExportStart = new NetPacketExportStart
				{
					MediaLocation = scene.Recording.MediaLocation,
					VolumeId = scene.Recording.Volume.Id,
					RecordId = scene.Recording.RecordingId,
					SceneId = scene.SceneId,
					StartTime = start,
					EndTime = end,
					Flags = flags,
					DestPath = destPath,
					Devices = deviceGroupInfos.ToArray()
				};
				return _connection.SendCommand(netPacketExportStart);

			}

			public Task StopExport()
			{
				return _connection.SendCommand(new NetPacketExportStop());
			}

			/// <summary>
			/// The processing settings are always passed through the serialization context, even
			/// when null.
			/// </summary>
			public Task StartProcessing(Scene scene, string destPath, ulong start, ulong end, int flags, object settings)
			{
				object settingsProxy = _serializationContext.GetProcessingSettingsSerializationProxy(settings);
				NetPacketProcessingStart netPacketProcessingStart = new NetPacketProcessingStart
				{
					MediaLocation = scene.Recording.MediaLocation,
					VolumeId = scene.Recording.Volume.Id,
					RecordId = scene.Recording.RecordingId,
					SceneId = scene.SceneId,
					StartTime = start,
					EndTime = end,
					Flags = flags,
					Path = destPath,
					Parameters = settingsProxy
				};
				return _connection.SendCommand(netPacketProcessingStart);
			}

			public Task StopProcessing()
			{
				return _connection.SendCommand(new NetPacketProcessingStop());
			}

			/// <summary>
			/// Takes the first SystemConfiguration in the reply and throws when there is none.
			/// </summary>
			public async Task<SystemConfiguration> GetConfig()
			{
				var response = await _connection.SendCommand(new NetPacketGetConfigList());
				var configRepsonse = response
					.Responses.OfType<SystemConfiguration>()
					.FirstOrDefault();
				if (configRepsonse == null)
				{
					throw new Exception("Invalid response");
				}

				return configRepsonse;
			}

			/// <summary>
			/// Converts the parameters to wire settings, leaving out null values and parameters
			/// whose definition is read-only. A key missing from the definition would fail on
			/// Find's result.
			/// </summary>
			private IEnumerable<object> ConvertConfigSettings(EntityConfiguration entityConfig)
			{
				return entityConfig.Parameters.Where(x => (x.Value != null && !entityConfig.Definition.ParametersDefinition.Find(x.Key).IsReadOnly)).Select(ConvertDeviceSettings);
			}

			/// <summary>
			/// Flattens the configuration into nodes. Node 0 holds the system-wide settings, then
			/// there is one node per machine, so the node count is the number of machines plus one.
			/// </summary>
			public Task UploadConfig(Model.SystemConfiguration configuration)
			{
				var netPacketPushConfig = new NetPacketPushConfig();
				netPacketPushConfig.NodeCount = configuration.Machines.Count + 1;
				var entities = new List<DeviceSettings>();

				// System-level settings go in the node with id 0, ahead of every machine.
				var systemSettings = ConvertConfigSettings(configuration).ToArray();
				entities.Add(new DeviceSettings() { Id = 0, Count = systemSettings.Length, Settings = systemSettings });
				foreach (var machine in configuration.Machines)
				{
					var settings = new List<object>();
					settings.AddRange(ConvertConfigSettings(machine));
					// Each hardware entry and each capture device is preceded by an integer
					// setting whose id and value are both its definition id, followed by its own
					// settings. A machine's settings list therefore interleaves these id entries
					// with the entries that follow them.
					foreach (var hardware in machine.CaptureHardware)
					{
						settings.Add(new DeviceSettingsIntValue
						{
							Id = hardware.Definition.Id,
							Value = hardware.Definition.Id
						});
						settings.AddRange(ConvertConfigSettings(hardware));
						foreach (var capDevice in hardware.Devices)
						{
							settings.Add(new DeviceSettingsIntValue
							{
								Id = capDevice.Definition.Id,
								Value = capDevice.Definition.Id
							});
							settings.AddRange(ConvertConfigSettings(capDevice));

						}

					}

					// The machine node is keyed by the machine id, and its count is the number of
					// flattened entries.
					entities.Add(new DeviceSettings()
					{
						Count = settings.Count,
						Id = machine.MachineId.Id,
						Settings = settings.ToArray()
					});
					// ToArray has already copied the list, so clearing it does not affect the node
					// just added.
					settings.Clear();

				}

				netPacketPushConfig.Nodes = entities.ToArray();
				return _connection.SendCommand(netPacketPushConfig);
			}

			public Task Quit()
			{
				return _connection.SendCommand(new NetPacketQuit());
			}

			/// <summary>
			/// Takes the first MachineLog array in the reply and throws when there is none.
			/// </summary>
			public async Task<MachineLog[]> GetLogs()
			{
				var response = await _connection.SendCommand(new NetPacketLogGet());
				var res = response
					.Responses.OfType<MachineLog[]>()
					.FirstOrDefault();
				if (res == null)
				{
					throw new Exception("Invalid response");
				}

				return res;
			}

			/// <summary>
			/// Triggering and calibration packets carry no fields.
			/// </summary>
			public Task TriggerRecording()
			{
				return _connection.SendCommand(new NetPacketTriggerRecording());
			}

			public Task CalibrateMotionDetection()
			{
				return _connection.SendCommand(new NetPacketCalibrateMotionDetection());
			}

			/// <summary>
			/// Nothing to release; the session does not own the manager connection.
			/// </summary>
			public void Dispose()
			{
			}

			/// <summary>
			/// Renaming addresses the target by GUID level, with Guid.Empty for every level below
			/// it. A volume rename sends empty record and scene ids, and a record rename sends an
			/// empty scene id.
			/// </summary>
			public async Task RenameVolume(MediaLocation location, Guid volumeId, string newName)
			{
				await _connection.SendCommand(new NetPacketRename { MediaLocation = location, VolumeGuid = volumeId, RecordGuid = Guid.Empty, SceneGuid = Guid.Empty, NewName = newName });
			}

			public async Task RenameRecord(MediaLocation location, Guid volumeId, Guid recordId, string newName)
			{
				await _connection.SendCommand(new NetPacketRename { MediaLocation = location, VolumeGuid = volumeId, RecordGuid = recordId, SceneGuid = Guid.Empty, NewName = newName });
			}

			public async Task RenameScene(MediaLocation location, Guid volumeId, Guid recordId, Guid sceneId, string newName)
			{
				await _connection.SendCommand(new NetPacketRename { MediaLocation = location, VolumeGuid = volumeId, RecordGuid = recordId, SceneGuid = sceneId, NewName = newName });
			}

			/// <summary>
			/// Notes are attached to the scene by the same four-part address used by the media
			/// commands.
			/// </summary>
			public async Task UpdateNotes(Scene scene, string notes)
			{
				await _connection.SendCommand(new NetPacketSetNotes
				{
					MediaLocation = scene.Recording.MediaLocation,
					VolumeGuid = scene.Recording.Volume.Id,
					RecordGuid = scene.Recording.RecordingId,
					SceneGuid = scene.SceneId,
					Notes = notes
				});
			}

			/// <summary>
			/// The four ids are sent as given; which levels may be empty is left to the manager.
			/// </summary>
			public async Task DeleteMedia(MediaLocation location, Guid volumeId, Guid recordId, Guid sceneId)
			{
				await _connection.SendCommand(new NetPacketMediaDelete
				{
					Location = location, VolumeGuid = volumeId, RecordGuid = recordId, SceneGuid = sceneId
				});
			}

			/// <summary>
			/// An empty reply and a reply without a metadata array are both reported as missing
			/// media info.
			/// </summary>
			public async Task<DeviceRecordingMetadata[]> GetMediaExtInfo(MediaLocation location, Guid volumeId, Guid recordId, Guid sceneId)
			{
				var rs = await _connection.SendCommand(new NetPacketMediaExtInfo
				{
					Location = location, VolumeGuid = volumeId, RecordGuid = recordId, SceneGuid = sceneId
				});
				if (rs.Responses.Length < 1)
				{
					throw new Exception("Missing media info in the response");
				}
				var recordingInfoResponse = rs.Responses.OfType<DeviceRecordingMetadata[]>().FirstOrDefault();
				if (recordingInfoResponse == null)
				{
					throw new Exception("Missing media info in the response");
				}

				return recordingInfoResponse;
			}

			/// <summary>
			/// Requests the media list and builds scene objects, each linked to a shared Recording.
			/// Only scenes at the requested location are returned.
			/// </summary>
			public async Task<MediaList> EnumerateMedia(MediaLocation location, Guid? recordId, Guid? sceneId)
			{
				// When either a record or a scene filter is given, a fixed non-empty volume id is
				// sent; otherwise the volume id is empty. Missing filters become Guid.Empty.
				var rs = await _connection.SendCommand(new NetPacketMediaEnum
				{
					Location = location,
					VolumeId = (recordId.HasValue || sceneId.HasValue) ? new Guid("631F662B-AB08-4BB4-B2BE-7A5DA9C215EF") : Guid.Empty,
					RecordId = recordId ?? Guid.Empty,
					SceneId = sceneId ?? Guid.Empty
				});
				if (rs.Responses.Length < 1)
				{
					throw new Exception("Missing media list in the response");
				}

				var mediaListResponse = rs.Responses.OfType<NetMediaList[]>().FirstOrDefault();
				// Only the first media list is used; a null or empty array throws.
				if (mediaListResponse == null || mediaListResponse.Length == 0)
				{
					throw new Exception("Missing media list in the response");
				}

				// Scenes are grouped per media location, even though only the requested location's
				// group is returned.
				var results = new Dictionary<MediaLocation, List<Scene>>();
				// Keyed by location and recording id, so items that repeat a recording share one
				// Recording, and its Scenes list collects them all.
				var recordingMap = new Dictionary<Tuple<MediaLocation, Guid>, Recording>();
				// Upper bound for TimeSpan.FromMilliseconds, which throws on values at or above
				// it.
				var maxDurationMs = TimeSpan.MaxValue.TotalMilliseconds;
				foreach (var item in mediaListResponse[0].Items)
				{
					List<Scene> scenes;
					if (!results.TryGetValue(item.MediaLocation, out scenes))
					{
						scenes = new List<Scene>();
						results[item.MediaLocation] = scenes;
					}

					Recording recording;
					var key = new Tuple<MediaLocation, Guid>(item.MediaLocation, item.Id);
					if (!recordingMap.TryGetValue(key, out recording))
					{
						// Volume and recording are built from the item's own fields, with the
						// recording time converted to local time.
						recording = new Model.Recording(item.MediaLocation, new Volume(item.VolumeId, item.VolumeName), item.Id,
							item.Name, item.Time.ToLocalTime());
						recordingMap[key] = recording;
					}

					foreach (var scene in item.Scenes)
					{
						// The raw duration is divided by 1000 and then used as milliseconds.
						var durationMs = scene.Duration / 1000;

						// Durations too large for a TimeSpan become TimeSpan.Zero instead of
						// throwing. The scene status is built from the media flags, the frame
						// bounds and the configuration.
						var s = new Scene(scene.Id, recording, scene.Name, scene.Time.ToLocalTime(), durationMs >= maxDurationMs ? TimeSpan.Zero : TimeSpan.FromMilliseconds(durationMs))
						{
							Note = scene.Notes,
							Status = new SceneStatus(scene.MediaFlags, scene.MinFrames, scene.MaxFrames, _configuration),
							MinFrames = scene.MinFrames,
							MaxFrames = scene.MaxFrames
						};
						// The same scene object goes into both the recording and the per-location
						// list.
						recording.Scenes.Add(s);
						scenes.Add(s);
					}
				}

				// The storage status comes from the first list but is labelled with the requested
				// location, not the items' locations.
				var storageStatus = new StorageStatus()
				{
					FreeSpace = mediaListResponse[0].StorageStatus.FreeSpace,
					RecordingTimeLeft = mediaListResponse[0].StorageStatus.RecordingTimeLeft,
					Location = location
				};
				List<Scene> filteredResults;
				if (results.TryGetValue(location, out filteredResults))
				{
					return new MediaList(location, storageStatus, filteredResults.ToArray());

				}

				// A location with no items still returns a MediaList, with the storage status and
				// no scenes.
				return new MediaList(location, storageStatus, new Scene[0]);
			}
		}

		
	}
}
