namespace Prirorio.Model
{
	/// <summary>
	/// Error codes the cluster reports in ErrorInfo.Code.
	/// </summary>
	public static class NCErrorCode
	{
		public const int NCERR_ALL_RECORDERS_FATAL = 2;
	}
}
