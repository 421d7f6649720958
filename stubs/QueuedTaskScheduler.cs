// Stand-in for ParallelExtensionsExtras' QueuedTaskScheduler, which no registry here serves: only the
// constructor that this library calls. It runs the queued tasks in order on the target scheduler, at most
// maxConcurrencyLevel at once, handing them on to .NET's own ConcurrentExclusiveSchedulerPair.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LorraRex
{
    public class QueuedTaskScheduler : TaskScheduler
    {
        private readonly ConcurrentQueue<Task> pendingTasks = new ConcurrentQueue<Task>();
        private readonly TaskScheduler workers;
        private readonly int maxConcurrencyLevel;

        public QueuedTaskScheduler(TaskScheduler targetScheduler, int maxConcurrencyLevel)
        {
            this.maxConcurrencyLevel = maxConcurrencyLevel;
            workers = new ConcurrentExclusiveSchedulerPair(targetScheduler, maxConcurrencyLevel).ConcurrentScheduler;
        }

        public override int MaximumConcurrencyLevel => maxConcurrencyLevel;

        protected override void QueueTask(Task task)
        {
            pendingTasks.Enqueue(task);
            Task.Factory.StartNew(() =>
            {
                if (pendingTasks.TryDequeue(out Task next))
                {
                    TryExecuteTask(next);
                }
            }, CancellationToken.None, TaskCreationOptions.HideScheduler, workers);
        }

        // Never inline: a task waits its turn in the queue.
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;

        protected override IEnumerable<Task> GetScheduledTasks() => pendingTasks.ToArray();
    }
}
