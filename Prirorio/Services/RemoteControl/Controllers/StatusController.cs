/*
 * Serves the remote-control status endpoint, which builds a status snapshot from three remote
 * queries and can long-poll until that snapshot changes. Each waiting request registers a
 * PendingNotification that holds its reference status, then subscribes to the status-notification
 * event. Each event, and the initial check, runs ProcessPendingNotifications. That method lets at
 * most one background run of CollectStatus go at a time and folds events that arrive mid-run into
 * one follow-up run. A run completes every waiter whose reference differs from the fresh snapshot.
 * The waiter then returns either that snapshot or, on timeout, its own reference.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using EmbedIO.WebApi;
using EmbedIO.Routing;

using Prirorio.Model;
using Newtonsoft.Json;
using Prism.Events;
using Prirorio.Services.RemoteControl.Requests;

namespace Prirorio.Services.RemoteControl.Controllers
{
	internal class StatusController : WebApiController
	{
		public class Status
		{
			[JsonProperty("is_ready")]
			public bool IsReady { get; set; }

			[JsonProperty("state")]
			public GeneralState? GeneralState { get; set; }

			[JsonProperty("capture_devices_powered")]
			public bool CaptureDevicesPowered { get; set; }

			[JsonProperty("general_storage_is_full")]
			public bool GeneralStorageIsFull { get; set; }

			[JsonProperty("recording_storage_is_full")]
			public bool RecordingStorageIsFull { get; set; }

			[JsonProperty("ready_for_recording")]
			public bool IsReadyForRecording { get; set; }

			/// <summary>
			/// Compares all six fields. A null GeneralState equals only another null, which is the
			/// state of a snapshot taken while not ready.
			/// </summary>
			private bool Equals(Status other)
			{
				return IsReady == other.IsReady
				        && GeneralState == other.GeneralState
				        && CaptureDevicesPowered == other.CaptureDevicesPowered
				        && GeneralStorageIsFull == other.GeneralStorageIsFull
				        && RecordingStorageIsFull == other.RecordingStorageIsFull
				        && IsReadyForRecording == other.IsReadyForRecording;
			}

			public override bool Equals(object obj)
			{
				if (ReferenceEquals(null, obj)) return false;
				if (ReferenceEquals(this, obj)) return true;
				// The exact-type check means an instance of a derived type never equals a Status,
				// even with identical fields.
				if (obj.GetType() != this.GetType()) return false;
				return Equals((Status) obj);
			}

			public override int GetHashCode()
			{
				// Multiplying by 397 may overflow, and unchecked lets it wrap instead of throwing.
				// It hashes the same six fields Equals compares, so equal statuses hash equally.
				unchecked
				{
					var hashCode = IsReady.GetHashCode();
					hashCode = (hashCode * 397) ^ GeneralState.GetHashCode();
					hashCode = (hashCode * 397) ^ CaptureDevicesPowered.GetHashCode();
					hashCode = (hashCode * 397) ^ GeneralStorageIsFull.GetHashCode();
					hashCode = (hashCode * 397) ^ RecordingStorageIsFull.GetHashCode();
					hashCode = (hashCode * 397) ^ IsReadyForRecording.GetHashCode();
					return hashCode;
				}
			}
		}

		readonly RmtQueryService _rmtQueryService;
		readonly RmtEventAggregator _eventAggregator;
		readonly Configuration _configuration;

		/// <summary>
		/// Set when an event arrives while a run is in progress, so one more run follows it.
		/// Guarded by _sync.
		/// </summary>
		bool _statusChanged;
		bool _notificationsProcessing;

		class PendingNotification
		{
			public Status Status { get; set; }
			public TaskCompletionSource<Status> Completion { get; set; } = new TaskCompletionSource<Status>();
		}

		List<PendingNotification> _pendingNotifications = new List<PendingNotification>();
		object _sync = new object();

		public StatusController(RmtQueryService rmtQueryService, RmtEventAggregator eventAggregator, Configuration config)
		{
			_rmtQueryService = rmtQueryService;
			_eventAggregator = eventAggregator;
			_configuration   = config;
		}

		[Route(EmbedIO.HttpVerbs.Get, "/")]
		public async Task<RmtSimpleResponse<Status>> GetStatus([QueryField] int? timeout)
		{
			var status = await CollectStatus();
			// A query error is returned at once, without waiting.
			if (status.Error != null)
				return status;

			if(!timeout.HasValue || timeout <= 0)
				return status;

			// The freshly collected status is the reference, so the caller waits for the next
			// change from now. For example, timeout=5000 waits up to five seconds before returning
			// this same snapshot.
			return await GetStatusNotification(status, timeout.Value);
		}

		[Route(EmbedIO.HttpVerbs.Post, "/wait")]
		public Task<RmtSimpleResponse<Status>> WaitForStatus([JsonData] Status userStatus, [QueryField] int? timeout)
		{
			// Without a positive timeout, userStatus is ignored and the current status is
			// returned.
			if (!timeout.HasValue || timeout <= 0)
				return CollectStatus();

			// The client's own view is the reference. If the real status already differs, the
			// initial run completes the wait at once.
			return GetStatusNotification(new RmtSimpleResponse<Status>() { Data = userStatus }, timeout.Value);
		}

		async Task<RmtSimpleResponse<Status>> GetStatusNotification(RmtSimpleResponse<Status> referenceStatus, int timeout)
		{
			var pendingNotification = new PendingNotification();
			pendingNotification.Status = referenceStatus.Data;

			// The entry is added before subscribing and before the first run, so no run can miss
			// it.
			lock (_pendingNotifications)
				_pendingNotifications.Add(pendingNotification);

			// A controller serves one request, so it listens only while it waits. The handler runs
			// on the publisher thread and only schedules work, so the publisher is never held up by
			// the status queries. The first run compares the reference with the current status.
			var subscription = _eventAggregator.GetStatusNotificationEvent().Subscribe(t => { ProcessPendingNotifications(); }, ThreadOption.PublisherThread, true);
			ProcessPendingNotifications();

			try
			{
				 var timeoutTask = Task.Delay(timeout);
				 // Task.Delay takes milliseconds. Whichever task finishes first decides the
				 // outcome.
				 var completion = await Task.WhenAny(timeoutTask, pendingNotification.Completion.Task);

				 // return old status if timeout
				 if(completion == timeoutTask)
					return referenceStatus;

				 // WhenAny returned the completion task, so it has already finished and Result
				 // does not block.
				 return new RmtSimpleResponse<Status>() { Data = pendingNotification.Completion.Task.Result };
			}
			finally
			{
				subscription.Dispose();
				// Removal stops later runs from completing an abandoned entry.
				lock (_pendingNotifications)
					_pendingNotifications.Remove(pendingNotification);
			}
		}

		/// <summary>
		/// Runs three queries in order, each with the short timeout. The first error ends the
		/// method with only that error set.
		/// </summary>
		async Task<RmtSimpleResponse<Status>> CollectStatus()
		{
			// check if it is ready
			var systemStatus = await _rmtQueryService.Query<SystemStatusRequest, RmtSimpleResponse<SystemStatusInfo>>(new SystemStatusRequest(), _configuration.RmtShortTimeout);
			if (systemStatus.Error != null)
				return new RmtSimpleResponse<Status>() {Error = systemStatus.Error};

			var status = new Status();
			status.IsReady = systemStatus.Data.IsReady;

			// When not ready, every other field keeps its default (false, null state).
			if (!status.IsReady)
				return new RmtSimpleResponse<Status>() { Data = status };

			// get full status
			var clusterStatus = await _rmtQueryService.Query<ClusterStatusRequest,RmtSimpleResponse<ManagerStatus>>(new ClusterStatusRequest(), _configuration.RmtShortTimeout);
			if (clusterStatus.Error != null)
				return new RmtSimpleResponse<Status>() {Error = clusterStatus.Error};

			status.GeneralState = clusterStatus.Data.General;

			status.CaptureDevicesPowered = clusterStatus.Data.Subsystem.CaptureDevicePowered;
			status.RecordingStorageIsFull = clusterStatus.Data.Subsystem.RecordingStorageIsFull;
			status.GeneralStorageIsFull = clusterStatus.Data.Subsystem.GeneralStorageIsFull;

			var recordingStatus = await _rmtQueryService.Query<GetRecordingStatusRequest,RmtSimpleResponse<ChangeRecordingStateResult>>(new GetRecordingStatusRequest(), _configuration.RmtShortTimeout);
			if (recordingStatus.Error != null)
				return new RmtSimpleResponse<Status>() { Error = recordingStatus.Error };

			// Example: state Ready, devices powered, recording storage not full, and a recording
			// result that is neither pending nor the recording value gives true. If any one of
			// these fails, the result is false.
			status.IsReadyForRecording =
					status.GeneralState == GeneralState.Ready
					|| status.GeneralState == GeneralState.ReadyLive
					|| status.GeneralState == GeneralState.Prerecording;

			status.IsReadyForRecording &= status.CaptureDevicesPowered;
			status.IsReadyForRecording &= !status.RecordingStorageIsFull;
			status.IsReadyForRecording &= recordingStatus.Data != ChangeRecordingStateResult.StateChangePending
			                              && recordingStatus.Data != ChangeRecordingStateResult.Recoding;

			return new RmtSimpleResponse<Status>() { Data = status };
		}

		void ProcessPendingNotifications()
		{
			lock (_sync)
			{
				// A run is already in flight, so this call only flags that another run is needed.
				if (_notificationsProcessing)
				{
					_statusChanged = true;
					return;
				}

				_notificationsProcessing = true;
				ThreadPool.QueueUserWorkItem(t => ProcessPendingNotificationsImpl());
			}
		}

		async void ProcessPendingNotificationsImpl()
		{
			try
			{
				var status = await CollectStatus();
				// On error the waiters stay pending. They time out, or a later event retries.
				if (status.Error != null)
					return;

				var notificationsToComplete = new List<PendingNotification>();

				lock (_pendingNotifications)
				{
					foreach (var t in _pendingNotifications)
					{
						if (!t.Status.Equals(status.Data))
							notificationsToComplete.Add(t);
					}
				}

				// Waiters are completed outside the lock. TrySetResult ignores an entry that an
				// earlier run already completed.
				foreach (var t in notificationsToComplete)
				{
					t.Completion.TrySetResult(status.Data);
				}
			}
			catch
			{
				// coalesce all exceptions. wait will timeout
			}
			finally
			{
				lock (_sync)
				{
					_notificationsProcessing = false;
					// The lock is reentrant, so the call below only queues one new run. Three
					// events during a run thus cause a single rerun.
					if (_statusChanged)
					{
						_statusChanged = false;
						ProcessPendingNotifications();
					}
				}
			}
		}
	}
}
