/*
 * Estimates progress per millisecond from recent progress readings kept in a ring buffer. OnSample
 * stores a change in progress together with its elapsed time, but only when the progress moved and
 * at least 500 ms have passed. NextItem sets a new baseline and keeps the history, while Reset
 * also empties it.
 */
using System;

using System.Diagnostics;

namespace Prirorio.Services
{
    //NOTE: This class is thread-saftey naive for simplicity sake. It is not expected to be invoked from multiple threads.
    public class RateEstimator
    {
        private readonly Stopwatch _timeTracker = new Stopwatch();
        private readonly int _minSamples;
        private double _prevSample;
        /// <summary>
        /// Each slot holds a change in progress and its milliseconds. The buffer has room for
        /// minSamples*5 samples, which is 15 by default. _current is the next slot to write and
        /// _count is how many slots are filled.
        /// </summary>
        private readonly Tuple<double, double>[] _samples;
        private int _current;
        private int _count;
        private bool _isTimerStarted;

        public RateEstimator(int minSamples = 3)
        {
            _minSamples = minSamples;
            _samples = new Tuple<double, double>[minSamples*5];
        }

        /// <summary>
        /// Averages the per-sample rates of the newest _count entries. For example, (0.1, 500) and
        /// (0.2, 1000) both give 0.0002, so the result is 0.0002. The result is only reported valid
        /// from minSamples samples up.
        /// </summary>
        public bool TryComputeRate(out double rate)
        {
            double total = 0;
            int counted = 0;

            int pos = _current;
            while(counted != _count)
            {
                pos--;
                if (pos < 0)
                    pos += _samples.Length;

                total = total + _samples[pos].Item1/_samples[pos].Item2;
                counted++;
            }

            rate = total/_count;
            return _count >= _minSamples;
        }

        public bool OnSample(double progress)
        {
            if (!_isTimerStarted)
            {
                _prevSample = progress;
                _isTimerStarted = true;
                _timeTracker.Restart();
                return false;
            }
            double deltaProgress = progress - _prevSample;
            // A skipped reading leaves the timer and baseline unchanged, so its time and progress
            // count toward the next sample.
            if (Math.Abs(deltaProgress) <= 0.000000001 ||
                _timeTracker.ElapsedMilliseconds < 500)
            {
                return false;
            }

            _prevSample = progress;

            _samples[_current] = new Tuple<double, double>(deltaProgress, _timeTracker.ElapsedMilliseconds);
            _current = (_current + 1) % _samples.Length;

            _timeTracker.Restart();
            if (_count < _samples.Length)
            {
                _count++;
            }
            return true;
        }

        /// <summary>
        /// The next OnSample only sets a new baseline and records no sample.
        /// </summary>
        public void NextItem()
        {
            _timeTracker.Stop();
            _prevSample = 0;
            _isTimerStarted = false;
        }

        public void Reset()
        {
            NextItem();
            _current = 0;
            _count = 0;
        }
    }
}
