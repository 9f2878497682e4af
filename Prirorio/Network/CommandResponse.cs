/*
 * Holds the array of responses returned for one command.
 */
namespace Prirorio.Network
{
	public class CommandResponse
	{
		public readonly object[] Responses;

		public CommandResponse(object[] responses)
		{
			Responses = responses;
		}
	}
}
