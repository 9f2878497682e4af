/*
 * Lets any element carry a FlipX true/false value, and when that value changes on a FlipControl it
 * calls the overridable FlipChanged hook.
 */
namespace Prirorio.Controls {
  using System.Windows;
  using System.Windows.Controls;

  public class FlipControl : ContentControl {
    /// <summary>
    /// Defaults to false, so setting false on a fresh element leaves the value unchanged and does
    /// not call FlipChanged.
    /// </summary>
    public static readonly DependencyProperty FlipXProperty =
      DependencyProperty.RegisterAttached("FlipX",
                                          typeof(bool),
                                          typeof(FlipControl),
                                          new UIPropertyMetadata(false, OnFlipXChanged));

    /// <summary>
    /// Called when [flip changed].
    /// </summary>
    protected virtual void FlipChanged() { }

    public static void SetFlipX(DependencyObject element, bool value) {
      element.SetValue(FlipXProperty, value);
    }

    /// <summary>
    /// Runs for any element given FlipX; on elements that are not FlipControls the value is stored
    /// but nothing reacts.
    /// </summary>
    private static void OnFlipXChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
      if (d is FlipControl control) {
        control.FlipChanged();
      }
    }

    public static bool GetFlipX(DependencyObject element) {
      return (bool)element.GetValue(FlipXProperty);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FlipControl"/> class.
    /// </summary>
    public FlipControl() { }
  }
}
