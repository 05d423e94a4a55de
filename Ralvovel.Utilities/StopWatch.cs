/*
 * A static event whose handlers receive each measured time as a PrintTimeEventArgs carrying the
 * elapsed TimeSpan.
 */
using System;

namespace Ralvovel.Utilities
{
    /// <summary>Where measured times are printed.</summary>
    public static class StopWatch
    {
        public static event EventHandler<PrintTimeEventArgs> TimePrinter;
    }

    public class PrintTimeEventArgs : EventArgs
    {
        public PrintTimeEventArgs(TimeSpan time)
        {
            Time = time;
        }

        public TimeSpan Time { get; }
    }
}
