using System;
using System.Diagnostics;
using Xunit;

namespace LorraRex.Tests
{
    public class ProcessInfoTests
    {
        [Fact]
        public void NamesAProcessAndTellsWhetherItIsForeground()
        {
            var id = Environment.ProcessId;
            Assert.Equal(Process.GetCurrentProcess().ProcessName, ProcessInfo.GetProcessNameById(id));

            // This machine shows no desktop windows: the test host is a background process, then a cache hit.
            Assert.False(ProcessInfo.SharedInstance.IsForegroundProcess(id));
            Assert.False(ProcessInfo.SharedInstance.IsForegroundProcess(id));

            // An id that no process has gives an empty name, not null.
            Assert.Equal("", ProcessInfo.GetProcessNameById(int.MaxValue));
            Assert.False(ProcessInfo.SharedInstance.IsForegroundProcess(int.MaxValue));
        }
    }
}
