/*
 * Maps the JSON-facing StorageType onto the Model's MediaLocation as an extension method.
 */
using System;
using Prirorio.Model;

namespace Prirorio.Services.RemoteControl.Requests
{
    public static class StorageTypeHelper
    {
        public static MediaLocation ToMediaLocation(this StorageType storageType)
        {
            switch (storageType)
            {
                case StorageType.recording_storage:
                    return MediaLocation.Recording;
                case StorageType.general_storage:
                    return MediaLocation.General;
                // Any other value, for example one cast from an integer, throws
                // ArgumentOutOfRangeException naming the argument.
                default:
                    throw new ArgumentOutOfRangeException(nameof(storageType), storageType, null);
            }
        }
    }
}
