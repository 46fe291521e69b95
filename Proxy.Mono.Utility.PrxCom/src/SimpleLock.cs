/*
 * Wraps a PrxCriticalSection's monitor in an IDisposable so a using block can hold it. Lock enters
 * the monitor and updates the section's shared acquiredLock, enterCount and threadId fields in the
 * same way PrxCriticalSection.Lock does, and Unlock reverses those updates. Dispose calls Unlock,
 * but the finalizer passes false and so leaves the monitor alone.
 */
using System;
using System.Threading;

namespace Proxy.Mono.Utility.PrxCom
{
    public class SimpleLock : IDisposable
    {
        private bool disposed = false;
        private bool acquiredLock;
        private PrxCriticalSection criticalSection;

        /// <summary>
        /// The ref parameter is only read: the section object is shared, not copied. With doLock
        /// true, the lock is taken before the constructor returns.
        /// </summary>
        public SimpleLock(ref PrxCriticalSection criticalSection, bool doLock = false)
        {
            this.criticalSection = criticalSection;
            this.acquiredLock = false;
            if (doLock)
            {
                Lock();
            }
        }

        public void Lock()
        {
            Monitor.Enter(this.criticalSection);
            this.acquiredLock = true;
            this.criticalSection.acquiredLock = true;
            this.criticalSection.enterCount++;
            this.criticalSection.threadId = Thread.CurrentThread.ManagedThreadId;
        }
        /// <summary>
        /// The per-instance flag makes a second Unlock or Dispose do nothing. Monitor.Exit must run
        /// on the thread that called Lock.
        /// </summary>
        public void Unlock()
        {
            if (this.acquiredLock)
            {
                this.acquiredLock = false;
                // Section state resets only when the shared count reaches zero, so nested holders
                // on the same thread keep it marked as held.
                if (--this.criticalSection.enterCount == 0)
                {
                    this.criticalSection.acquiredLock = false;
                    this.criticalSection.threadId = 0;
                }
                Monitor.Pulse(this.criticalSection);
                Monitor.Exit(this.criticalSection);
            }
        }


        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Unlock();
                }
                disposed = true;
            }
        }


        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~SimpleLock()
        {
            Dispose(false);
        }



        #endregion


    }
}
