namespace Prirorio.Services
{
    /// <summary>
    /// Reads and writes one value inside an object. Accessors to the same value are equal.
    /// </summary>
    public interface IPropertyAccesssor
    {
        object GetValue(object target);
        void SetValue(object target, object value);
    }
}
