namespace Prirorio.ViewModels {
/// <summary>
/// An editor template selector a configuration adds for its own parameter kinds.
/// </summary>
public interface IPropertyEditorTemplateSelector {
}
}
