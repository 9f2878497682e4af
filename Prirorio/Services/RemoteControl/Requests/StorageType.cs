/*
 * Names two storage kinds; the member names are written in lowercase snake case.
 */
namespace Prirorio.Services.RemoteControl.Requests
{
    public enum StorageType
    {
        recording_storage,
        general_storage
    }
}
