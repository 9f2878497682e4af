/*
 * Defines the Prism pub/sub events MediaManager raises and their payloads: a started event
 * carrying the scene, a completion event, and a reload event carrying both storages.
 */
namespace Prirorio.Services
{
    using System;
    using Model;
    using Prism.Events;

    internal class MediaManagerProcessingStartedEventArgs
    {
        public readonly Scene Scene;

        public MediaManagerProcessingStartedEventArgs(Scene scene)
        {
            Scene = scene;
        }
    }

    internal class MediaManagerProcessingStarted : PubSubEvent<MediaManagerProcessingStartedEventArgs>
    {
    }

    /// <summary>
    /// Built either from an exception, which leaves IsCancelled false, or from a cancellation flag,
    /// which leaves Error null. A failure therefore has Error set, while a normal or cancelled end
    /// has Error null.
    /// </summary>
    internal class MediaManagerProcessingCompletedEventArgs
    {
        public readonly Exception Error;
        public readonly bool IsCancelled;
        public readonly bool SuppressCompletionNotification;

        public MediaManagerProcessingCompletedEventArgs(Exception error, bool suppressCompletionNotification = false)
        {
            Error = error;
            SuppressCompletionNotification = suppressCompletionNotification;
        }

        public MediaManagerProcessingCompletedEventArgs(bool isCancelled, bool suppressCompletionNotification = false)
        {
            IsCancelled = isCancelled;
            SuppressCompletionNotification = suppressCompletionNotification;
        }
    }

    internal class MediaManagerProcessingCompletedEvent : PubSubEvent<MediaManagerProcessingCompletedEventArgs>
    {
    }

    /// <summary>
    /// MediaManager fills Lts with General storage and Sts with Embedded storage.
    /// </summary>
    internal class MediaManagerReloadedEventArgs
    {
        public readonly Storage Lts;
        public readonly Storage Sts;

        public MediaManagerReloadedEventArgs(Storage lts, Storage sts)
        {
            Lts = lts;
            Sts = sts;
        }
    }

    internal class MediaManagerReloadedEvent : PubSubEvent<MediaManagerReloadedEventArgs>
    {
    }
}
