using System;
using Prirorio.Model;
using Prism.Events;

namespace Prirorio.Events
{
	/// <summary>
	/// Something changed on a storage: one scene, one recording, or (with neither) anything.
	/// </summary>
	public class StorageAffectedEvent : PubSubEvent<StorageAffectedEventArgs>
	{
	}

	public class StorageAffectedEventArgs
	{
		public MediaLocation Location { get; }
		public Guid? ChangedRecording { get; }
		public Guid? ChangedScene { get; }

		public StorageAffectedEventArgs(MediaLocation location, Scene scene)
		{
			Location = location;
			ChangedRecording = scene?.Recording.RecordingId;
			ChangedScene = scene?.SceneId;
		}

		public StorageAffectedEventArgs(MediaLocation location, Guid recordingId, Guid sceneId)
		{
			Location = location;
			ChangedRecording = recordingId;
			ChangedScene = sceneId;
		}
	}

	public class StorageMetricUpdatedEvent : PubSubEvent<StorageMetricUpdatedEventArgs>
	{
	}

	public class StorageMetricUpdatedEventArgs
	{
	}

	/// <summary>
	/// The media opened for playback was closed; the payload is null.
	/// </summary>
	public class MediaClosedEvent : PubSubEvent<object>
	{
	}

	/// <summary>
	/// A move to general storage started or ended.
	/// </summary>
	public class BackupStateChangedEvent : PubSubEvent<BackupStateChangedEventEventArgs>
	{
	}

	public class BackupStateChangedEventEventArgs
	{
		public bool IsRunning { get; }

		public BackupStateChangedEventEventArgs(bool isRunning)
		{
			IsRunning = isRunning;
		}
	}

	public class RecordingStateChangedEvent : PubSubEvent<RecordingStateChangedEventArgs>
	{
	}

	public class RecordingStateChangedEventArgs
	{
		public bool IsRecording { get; }
		/// <summary>
		/// The problems found when the recording ended, one per line, or null.
		/// </summary>
		public string Errors { get; }
		/// <summary>
		/// The problems are warnings about the recorded frames, not machine errors.
		/// </summary>
		public bool HasWarnings { get; }

		public RecordingStateChangedEventArgs(bool isRecording, string errors, bool hasWarnings)
		{
			IsRecording = isRecording;
			Errors = errors;
			HasWarnings = hasWarnings;
		}
	}
}
