/*
 * Declares a content control with two bool flags and two data templates for busy and error states,
 * all as dependency properties so they can be set by binding, style or trigger. The flags default
 * to false and the templates to null, and nothing in the class itself reads them.
 */
using System.Windows;
using System.Windows.Controls;

namespace Prirorio.Controls
{
    public class BusyIndicator : ContentControl
    {
        static BusyIndicator()
        {
            // Redirects default style lookup to a theme style keyed by this type; without it the
            // control would take ContentControl's style, and any showing of the flags or templates
            // must come from that style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BusyIndicator), new FrameworkPropertyMetadata(typeof(BusyIndicator)));
        }

        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(BusyIndicator), new PropertyMetadata(false));
        public static readonly DependencyProperty IsErrorProperty = DependencyProperty.Register("IsError", typeof(bool), typeof(BusyIndicator), new PropertyMetadata(false));
        public static readonly DependencyProperty BusyContentTemplateProperty = DependencyProperty.Register("BusyContentTemplate", typeof(DataTemplate), typeof(BusyIndicator), new PropertyMetadata(null));
        public static readonly DependencyProperty ErrorContentTemplateProperty = DependencyProperty.Register("ErrorContentTemplate", typeof(DataTemplate), typeof(BusyIndicator), new PropertyMetadata(null));

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public bool IsError
        {
            get => (bool)GetValue(IsErrorProperty);
            set => SetValue(IsErrorProperty, value);
        }

        public DataTemplate BusyContentTemplate
        {
            get => (DataTemplate)GetValue(BusyContentTemplateProperty);
            set => SetValue(BusyContentTemplateProperty, value);
        }

        public DataTemplate ErrorContentTemplate
        {
            get => (DataTemplate)GetValue(ErrorContentTemplateProperty);
            set => SetValue(ErrorContentTemplateProperty, value);
        }
    }
}
