/*
 * A synchronization context that tells a BlockingMonitor when a thread really blocks on wait
 * handles while this context is current. A zero timeout only polls, so it is passed through
 * without being reported. Every other wait is wrapped in a BlockingStart and BlockingEnd pair. The
 * wait itself goes to the wrapped context when one was given, or else to the base implementation.
 */
using System;
using System.Threading;

namespace Diagnostics
{
    internal sealed class DetectBlockingSynchronizationContext : SynchronizationContext
    {
        private readonly BlockingMonitor _monitor;
        private readonly SynchronizationContext _syncCtx;

        public DetectBlockingSynchronizationContext(BlockingMonitor monitor)
        {
            _monitor = monitor;

            // Without this flag the runtime does not send waits to the Wait override, and nothing
            // would be reported.
            this.SetWaitNotificationRequired();
        }

        public DetectBlockingSynchronizationContext(BlockingMonitor monitor, SynchronizationContext syncCtx)
            : this(monitor)
        {
            _syncCtx = syncCtx;
        }

        public override int Wait(IntPtr[] waitHandles, bool waitAll, int millisecondsTimeout)
        {
            if (millisecondsTimeout == 0)
            {
                // Not blocking, only checking to see if an item is signaled in the queue or not
                return WaitInternal(waitHandles, waitAll, millisecondsTimeout);
            }

            // BlockingEnd is in finally, so each start is matched by an end even if the wait
            // throws.
            _monitor.BlockingStart(DectectionSource.SynchronizationContext);

            try
            {
                return WaitInternal(waitHandles, waitAll, millisecondsTimeout);
            }
            finally
            {
                _monitor.BlockingEnd();
            }
        }

        private int WaitInternal(IntPtr[] waitHandles, bool waitAll, int millisecondsTimeout)
        {
            if (_syncCtx != null)
            {
                return _syncCtx.Wait(waitHandles, waitAll, millisecondsTimeout);
            }

            return base.Wait(waitHandles, waitAll, millisecondsTimeout);
        }
    }
}
