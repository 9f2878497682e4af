/*
 * Watches the modifier keys on the application's main window and publishes
 * KeyboardModifiersChangedEvent through the Prism event aggregator. Key down, key up and keyboard
 * focus events each re-read Keyboard.Modifiers and compare it with _prevModifiers, the last value
 * published, so only changes reach subscribers. Deactivation resets the stored state to None and
 * publishes None. A modifier held when the window loses activation is therefore not left reported
 * as pressed.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Prism.Events;

namespace Prirorio.Services
{
	internal class KeyboardService : IInitializable
	{
		private readonly IEventAggregator _eventAggregator;
		private ModifierKeys _prevModifiers;

		public KeyboardService(IEventAggregator eventAggregator)
		{
			_eventAggregator = eventAggregator;
		}

		private void MainWindowOnPreviewKeyDown(object sender, KeyEventArgs e)
		{
			CheckKeyboardModifiersState();
		}

		private void MainWindowOnPreviewKeyUp(object sender, KeyEventArgs e)
		{
			CheckKeyboardModifiersState();
		}

		private void CheckKeyboardModifiersState()
		{
			var currentMods = Keyboard.Modifiers;
			// Example: pressing Ctrl publishes Control once; further key-down events while it is
			// held read the same value and publish nothing.
			if (currentMods != _prevModifiers)
			{
				_prevModifiers = currentMods;
				_eventAggregator.GetEvent<KeyboardModifiersChangedEvent>().Publish(new KeyboardModifiersChangedEvent.EventArgs(currentMods));
			}
		}

		public void Initialize()
		{
			// Nothing is hooked if the main window does not exist yet, so Initialize has to run
			// after it is created.
			if (System.Windows.Application.Current.MainWindow != null)
			{
				// Each handler is removed before it is added, so calling Initialize again does not
				// attach it twice.
				System.Windows.Application.Current.MainWindow.KeyDown -= MainWindowOnPreviewKeyDown;
				// The same handler is attached to both KeyDown and PreviewKeyDown; the comparison
				// in CheckKeyboardModifiersState keeps the second call from publishing again.
				System.Windows.Application.Current.MainWindow.KeyDown += MainWindowOnPreviewKeyDown;

				System.Windows.Application.Current.MainWindow.PreviewKeyDown -= MainWindowOnPreviewKeyDown;
				System.Windows.Application.Current.MainWindow.PreviewKeyDown += MainWindowOnPreviewKeyDown;

				System.Windows.Application.Current.MainWindow.PreviewKeyUp -= MainWindowOnPreviewKeyUp;
				System.Windows.Application.Current.MainWindow.PreviewKeyUp += MainWindowOnPreviewKeyUp;

				System.Windows.Application.Current.MainWindow.Deactivated -= MainWindowOnDeactivated;
				System.Windows.Application.Current.MainWindow.Deactivated += MainWindowOnDeactivated;

				System.Windows.Application.Current.MainWindow.Activated -= MainWindowOnActivated;
				System.Windows.Application.Current.MainWindow.Activated += MainWindowOnActivated;

				System.Windows.Application.Current.MainWindow.PreviewGotKeyboardFocus -= MainWindowOnPreviewGotKeyboardFocus;
				System.Windows.Application.Current.MainWindow.PreviewGotKeyboardFocus += MainWindowOnPreviewGotKeyboardFocus;
			}
		}

		private void MainWindowOnActivated(object sender, EventArgs e)
		{
			((Window)sender).Focus();
		}

		private void MainWindowOnDeactivated(object sender, EventArgs e)
		{
			// Resetting the stored value means the next check after reactivation publishes
			// whatever modifiers are held at that moment.
			_prevModifiers = ModifierKeys.None;
			_eventAggregator.GetEvent<KeyboardModifiersChangedEvent>().Publish(new KeyboardModifiersChangedEvent.EventArgs(ModifierKeys.None));
		}

		private void MainWindowOnPreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			CheckKeyboardModifiersState();
		}
	}
}
