/*
 * Exercises BigLock's counting of VIP holders against a non-VIP acquirer, and DispatchGroup's
 * timed Wait, using short delays to show that a call is still blocked.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace LorraRex.Tests
{
    public class LockTests
    {
        [Fact]
        public async Task NonVIPWaitsUntilEveryVIPHasReleased()
        {
            var bigLock = new BigLock();
            bigLock.AcquiredByVIP();
            bigLock.AcquiredByVIP();
            bigLock.ReleasedByVIP();

            // One VIP hold is left (two acquired, one released), so the non-VIP call must still be
            // pending after 200 ms; the last release lets it succeed within its 10 s limit.
            var nonVIP = Task.Run(() => bigLock.AcquiredByNonVIP(TimeSpan.FromSeconds(10)));
            Assert.NotSame(nonVIP, await Task.WhenAny(nonVIP, Task.Delay(200)));
            bigLock.ReleasedByVIP();
            Assert.True(await nonVIP);

            bigLock.AcquiredByVIP();
            bigLock.AcquiredByVIP();
            // ReleasedByAllVIP drops both holds at once, so a zero timeout is enough.
            bigLock.ReleasedByAllVIP();
            Assert.True(bigLock.AcquiredByNonVIP(TimeSpan.Zero));

            bigLock.AcquiredByVIP();
            // A single VIP hold makes a 50 ms non-VIP attempt return false instead of waiting on.
            Assert.False(bigLock.AcquiredByNonVIP(TimeSpan.FromMilliseconds(50)));
            bigLock.ReleasedByVIP();
            Assert.True(bigLock.AcquiredByNonVIP(TimeSpan.Zero));
        }

        [Fact]
        public void DispatchGroupWaitWithMilliseconds()
        {
            var group = new DispatchGroup();
            group.Enter();
            // With one Enter unmatched, Wait returns false for both 0 and 50 ms; after Leave it
            // returns true at once.
            Assert.False(group.Wait(0));
            Assert.False(group.Wait(50));
            group.Leave();
            Assert.True(group.Wait(0));
            Assert.True(group.Wait());
        }
    }
}
