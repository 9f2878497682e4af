/*
 * Wire form of one scene in a media listing. MediaFlags carries the bits that SceneStatus tests
 * for damage.
 */
using System;

namespace Prirorio.Network.DataContracts
{
    public class MediaListSceneItem
    {
        public Guid Id;
        public string Name;
        public DateTime Time;
        /// <summary>
        /// Microseconds.
        /// </summary>
        public long Duration;
        public string Notes;
        public uint MediaFlags;
        public ulong MinFrames;
        public ulong MaxFrames;
    }
}
