namespace Prirorio.Services
{
    /// <summary>
    /// A service the session start creates eagerly and then initializes.
    /// </summary>
    public interface IInitializable
    {
        void Initialize();
    }
}
