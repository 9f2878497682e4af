/*
 * Compares two device metadata entries and returns an int that orders them.
 */
namespace Prirorio.Services {
using Prirorio.Model;

public interface IDeviceMetadataComparer {
    int Compare(IDeviceMetadata lhs, IDeviceMetadata rhs);
}
}
