/*
 * Wraps a 64-bit flag set in which id n maps to bit n-1, covering ids 1 to 64. ToString lists the
 * active ids, so state 5 prints "(1, 3)".
 */
using System.Text;

namespace Prirorio.Model
{
	public struct StateMask
	{
		private readonly ulong _state;
		public StateMask(ulong state)
		{
			_state = state;
		}

		public bool Any => _state > 0;

		public bool IsActive(int id)
		{
			// Id 1 tests bit 0 and id 64 tests bit 63.
			return (_state & (1UL << (id - 1))) != 0;
		}

		public override string ToString()
		{
			var sb = new StringBuilder();
			var needsSeparator = false;
			sb.Append('(');
			for (var i = 1; i <= 64; i++)
			{
				if (IsActive(i))
				{
					if (needsSeparator)
						sb.Append(", ");
					sb.Append(i);
					needsSeparator = true;
				}
			}
			sb.Append(')');
			return sb.ToString();
		}
	}
}
