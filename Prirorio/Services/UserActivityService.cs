/*
 * Runs callbacks once the user has been idle longer than each subscription's timeout. While the
 * application is active, idle time is the system-wide time since the last input, read through
 * GetLastInputInfo. While it is deactivated, idle time is the time since deactivation. A timer
 * started by the first subscription checks once a second, and each expired subscription is removed
 * and its callback run once on the execution context captured when it was registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using NLog;

namespace Prirorio.Services
{
    /// <summary>
    /// Service that allows us to track how much time has passed since last user activity/input.
    /// We want to detect how much time was spent with the application inactive
    /// </summary>
    public class UserActivityService : IDisposable
    {
        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LastInputInfo plii);

        /// <summary>
        /// Created stopped. TrackInactive starts it with a one-second period, and StopTracking
        /// stops it when the list becomes empty.
        /// </summary>
        private readonly Timer _idleCheckTimer;
        /// <summary>
        /// These fields and the list are guarded by _sync, because the timer callback reads them on
        /// a pool thread while the Activated and Deactivated handlers write them.
        /// </summary>
        private bool _isApplicationActive;
        private DateTime _deactivationTime;
        private readonly object _sync = new object();
        private readonly List<Subscription> _subscriptions = new List<Subscription>();

        public UserActivityService()
        {
            System.Windows.Application.Current.Activated += ApplicationActivated;
            System.Windows.Application.Current.Deactivated += ApplicationDeactivated;

            _isApplicationActive = true;

            _idleCheckTimer = new Timer(CheckIdle, this, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Static, receiving the service as the timer state. Expired subscriptions are collected
        /// and removed under the lock, and their callbacks run only after the lock is released, so
        /// the lock is not held during callbacks.
        /// </summary>
        private static void CheckIdle(object state)
        {
            var service = (UserActivityService)state;
            List<Subscription> inactiveSubscriptions = new List<Subscription>();
            lock(service._sync)
            {
                TimeSpan currentIdleTime = service._isApplicationActive ? GetIdleTime() : (DateTime.UtcNow - service._deactivationTime);
                // Iterates backwards so that RemoveAt does not shift entries that have not been
                // visited yet.
                for(int i = service._subscriptions.Count - 1; i >= 0; i--)
                {
                    var subscription = service._subscriptions[i];

                    // The comparison is strictly greater, so a 30 s timeout fires on the first
                    // tick at which idle time exceeds 30 s.
                    if(currentIdleTime > subscription.Timeout)
                    {
                        inactiveSubscriptions.Add(subscription);
                        service._subscriptions.RemoveAt(i);
                    }
                }
            }

            foreach(var subscription in inactiveSubscriptions)
            {
                // The callback runs inside the ExecutionContext captured at registration, so
                // ambient context matches that of the TrackInactive caller.
                ExecutionContext.Run(subscription.Context, _ =>
                {
                    subscription.Callback();
                }, null);
            }
        }

        private void ApplicationDeactivated(object sender, EventArgs e)
        {
            lock(_sync)
            {
                _isApplicationActive = false;
                _deactivationTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Reactivation switches back to system input time. _deactivationTime is left as it is and
        /// overwritten at the next deactivation.
        /// </summary>
        private void ApplicationActivated(object sender, EventArgs e)
        {
            lock(_sync)
            {
                _isApplicationActive = true;
            }
        }
        /// <param name="callback">Action to call when timeout is reached</param>
        /// <param name="key">A key that will be associated with this timeout. Example object used for cancelation.</param>
        /// <param name="timeout">Timeout for which we want to track how the application was without any kind of user input/activity</param>
        public void TrackInactive(Action callback, object key, TimeSpan timeout)
        {
            // A key that is already registered is ignored, so the first callback and timeout for
            // that key stay in effect. Keys are compared with object.Equals.
            lock(_sync)
            {
                if(_subscriptions.Any(x => object.Equals(key, x.Key)))
                    return;
                // If the timer has been disposed, Change throws ObjectDisposedException, which is
                // ignored; the subscription has already been added by then.
                try
                {
                    _subscriptions.Add(new Subscription(callback, key, ExecutionContext.Capture(), timeout));
                    // Only the first subscription starts the timer, with its first tick after 1000
                    // ms.
                    if(_subscriptions.Count == 1)
                    {
                        _idleCheckTimer.Change(1000, 1000);
                    }
                }
                catch(ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Removes every subscription whose key is equal, then stops the timer if none remain.
        /// </summary>
        public void StopTracking(object key)
        {
            lock(_sync)
            {
                for(int i = _subscriptions.Count - 1; i >= 0; i--)
                {
                    if(object.Equals(_subscriptions[i].Key, key))
                        _subscriptions.RemoveAt(i);
                }

                try
                {
                    if (_subscriptions.Count == 0)
                        _idleCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
                catch(ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Both values are millisecond tick counts, and the difference is taken as int, so in the
        /// default unchecked context it stays correct across a TickCount wrap. For example,
        /// TickCount 5000 and last input 2000 give 3 seconds. If the call fails, the idle time is
        /// zero.
        /// </summary>
        private static TimeSpan GetIdleTime()
        {
            var info = new LastInputInfo();
            // Win32 requires the size field to be set to the structure size before the call.
            info.Size = (uint)Marshal.SizeOf(info);
            info.Time = 0;
            if(GetLastInputInfo(ref info))
            {
                return TimeSpan.FromMilliseconds(Environment.TickCount - (int)info.Time);
            }
            else
            {
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Detaches from the WPF Application events and disposes the timer. Later timer changes
        /// throw ObjectDisposedException, which TrackInactive and StopTracking ignore.
        /// </summary>
        public void Dispose()
        {
            System.Windows.Application.Current.Activated -= ApplicationActivated;
            System.Windows.Application.Current.Deactivated -= ApplicationDeactivated;
            _idleCheckTimer.Dispose();
        }

        private class Subscription
        {
            public readonly Action Callback;
            public readonly ExecutionContext Context;
            public readonly TimeSpan Timeout;
            public readonly object Key;

            public Subscription(Action callback, object key, ExecutionContext context, TimeSpan timeout)
            {
                this.Key = key;
                this.Callback = callback;
                this.Context = context;
                this.Timeout = timeout;
            }
        }

        /// <summary>
        /// Mirrors the Win32 LASTINPUTINFO layout: the structure size, then the tick count of the
        /// last input event.
        /// </summary>
        internal struct LastInputInfo
        {
            public uint Size;
            public uint Time;
        }
    }
}
