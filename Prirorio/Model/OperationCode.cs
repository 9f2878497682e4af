namespace Prirorio.Model
{
	/// <summary>
	/// The long operation the cluster is running.
	/// </summary>
	public enum OperationCode
	{
		None = 0,
		PoweringOn,
		PoweringOff,
		Move,
		Export,
		Processing
	}

	public static class OperationCodeExtensions
	{
		/// <summary>
		/// The text shown to the user for the operation; None gives an empty text.
		/// </summary>
		public static string GetDescription(this OperationCode operation)
		{
			switch (operation)
			{
				case OperationCode.PoweringOn:
					return "Powering on cameras...";
				case OperationCode.PoweringOff:
					return "Powering off cameras...";
				case OperationCode.Move:
					return "Moving to general storage...";
				case OperationCode.Export:
					return "Exporting...";
				case OperationCode.Processing:
					return "Processing...";
				default:
					return string.Empty;
			}
		}
	}
}
