/*
 * Tells whether an input device is a camera or a sensor.
 */
namespace Prirorio.ViewModels.SystemTab
{
    public enum InputDeviceType
    {
        Camera,
        Sensor
    }
}
