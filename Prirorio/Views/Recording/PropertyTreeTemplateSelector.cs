/*
 * Picks a tree template per item. Items with no definition get null, which WPF treats as no
 * template.
 */
using System.Windows;
using System.Windows.Controls;
using Prirorio.Model;
using Prirorio.ViewModels.PropertyEditor;

namespace Prirorio.Views.Recording
{

    public class PropertyTreeTemplateSelector : DataTemplateSelector
    {

        public DataTemplate GroupTemplate { get; set; }

        public DataTemplate LeafTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if ((item as DeviceSettingBaseVm)?.Definition == null) return null;

            // Exact type comparison: only plain DeviceParameterDefinition is a group, and every
            // subclass is shown as a leaf.
            if ((item as DeviceSettingBaseVm).Definition.GetType() == typeof(DeviceParameterDefinition)) return GroupTemplate;
            return LeafTemplate;
        }
    }
}
