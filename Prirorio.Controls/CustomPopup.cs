namespace Prirorio.Controls {
  using System.Windows.Controls.Primitives;
  using System.Windows.Input;

  // This is a basic subclass of Popup, the only effective subtlety
  // is blocking the left mouse Up event from getting further propagated.

  internal class CustomPopup : Popup {
    #region Overrides of UIElement

    /// <summary>
    /// Overriding without calling the base keeps the left button release from reaching the base
    /// Popup handling.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e) { /* Do Nothing at All. */ }

    #endregion
  }
}
