/*
 * Provides a lock shared by every process on the machine. The constructor blocks on a named system
 * mutex until it is acquired or the wait runs out, and Dispose releases it, so callers hold the
 * lock for the span of a using block.
 */
namespace StatServer
{
    using System;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;

    internal class MachineLock : IDisposable
    {
        /// <summary>
        /// Set once the mutex is acquired. Dispose releases the mutex only when this is true.
        /// </summary>
        public bool owned;
        private Mutex mutex;

        public MachineLock(int wait = -1)
        {
            // Every instance opens the same named mutex, so all MachineLock users contend for one
            // lock. Passing false means that creating the mutex does not take it.
            this.mutex = new Mutex(false, "d09db2ff-bd05-46a1-a8c9-0062bc092bd7");

            // Grants full control to the world SID so that processes under other accounts can open
            // the mutex. Where access control is unsupported, the exception is swallowed and the
            // default security stays.
            var allowEveryoneRule =
                new MutexAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    MutexRights.FullControl, AccessControlType.Allow);

            var securitySettings = new MutexSecurity();
            securitySettings.AddAccessRule(allowEveryoneRule);

            try
            {
                this.mutex.SetAccessControl(securitySettings);
            }
            catch (PlatformNotSupportedException)
            {
            }

            try
            {
                // -1 waits with no limit; any other value is milliseconds, so 10000 gives up after
                // ten seconds.
                if (wait == -1)
                {
                    this.owned = this.mutex.WaitOne(-1, false);
                }
                else
                {
                    this.owned = this.mutex.WaitOne(wait, false);
                }

                if (this.owned == false)
                {
                    // Disposed here because a constructor that throws leaves no object for a using
                    // block to dispose.
                    this.mutex.Dispose();
                    throw new TimeoutException("Machine lock timed out");
                }
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this thread, so it is treated as owned
                // and released later.
                this.owned = true;
            }
        }

        public void Dispose()
        {
            if (this.mutex != null)
            {
                if (this.owned)
                {
                    this.mutex.ReleaseMutex();
                }
                this.mutex.Dispose();
            }
        }
    }
}
