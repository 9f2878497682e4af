/*
 * Describes a dialog: its view key, view model, screen alignment, and whether normal and system
 * navigation are allowed.
 */
using System.Windows;

namespace Prirorio.Services {
public interface IDialog {
    bool AllowNavigation { get; }
    string ViewKey { get;  }
    IDialogVm ViewModel { get; }
    bool AllowSystemNavigation { get; }
    HorizontalAlignment HorizontalAlignment { get; }
    VerticalAlignment VerticalAlignment { get;  }
}
}
