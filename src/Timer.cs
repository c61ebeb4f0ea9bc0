/*
 * Wraps a Stopwatch as a millisecond clock: init restarts it from zero, and getTime gives
 * milliseconds since then.
 */
using System.Diagnostics;

namespace Demo
{
    /// <summary>
    /// Show clock in milliseconds.
    /// </summary>
    class Timer
    {
        Stopwatch watch = new Stopwatch();

        public void init()
        {
            watch.Restart();
        }

        public long getTime()
        {
            return watch.ElapsedMilliseconds;
        }
    }
}
