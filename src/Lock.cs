/*
 * Provides a gate where any number of privileged holders can close access while other callers wait
 * until all of them have left. BigLock forwards to DispatchGroup, which keeps a holder count under
 * a lock and a ManualResetEvent that is signaled while the count is zero. Enter and Leave are
 * meant to be paired. LeaveAll and a successful finite or TimeSpan Wait force the count back to
 * zero and release every waiter.
 */
using System;
using System.Threading;

namespace LorraRex
{
    public class BigLock
    {
        public BigLock()
        {
            group = new DispatchGroup();
        }

        public void AcquiredByVIP()
        {
            this.group.Enter();
        }

        public void ReleasedByVIP()
        {
            this.group.Leave();
        }

        public void ReleasedByAllVIP()
        {
            this.group.LeaveAll();
        }

        /// <summary>
        /// Blocks until no VIP holds the gate or the timeout passes; a true result also clears the
        /// holder count.
        /// </summary>
        public bool AcquiredByNonVIP(TimeSpan timeout)
        {
            return this.group.Wait(timeout);
        }

        private DispatchGroup group;
    }

    public class DispatchGroup
    {
        public DispatchGroup()
        {
            this.count = 0U;
            this.signal = new ManualResetEvent(true);
        }

        public void Enter()
        {
            lock (this.countLock)
            {
                // Only the 0-to-1 transition closes the gate; if Reset throws, a new unsignaled
                // event replaces the old one so the gate still closes.
                if (this.count == 0U)
                {
                    try
                    {
                        this.signal.Reset();
                    }
                    catch (Exception)
                    {
                        this.signal = new ManualResetEvent(false);
                    }
                }
                this.count += 1U;
            }
        }

        public void Leave()
        {
            lock (this.countLock)
            {
                // Leaving with no holders is ignored, which keeps the unsigned count from wrapping
                // around to uint.MaxValue.
                if (this.count == 0U)
                    return;

                this.count -= 1U;

                // Example: after two Enter calls, the first Leave drops the count to 1 and the
                // gate stays closed; the second reaches 0 and signals.
                if (this.count == 0U)
                {
                    try
                    {
                        this.signal.Set();
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }

        public void LeaveAll()
        {
            lock (this.countLock)
            {
                if (this.count == 0U)
                    return;

                this.count = 0U;
                try
                {
                    this.signal.Set();
                }
                catch (Exception)
                {
                    
                }
            }
        }

        public bool Wait(int timeoutMs = Timeout.Infinite)
        {
            bool result = true;

            try
            {
                // Timeout.Infinite blocks indefinitely and 0 only polls; both return straight from
                // here and leave the count as it is.
                if (timeoutMs == Timeout.Infinite)
                    return this.signal.WaitOne();
                else if (timeoutMs == 0)
                    return this.signal.WaitOne(0);

                result = this.signal.WaitOne(TimeSpan.FromMilliseconds((double)timeoutMs));

                // A successful wait forces the count to zero, so Leave calls from holders who
                // entered earlier are then ignored.
                if (result)
                {
                    lock (this.countLock)
                    {
                        this.count = 0U;
                    }
                }
            }
            catch (Exception)
            {
                // If waiting throws, the count is cleared and false is returned, so the caller
                // treats the gate as not acquired.
                lock (this.countLock)
                {
                    this.count = 0U;
                }
                result = false;
            }

            return result;
        }

        public bool Wait(TimeSpan timeout)
        {
            bool result = true;

            try
            {
                result = this.signal.WaitOne(timeout);

                if (result)
                {
                    lock (this.countLock)
                    {
                        this.count = 0U;
                    }
                }
            }
            catch (Exception)
            {
                lock (this.countLock)
                {
                    this.count = 0U;
                }
                result = false;
            }

            return result;
        }

        private uint count;
        private ManualResetEvent signal;
        private readonly object countLock = new object();
    }
}
