using System.Windows.Input;
using Prism.Events;

namespace Prirorio.Services
{
	/// <summary>
	/// The set of held modifier keys changed.
	/// </summary>
	public class KeyboardModifiersChangedEvent : PubSubEvent<KeyboardModifiersChangedEvent.EventArgs>
	{
		public class EventArgs
		{
			public ModifierKeys Modifiers { get; }

			public EventArgs(ModifierKeys modifiers)
			{
				Modifiers = modifiers;
			}
		}
	}
}
