using System;
using Prirorio.Model;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class StorageTypeHelper
    {
        public static MediaLocation ToMediaLocation(StorageType storageType)
        {
            switch (storageType)
            {
                case StorageType.recording_storage:
                    return MediaLocation.Recording;
                case StorageType.general_storage:
                    return MediaLocation.General;
                default:
                    throw new ArgumentOutOfRangeException(nameof(storageType), storageType, null);
            }
        }
    }
}
