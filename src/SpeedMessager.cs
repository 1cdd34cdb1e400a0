/*
 * Turns each progress report into a text line with bytes done, the total and a speed, using a
 * stopwatch that restarts on every UpdateTransfer call.
 */
using System;
using System.Diagnostics;

namespace StellarCodexLauncher
{
    public class SpeedMessager
    {
        private readonly Action<string> output;
        private readonly Stopwatch watch = new Stopwatch();
        private long lastTransferred;
        private double speed;

        public SpeedMessager(Action<string> output)
        {
            this.output = output;
        }

        public void UpdateTransfer(long transferred, long total)
        {
            if (watch.IsRunning)
                speed = (transferred - lastTransferred) / watch.Elapsed.TotalSeconds;
            lastTransferred = transferred;
            watch.Restart();
            // The cast drops the fractional part of the speed.
            output(transferred + " / " + total + " bytes, " + (long)speed + " B/s");
        }
    }
}
