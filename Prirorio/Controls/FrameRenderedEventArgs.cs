/*
 * Carries the timestamp supplied when a frame-rendered event is raised.
 */
using System;

namespace Prirorio.Controls
{
    public class FrameRenderedEventArgs : EventArgs
    {
        public readonly ulong TimeStamp;

        public FrameRenderedEventArgs(ulong timeStamp)
        {
            TimeStamp = timeStamp;
        }
    }
}
