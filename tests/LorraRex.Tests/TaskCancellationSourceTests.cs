/*
 * Checks that TaskCancellationSource hands out the same token until Cancel, then a fresh
 * uncancelled one, while the old token stays cancelled.
 */
using Xunit;

namespace LorraRex.Tests
{
    public class TaskCancellationSourceTests
    {
        [Fact]
        public void HandsOutANewTokenOnceTheLastWasCancelled()
        {
            var source = new TaskCancellationSource();
            var token = source.Token;
            Assert.Equal(token, source.Token);

            source.Cancel();
            Assert.True(token.IsCancellationRequested);
            Assert.False(source.Token.IsCancellationRequested);
        }
    }
}
