/*
 * Keeps the most recent float samples in a fixed-size ring buffer and reports their average,
 * maximum and 99th percentile. Push overwrites the oldest slot once the window is full, and each
 * property scans only the samples stored so far.
 */
using System;

namespace PerfTools
{
    /// <summary>
    /// Statistics over the last samples pushed, up to the window size.
    /// </summary>
    public sealed class RollingStat
    {
        private readonly float[] _samples;
        private int _count;
        private int _next;

        public RollingStat(int window)
        {
            // A window of zero or less still gets one slot, so the modulo in Push never divides by
            // zero.
            _samples = new float[Math.Max(1, window)];
        }

        public void Push(float value)
        {
            _samples[_next] = value;
            _next = (_next + 1) % _samples.Length;
            _count = Math.Min(_count + 1, _samples.Length);
        }

        public float Average
        {
            get
            {
                if (_count == 0) return 0f;
                float sum = 0f;
                for (int i = 0; i < _count; i++) sum += _samples[i];
                return sum / _count;
            }
        }

        public float Max
        {
            get
            {
                float max = 0f;
                for (int i = 0; i < _count; i++) max = Math.Max(max, _samples[i]);
                return max;
            }
        }

        public float Percentile99
        {
            get
            {
                if (_count == 0) return 0f;
                float[] sorted = new float[_count];
                Array.Copy(_samples, sorted, _count);
                Array.Sort(sorted);
                // Nearest-rank index: with 10 samples, ceil(9.9) - 1 = 9, which is the largest
                // sample.
                return sorted[Math.Max(0, (int)Math.Ceiling(0.99 * _count) - 1)];
            }
        }
    }
}
