/*
 * Dialog view model with a Closed event that carries an object argument and a full-screen flag.
 */
namespace Prirorio.Services {
using System;

public interface IDialogVm {
    event EventHandler<object> Closed;
    bool IsFullScreen {
        get;
    }
}
}
