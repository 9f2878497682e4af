/*
 * Extends the toolkit's double spinner so values clip to Minimum and Maximum, typed text commits
 * on Enter, and up/down steps run with Enter-commit briefly switched off.
 */
using System.Windows;
using Xceed.Wpf.Toolkit;

namespace Prirorio.Controls
{
    public class SaneDoubleUpDown : DoubleUpDown
    {
        static SaneDoubleUpDown()
        {
            // Makes the control look up a style keyed to this type rather than the base control's
            // style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SaneDoubleUpDown),
                new FrameworkPropertyMetadata(typeof(SaneDoubleUpDown)));
        }

        public SaneDoubleUpDown()
        {
            ClipValueToMinMax = true;
            UpdateValueOnEnterKey = true;
            LostFocus += OnLostFocus;
        }

        private void OnLostFocus(object sender, RoutedEventArgs e)
        {
            OnMinimumChanged(Minimum, Minimum);
        }

        protected override void OnIncrement()
        {
            // Cleared only for the base step, then restored, so typed text still commits on Enter.
            UpdateValueOnEnterKey = false;
            base.OnIncrement();
            UpdateValueOnEnterKey = true;
        }

        protected override void OnDecrement()
        {
            UpdateValueOnEnterKey = false;
            base.OnDecrement();
            UpdateValueOnEnterKey = true;
        }
    }
}
