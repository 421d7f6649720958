/*
 * Builds a RunLevel limited to 3 with actions for levels 1 to 3 that record "upN" and "downN",
 * then checks the order the actions run in and the level and changed flag reported through the
 * callbacks. xUnit creates a new instance for each test, so each test starts at level 0 with an
 * empty record.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace LorraRex.Tests
{
    public class RunLevelTests
    {
        private readonly List<string> ran = new List<string>();
        private readonly RunLevel runLevel = new RunLevel(3);

        public RunLevelTests()
        {
            for (uint level = 1; level <= 3; level++)
            {
                AddLevel(level, true, true);
            }
        }

        private void AddLevel(uint level, bool startupSucceeds, bool shutdownSucceeds)
        {
            runLevel.AddRunLevelWithActions(level,
                () => { ran.Add("up" + level); return startupSucceeds; },
                () => { ran.Add("down" + level); return shutdownSucceeds; });
        }

        /// <summary>
        /// Turns a callback-style call into a (level, changed) pair, failing if the callback does
        /// not fire within 5 s.
        /// </summary>
        private static (uint, bool) Wait(System.Action<RunLevelChangedAction> call)
        {
            var done = new TaskCompletionSource<(uint, bool)>();
            call((level, changed) => done.SetResult((level, changed)));
            Assert.True(done.Task.Wait(5000));
            return done.Task.Result;
        }

        private uint Current()
        {
            var done = new TaskCompletionSource<uint>();
            runLevel.GetRunLevel(level => done.SetResult(level));
            Assert.True(done.Task.Wait(5000));
            return done.Task.Result;
        }

        [Fact]
        public void StepsUpAndDownThroughTheLevelsInOrder()
        {
            // From 0 to 3 runs up1 to up3; back down to 1 runs down3 and down2 but not down1,
            // since level 1 stays up.
            Assert.Equal((3u, true), Wait(done => runLevel.SetRunLevel(3, done)));
            Assert.Equal((1u, true), Wait(done => runLevel.SetRunLevel(1, done)));
            Assert.Equal(1u, Current());
            Assert.Equal(new[] { "up1", "up2", "up3", "down3", "down2" }, ran);
        }

        [Fact]
        public void ALevelBeyondTheLimitIsRefused()
        {
            // 4 is above the limit of 3, so no action runs and the callback reports level 0
            // unchanged.
            Assert.Equal((0u, false), Wait(done => runLevel.SetRunLevel(4, done)));
            Assert.Empty(ran);
        }

        [Fact]
        public void AFailingActionStopsTheClimbAndTheDescent()
        {
            // Level 2 is added again with failing actions: the climb stops after up2 and reports
            // level 1 with changed true.
            AddLevel(2, false, false);

            Assert.Equal((1u, true), Wait(done => runLevel.SetRunLevel(3, done)));
            Assert.Equal(new[] { "up1", "up2" }, ran);

            // Now startup succeeds but shutdown fails: the climb reaches 3, and the descent to 0
            // stops at 2 because down2 fails, so down1 never runs.
            AddLevel(2, true, false);
            Assert.Equal((3u, true), Wait(done => runLevel.SetRunLevel(3, done)));
            Assert.Equal((2u, true), Wait(done => runLevel.SetRunLevel(0, done)));
            Assert.Equal(new[] { "up1", "up2", "up2", "up3", "down3", "down2" }, ran);
        }

        [Fact]
        public void MinimumAndMaximumOnlyMoveTowardTheirBound()
        {
            // The minimum raises 0 to 2, while a lower minimum of 1 changes nothing; a maximum of
            // 3 above the current 2 changes nothing, while 1 lowers it and runs down2.
            Assert.Equal((2u, true), Wait(done => runLevel.SetMinimumRunLevel(2, done)));
            Assert.Equal((2u, false), Wait(done => runLevel.SetMinimumRunLevel(1, done)));
            Assert.Equal((2u, false), Wait(done => runLevel.SetMaximumRunLevel(3, done)));
            Assert.Equal((1u, true), Wait(done => runLevel.SetMaximumRunLevel(1, done)));
            Assert.Equal(new[] { "up1", "up2", "down2" }, ran);
        }
    }
}
