namespace Prirorio.Model
{
	/// <summary>
	/// The two storages. Embedded, Recordings, Recording and Ssd all name the recording storage on
	/// the machines; General and Lts name the general (long-term) storage.
	/// </summary>
	public enum MediaLocation
	{
		Embedded = 0,
		Recordings = Embedded,
		Recording = Embedded,
		Ssd = Embedded,
		General = 1,
		Lts = General
	}

	public enum MediaProcessingAction
	{
		Copy,
		Move
	}
}
