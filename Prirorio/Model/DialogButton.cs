/*
 * Immutable pair of a text string and an arbitrary tag object.
 */
namespace Prirorio.Model
{

	public class DialogButton
	{
		public string Text { get; }
		public object Tag { get; }

		/// <summary>
		/// Chains to the two-argument constructor, leaving Tag null.
		/// </summary>
		public DialogButton(string text) : this(text, null)
		{
		}

		public DialogButton(string text, object tag)
		{
			Text = text;
			Tag = tag;
		}
	}
}
