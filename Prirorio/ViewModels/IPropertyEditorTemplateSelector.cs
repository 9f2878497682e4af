namespace Prirorio.ViewModels {
using System.Windows;
using Prirorio.Model;

/// <summary>
/// An editor template selector a configuration adds for its own parameter kinds.
/// </summary>
public interface IPropertyEditorTemplateSelector {
    /// <summary>
    /// Null leaves the choice to the next selector and then to the built-in rules.
    /// </summary>
    DataTemplate SelectPropertyEditorTemplate(DeviceParameterDefinition definition);
}
}
