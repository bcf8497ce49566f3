/*
 * Runs an action under either the shared or the exclusive side of one lock; the finally blocks
 * release the lock even when the action throws.
 */
using System;
using System.Threading;

namespace Lib.Log
{
    /// <summary>
    /// Runs an action under the read or the write side of one ReaderWriterLockSlim.
    /// </summary>
    internal class ReaderWriterLockWrapper
    {
        /// <summary>
        /// The lock uses the default no-recursion policy, so calling either method again from
        /// inside an action on the same thread throws LockRecursionException.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        public void ReaderLock(Action action)
        {
            _lock.EnterReadLock();
            try
            {
                action();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public void WriterLock(Action action)
        {
            _lock.EnterWriteLock();
            try
            {
                action();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }
    }
}
