using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RootPaApp.Tests
{
    /// <summary>
    /// The named mutexes of the device lock and of the log, in this process.
    /// </summary>
    public class LockTests
    {
        /// <summary>
        /// Whether a thread that owns nothing can take the device lock's mutex.
        /// </summary>
        private static bool LockIsFree()
        {
            bool free = false;
            var thread = new Thread(() =>
            {
                using (var mutex = new Mutex(false, "RootPALock"))
                {
                    free = mutex.WaitOne(1000);
                    if (free) mutex.ReleaseMutex();
                }
            });
            thread.Start();
            thread.Join();
            return free;
        }

        [Fact]
        public void LockIsFreeAgainWhenItsHolderFailsOrLeavesIt()
        {
            // no session callback was set, so opening the session fails
            Assert.Equal(CommandResult.ROOTPA_ERROR_LOCK, new BaseService().acquireLock(true).result);
            Assert.True(LockIsFree());

            var thread = new Thread(() => new Mutex(false, "RootPALock").WaitOne());
            thread.Start();
            thread.Join(); // the thread has left the mutex without releasing it
            new BaseService().acquireLock(false);
            Assert.True(LockIsFree());
        }

        [Fact]
        public void LogThatCannotBeOpenedDoesNotBlockLaterLogging()
        {
            const string logFile = "c:\\rootpaservice_log.txt";
            File.Delete(logFile);
            Directory.CreateDirectory(logFile);
            try
            {
                Assert.Throws<UnauthorizedAccessException>(() => Log.d("not written"));
            }
            finally
            {
                Directory.Delete(logFile);
            }
            Assert.True(Task.Factory.StartNew(() => Log.d("written"), TaskCreationOptions.LongRunning).Wait(5000));
        }
    }
}
