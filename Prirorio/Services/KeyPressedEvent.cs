/*
 * Prism pub/sub event that passes WPF key event arguments to subscribers.
 */
using System.Windows.Input;
using Prism.Events;

namespace Prirorio.Services
{
	internal class KeyPressedEvent : PubSubEvent<KeyEventArgs>
	{
	}
}
