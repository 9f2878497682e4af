namespace Prirorio.Services {
using System.Threading.Tasks;

/// <summary>
/// The machine state edit context.
/// </summary>
public interface IMachinesStateEditContext {
    IDevicesCollection Devices { get;  }
    /// <summary>
    /// Sends changes through the session; SaveLocalChangesOnly keeps them local.
    /// </summary>
    Task SaveChanges(ICommunicationSession communicationSession);
    void SaveLocalChangesOnly();
}
}
