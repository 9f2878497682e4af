namespace Prirorio.Model
{
	/// <summary>
	/// State of the cluster or of one machine. PlaybackMode and MediaPlayback are one state.
	/// </summary>
	public enum GeneralState
	{
		Unknown = 0,
		Offline,
		NoCluster,
		Initialization,
		Starting,
		Calibrating,
		Ready,
		ReadyLive,
		Prerecording,
		Recording,
		Stopping,
		PlaybackMode,
		MediaPlayback = PlaybackMode,
		Operational,
		Export,
		Processing,
		StorageMissing,
		Error,
		SystemError
	}

	public enum MachineConnectionState
	{
		Booting = 0,
		Connected,
		Error
	}
}
