using System;
using System.Threading;

namespace LorraRex
{
    public class Watchdog
    {
        private readonly double timeoutMs;
        private readonly Timer timer;

        public Watchdog(double timeoutMs, Action action)
        {
            this.timeoutMs = timeoutMs;
            timer = new Timer(state => action(), null, Timeout.Infinite, Timeout.Infinite);
        }

        // (Re)starts the one-shot countdown; the action runs on a pool thread once it runs out.
        public void Kick()
        {
            timer.Change(TimeSpan.FromMilliseconds(timeoutMs), Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }
}
