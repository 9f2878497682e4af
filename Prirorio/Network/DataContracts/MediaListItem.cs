using System;
using Prirorio.Model;

namespace Prirorio.Network.DataContracts
{
    /// <summary>
    /// One recording of a media list with its scenes.
    /// </summary>
    public class MediaListItem
    {
        public MediaLocation MediaLocation;
        public Guid Id;
        public Guid VolumeId;
        public string VolumeName;
        public string Name;
        public DateTime Time;
        public MediaListSceneItem[] Scenes;
    }
}
