using System.Threading;

namespace Proxy.Mono.Utility.PrxCom
{
    public class PrxCriticalSection
    {
        public bool acquiredLock;
        public int threadId;
        public int enterCount;

        public delegate void ProtectedCode();

        /// <summary>
        /// This implementation of a critical section is a reentrant mutex.  
        ///  The same thread may acquire the lock multiple times, and it will not block.  
        /// </summary>
        public void Lock(ProtectedCode code)
        {
            try
            {
                Monitor.Enter(this);
                this.acquiredLock = true;
                this.enterCount++;
                this.threadId = Thread.CurrentThread.ManagedThreadId;
                code();
            }
            finally
            {
                if (this.acquiredLock)
                {
                    this.enterCount--;
                    if (this.enterCount == 0)
                    {
                        this.acquiredLock = false;
                        this.threadId = 0;
                    }
                    // Wakes one waiter on this object before the monitor is released.
                    Monitor.Pulse(this);
                    Monitor.Exit(this);
                }
            }
        }        
    }
}
