/*
 * Measures the milliseconds since construction or the last Reset, using a stopwatch that starts
 * running as soon as it is created.
 */
using System.Diagnostics;

namespace Helper.Timing
{
    public class Interval
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public long ElapsedMilliseconds
        {
            get { return _stopwatch.ElapsedMilliseconds; }
        }

        public void Reset()
        {
            _stopwatch.Restart();
        }
    }
}
