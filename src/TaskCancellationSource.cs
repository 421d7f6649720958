/*
 * Hands out cancellation tokens from a replaceable source: once the current source is cancelled,
 * the next Token read starts a new one, so Cancel affects only tokens handed out before it.
 */
using System;
using System.Threading;

namespace LorraRex
{
    public class TaskCancellationSource
    {
        private CancellationTokenSource source;


        public TaskCancellationSource() { }

        public CancellationToken Token
        {
            get
            {
                if (source == null || source.IsCancellationRequested == true)
                {
                    source = new CancellationTokenSource();
                }

                try
                {
                    return source.Token;
                }
                catch (Exception)
                {
                    // If reading the token throws, as it does on a disposed source, a new source
                    // replaces it.
                    source = new CancellationTokenSource();
                    return source.Token;
                }
            }
        }


        public void Cancel()
        {
            if (source != null && source.IsCancellationRequested == false)
            {
                try
                {
                    source.Cancel();
                }
                catch (Exception) { }
            }
        }
    }
}
