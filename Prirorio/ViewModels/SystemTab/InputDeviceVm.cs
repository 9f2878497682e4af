/*
 * Holds one input device type of a machine and its power state, and raises a change notification
 * when that state flips.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Prirorio.ViewModels.SystemTab
{
    /// <summary>
    /// One kind of input device of a machine, with its power indicator.
    /// </summary>
    public class InputDeviceVm : INotifyPropertyChanged
    {
        private bool _isPowered;

        public InputDeviceType Type { get; }

        public bool IsPowered
        {
            get { return _isPowered; }
            set
            {
                // Repeated updates with the same value return early, so bindings only hear about
                // real changes.
                if (value == _isPowered) return;
                _isPowered = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public InputDeviceVm(InputDeviceType type)
        {
            Type = type;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
