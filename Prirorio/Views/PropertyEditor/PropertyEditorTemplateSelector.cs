/*
 * Chooses the WPF editor template for each property row from the parameter definition held by its
 * DeviceSettingBaseVm. The DeviceParametersService gets the first say, and its non-null answer
 * wins outright. Otherwise type checks on the definition pick one of the template properties, and
 * their order decides overlaps. Anything unmatched ends at GroupTemplate.
 */
using Prirorio.Model;
using Prirorio.Services;
using Prirorio.ViewModels.PropertyEditor;
using System.Windows;
using System.Windows.Controls;
using Unity;

namespace Prirorio.Views.PropertyEditor
{
    public class PropertyEditorTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Resolved once in the constructor, so Bootstrapper.Container must be set up before this
        /// selector is created.
        /// </summary>
        private readonly DeviceParametersService _deviceParametersService;
        public DataTemplate IntPropertyTemplate { get; set; }
        public DataTemplate HexPropertyTemplate { get; set; }
        public DataTemplate FloatPropertyTemplate { get; set; }
        public DataTemplate BoolPropertyTemplate { get; set; }
        public DataTemplate EnumPropertyTemplate { get; set; }
        public DataTemplate GroupTemplate { get; set; }
        public DataTemplate ButtonTemplate { get; set; }
        public DataTemplate ReadOnlyTemplate { get; set; }
        public DataTemplate FloatReadOnlyTemplate { get; set; }
        public DataTemplate UpDownButtonTemplate { get; set; }
        public DataTemplate MacTemplate { get; set; }
        public DataTemplate SmallRWStringTemplate { get; set; }

        public PropertyEditorTemplateSelector() : base()
        {
            _deviceParametersService = Bootstrapper.Container.Resolve<DeviceParametersService>();
        }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Items that are not a DeviceSettingBaseVm give a null definition. It is still passed
            // to the service and, if that returns null, falls through to GroupTemplate.
            var definition = (item as DeviceSettingBaseVm)?.Definition;
            var template = _deviceParametersService.SelectPropertyEditorTemplate(definition);
            if (template != null)
                return template;
            if (definition is ButtonDeviceParameterDefinition)
                return ButtonTemplate;
            if (definition is UpDownButtonDeviceParameterDefinition)
                return UpDownButtonTemplate;
            // Button, up/down and bool checks come before the read-only test, so these definitions
            // keep their own templates even when IsReadOnly is true.
            if (definition is BoolDeviceParameterDefinition)
                return BoolPropertyTemplate;
            // A read-only float gets FloatReadOnlyTemplate, and every other read-only type
            // reaching here gets ReadOnlyTemplate.
            if (definition?.IsReadOnly == true)//Each !groupable property must have it's own RO template.
                return (definition is FloatDeviceParameterDefinition) ? FloatReadOnlyTemplate : ReadOnlyTemplate;
            // Writable strings also get ReadOnlyTemplate, unlike
            // SmallRWStringDeviceParameterDefinition, which is matched further down.
            if (definition is StringDeviceParameterDefinition)
                return ReadOnlyTemplate;
            if (definition is IntegerDeviceParameterDefinition)
                return (((IntegerDeviceParameterDefinition)definition).IsHex) ? HexPropertyTemplate : IntPropertyTemplate;
            if (definition is FloatDeviceParameterDefinition)
                return FloatPropertyTemplate;
            if (definition is EnumDeviceParameterDefinition)
                return EnumPropertyTemplate;
            if (definition is MacDeviceParameterDefinition)
                return MacTemplate;
            if (definition is SmallRWStringDeviceParameterDefinition)
                return SmallRWStringTemplate;
            return GroupTemplate;
        }
    }
}
