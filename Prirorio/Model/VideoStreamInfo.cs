using System;
using System.Threading;
using Prirorio.Events;
using Prism.Events;

namespace Prirorio.Model
{
	/// <summary>
	/// The frames of one stream of one device, raised on the context it was built on (the UI
	/// thread). The current frame keeps a reference on its buffer until the next frame replaces it
	/// or this is disposed.
	/// </summary>
	public class VideoStreamInfo : IDisposable
	{
		private readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current;
		private readonly SubscriptionToken _subscription;
		private readonly DeviceId _deviceId;
		private readonly ulong _streamId;
		private bool _disposed;

		public event EventHandler<DeviceDataFrame> FrameReceived;

		public DeviceDataFrame CurrentFrame { get; private set; }

		/// <summary>
		/// Degrees.
		/// </summary>
		public double Rotation { get; }

		public VideoStreamInfo(DeviceId deviceId, ulong streamId, double rotation, IEventAggregator playbackEvents)
		{
			_deviceId = deviceId;
			_streamId = streamId;
			Rotation = rotation;
			// Frames are published on the data link's thread and released after Publish, so the
			// reference is taken there.
			_subscription = playbackEvents.GetEvent<NewPreviewFrameEvent>().Subscribe(OnFrame, ThreadOption.PublisherThread, true);
		}

		private void OnFrame(DeviceDataFrame frame)
		{
			if (frame.DeviceId == _deviceId && frame.StreamId == _streamId && frame.FrameData.TryAddReference())
				_synchronizationContext.Post(_ => Show(frame), null);
		}

		private void Show(DeviceDataFrame frame)
		{
			if (_disposed)
			{
				frame.FrameData.Release();
				return;
			}

			var previous = CurrentFrame;
			CurrentFrame = frame;
			FrameReceived?.Invoke(this, frame);
			previous?.FrameData.Release();
		}

		/// <summary>
		/// Call on the context the frames are raised on.
		/// </summary>
		public void Dispose()
		{
			_subscription.Dispose();
			_disposed = true;
			CurrentFrame?.FrameData.Release();
			CurrentFrame = null;
		}
	}
}
