/*
 * Media catalogue model. Each Recording names its Volume and keeps a list of its Scenes, and each
 * Scene points back at its Recording. A MediaList pairs a storage location and its storage status
 * with the scenes found there. A Scene's damage state comes from the SceneStatus set on it, which
 * reads the damage bit out of the cluster's media flags.
 */
using System;
using System.Collections.Generic;

namespace Prirorio.Model
{
	public class Scene
	{
		public Guid SceneId { get; }
		public Recording Recording { get; private set; }
		public string SceneName { get; set; }
		public DateTime Date { get; }
		public TimeSpan Length { get; }
		public string Note { get; set; }
		public SceneStatus Status { get; set; }
		public ulong MinFrames { get; set; }
		public ulong MaxFrames { get; set; }
		/// <summary>
		/// False while no status has been set, so a scene without a status counts as undamaged.
		/// </summary>
		public bool IsDamaged => Status != null && Status.IsDamaged;

		public Scene(Guid sceneId, Recording recording, string sceneName, DateTime date, TimeSpan length)
		{
			SceneId = sceneId;
			Recording = recording;
			SceneName = sceneName;
			Date = date;
			Length = length;
		}

		/// <summary>
		/// Only the scene's back-reference changes; the scene is neither removed from the old
		/// recording's Scenes list nor added to the new one.
		/// </summary>
		public void ReplaceRecording(Recording recording)
		{
			Recording = recording;
		}
	}

	public class SceneStatus
	{
		/// <summary>
		/// The media flag bit the cluster sets on a scene whose files are incomplete or broken.
		/// </summary>
		public const uint MediaFlagDamaged = 0x1;

		public bool IsDamaged { get; }

		public SceneStatus(uint mediaFlags, ulong minFrames, ulong maxFrames, Configuration configuration)
		{
			// For example, media flags 0x5 have bit 0x1 set, so IsDamaged is true, while 0x4 gives
			// false. The other constructor arguments are not stored.
			IsDamaged = (mediaFlags & MediaFlagDamaged) != 0;
		}
	}

	public class Recording
	{
		public MediaLocation MediaLocation { get; }
		public Volume Volume { get; }
		public Guid RecordingId { get; }
		public string RecordingName { get; set; }
		public DateTime Date { get; }
		/// <summary>
		/// Starts empty and is filled by callers; the constructor does not link any scenes.
		/// </summary>
		public List<Scene> Scenes { get; } = new List<Scene>();

		public Recording(MediaLocation mediaLocation, Volume volume, Guid recordingId, string recordingName, DateTime date)
		{
			MediaLocation = mediaLocation;
			Volume = volume;
			RecordingId = recordingId;
			RecordingName = recordingName;
			Date = date;
		}
	}

	public class Volume
	{
		public Guid Id { get; }
		public string Name { get; }

		public Volume(Guid id, string name)
		{
			Id = id;
			Name = name;
		}
	}

	public class MediaList
	{
		public MediaLocation Location { get; }
		public StorageStatus StorageStatus { get; }
		public Scene[] Scenes { get; }

		public MediaList(MediaLocation location, StorageStatus storageStatus, Scene[] scenes)
		{
			Location = location;
			StorageStatus = storageStatus;
			Scenes = scenes;
		}
	}

	public class StorageStatus
	{
		public MediaLocation Location { get; set; }
		public float FreeSpace { get; set; }
		public float RecordingTimeLeft { get; set; }
	}
}
