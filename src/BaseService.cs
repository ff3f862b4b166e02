using System;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;

namespace RootPaApp
{
    /// <summary>
    /// Serialises client access to the driver session through a named system mutex held by a
    /// background worker, and relays provisioning state and trustlet data to the client.
    /// </summary>
    public class BaseService
    {
        //------------------------------------------------------------------------------------------------
        //-------------------------------------Internal Helper Functions----------------------------------
        //------------------------------------------------------------------------------------------------

        public delegate void KeyCallBack(bool Open); //Callback for opening and closing the MCDriver Session C Wrapper side

        //Returns whether or not the client has a lock on the C# served mcDriverP handle
        //true = Client has a lock
        //false = Client does not have the lock
        volatile bool ThreadLocked = false;

        /// <summary>
        /// this.StopWatch Stopwatch used for the lock timeout
        /// </summary>
        protected System.Diagnostics.Stopwatch StopWatch;

        /// <summary>
        /// CommandResult which contains the OK status of the lock command.
        /// </summary>
        protected CommandResult PreReturn;

        /// <summary>
        /// The worker gives up the lock once this many seconds pass without UpdateLockCounter being
        /// seen; each call starts the count again from zero.
        /// </summary>
        private static readonly int LOCK_TIMEOUT_S = 60; //Timeout on the lock in seconds.

        /// <summary>
        /// this.ThreadSafeKey the mutex used to prevent clients access to the mcDriveP handle
        /// </summary>
        protected static Mutex ThreadSafeKey = new Mutex(false, "RootPALock");

        /// <summary>
        /// this.Key Callback function to the MCDriver Session C Wrapper
        /// </summary>
        protected KeyCallBack Key;

        /// <summary>
        /// this.UseTestSE variable to indicate the use of Dev SE nodes.
        /// </summary>
        public bool UseTestSE = false;

        /// <summary>
        /// The LockCounterReset, whether or not the lock timeout timer has to be restarted.
        /// </summary>
        protected volatile bool LockCounterReset = false;

        /// <summary>
        /// sets the KeyCallBack delegate this.Key
        /// </summary>
        /// <param name="keyCallBack">the delegate to this.Key</param>
        public void setKey(KeyCallBack keyCallBack)
        {
            Key = keyCallBack;
        }

        /// <summary>
        /// For client time out on lock function.
        /// Called to specify that the client requires the lock for more time.
        /// </summary>
        public void UpdateLockCounter()
        {
            // The worker polls this flag, clears it and restarts its stopwatch, so each call gives
            // another 60 seconds counted from when the worker sees it.
            LockCounterReset = true;
        }

        /// <summary>
        /// acquireLock() method for a thread to obtain the lock on our shared resource
        /// A worker thread waits briefly for the lock; this method waits for its attempt before
        /// reporting the result
        /// </summary>
        public CommandResult acquireLock(bool openSession)
        {
            bool lock_success = false;

            // A second acquire while the lock is held returns ROOTPA_ERROR_LOCK at once without
            // starting a worker.
            if (!ThreadLocked)
            {
                //Create the background worker for waiting for and responding to lock time out, as well
                //as communications with the client
                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true; //Set progress reporting on
                ManualResetEvent lockTried = new ManualResetEvent(false); //Set once the worker holds the lock or has given up on it
                // The mutex is taken and released on this worker thread because only the owning
                // thread can release a Mutex, so the worker stays alive for as long as the lock is
                // held.
                worker.DoWork += delegate(object o, DoWorkEventArgs args)
                {
                    try
                    {
                        // ThreadSafeKey is a named system mutex, so the current holder may be
                        // another process as well as another instance in this one.
                        if (!ThreadSafeKey.WaitOne(50)) // on success we have the lock, else the caller reports the lock error
                        {
                            // Returning here skips the inner finally, so ReleaseMutex is not
                            // called on a mutex this thread never got. The outer finally still
                            // wakes the caller with lock_success false.
                            return;
                        }
                        try
                        {
                            Log.d("Lock Acquired");

                            //Set the thread locked bool true
                            ThreadLocked = true;

                            if (openSession == true) //This means we can open the session if we need too
                            {
                                Log.d("Session to CMTL opened by client");
                                // The session is opened before the caller is released, so the
                                // client's first command after acquireLock finds it open.
                                Key(true); //Open the Session to the MCDriver handle
                            }

                            PreReturn = new CommandResult(CommandResult.ROOTPA_OK);
                            StopWatch = new Stopwatch();
                            StopWatch.Start();
                            lock_success = true;
                            lockTried.Set();

                            // keep the lock until the client releases it or the lock times out
                            do
                            {
                                // The loop polls without sleeping until releaseLock clears
                                // ThreadLocked or LOCK_TIMEOUT_S seconds pass since the last
                                // restart.
                                if (LockCounterReset) //Client requested more time
                                {
                                    Log.d("Lock timeout timer updated");
                                    LockCounterReset = false;
                                    StopWatch.Restart();
                                }
                            }
                            while (ThreadLocked && StopWatch.Elapsed < TimeSpan.FromSeconds(LOCK_TIMEOUT_S));
                            StopWatch.Stop();

                            // Elapsed above the timeout tells the two exits apart. It only changes
                            // the log lines, and both paths close the session the same way.
                            if (StopWatch.Elapsed > TimeSpan.FromSeconds(LOCK_TIMEOUT_S)) //Timeout reached
                            {
                                Log.d("Lock timed out");
                            }

                            if (openSession == true)
                            {
                                if (StopWatch.Elapsed > TimeSpan.FromSeconds(LOCK_TIMEOUT_S)) //Timeout reached
                                {
                                    Log.d("Session to CMTL closed by lock timeout");
                                }
                                else
                                {
                                    Log.d("Session to CMTL closed by client");
                                }
                                // The session is closed before the mutex is released, so the next
                                // holder never starts with this holder's session still open.
                                Key(false); //Close the Session to the MCDriver handle
                            }
                        }
                        finally
                        {
                            //Release the lock if we are here this thread is finished, timed out or failed
                            ThreadLocked = false;
                            // ThreadLocked is false on every exit by now, including a timeout, so
                            // a later releaseLock returns ROOTPA_ERROR_LOCK. ReleaseMutex must run
                            // here, on the owning thread.
                            ThreadSafeKey.ReleaseMutex();
                            Log.d("Lock Released");
                        }
                    }
                    catch (AbandonedMutexException) //The previous owner left the mutex without releasing it: WaitOne gave it to us
                    {
                        // WaitOne throws this while still handing over ownership, so the mutex is
                        // released here. The inner try never ran, lock_success stays false and the
                        // caller gets ROOTPA_ERROR_LOCK.
                        ThreadSafeKey.ReleaseMutex();
                        if (ThreadLocked)
                        {
                            Log.d("ACCESS DENIED to lock");
                            ThreadLocked = false;
                        }
                    }
                    finally
                    {
                        // Runs on every path, so the caller's WaitOne below always returns. On
                        // success the event was already set before the hold loop.
                        lockTried.Set();
                    }
                };

                worker.RunWorkerAsync();
                // Blocks only until the worker has the lock or has given up, not for the whole
                // time the lock is held.
                lockTried.WaitOne();

                if (lock_success)
                {
                    lock_success = false;
                    return new CommandResult(CommandResult.ROOTPA_OK);
                }
            }

            return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
        }

        /// <summary>
        /// releaseLock() method for a thread to release the lock on our shared resource
        /// will check to see if there is a lock, it will not run if it doesn't have the lock
        /// </summary>
        public CommandResult releaseLock()
        {
            // Clearing the flag only signals the worker. The session close and the mutex release
            // happen on the worker thread shortly after this returns.
            if (ThreadLocked)
            {
                ThreadLocked = false; //Tell the lock worker to release the lock
                return new CommandResult(CommandResult.ROOTPA_OK);
            }
            else //If we don't have the lock, let the client know.
            {
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }
        }

        public bool Threadlocked() { return ThreadLocked; }

        //------------------------------------------------------------------------------------------------
        //-------------------------------------Proxy Handler----------------------------------------------
        //------------------------------------------------------------------------------------------------

        /// <summary>
        /// this.se_ = variable for allowing specification of an alternative SE. Must be set prior to
        /// launching RootPA
        /// </summary>
        public string se_ = "https://se.cgbe.cymetor.com";

        /// <summary>
        /// Handles setting up the proxy for external access on the network.
        /// </summary>
        public void setupProxy()
        {
            System.Net.IWebProxy proxy = System.Net.WebRequest.GetSystemWebProxy();//Get the proxy settings
            string ProxyAddress = "";
            if (proxy != null)
            {
                Uri address = null;
                try
                {
                    // An empty se_ falls back to the default address. A null or malformed se_
                    // makes new Uri throw, which the catch below logs.
                    if(se_ == "") // No Alternative address given
                    {
                        address = new Uri("https://se.cgbe.cymetor.com");//Latest
                    }
                    else //Client side specified alternative SE.
                    {
                        address = new Uri(se_);
                    }
                    

                    System.Net.WebRequest req = System.Net.WebRequest.Create(address.ToString());
                    System.Net.IWebProxy checkProxy = req.Proxy;
                    Uri proxyUri = checkProxy.GetProxy(address);
                    ProxyAddress = checkProxy.IsBypassed(address) ? "" : proxyUri.AbsoluteUri; // no proxy: clear the variables


                    Log.d("Setting proxy Address...");
                    // An empty value removes the variable from this process's environment. The
                    // Process target leaves the machine and user settings unchanged.
                    System.Environment.SetEnvironmentVariable("https_proxy", ProxyAddress, System.EnvironmentVariableTarget.Process);
                    System.Environment.SetEnvironmentVariable("http_proxy", ProxyAddress, System.EnvironmentVariableTarget.Process);
                    Log.d("Completed");
                }
                catch (Exception e)
                {

                    Log.e("BaseService.setupProxy FAILURE in getting the proxy: " + e.ToString());
                }
            }
        }

        /// <summary>
        /// This function allows us to write each component of the str string into the byte array
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        static byte[] getBytes(string str)
        {
            // Copies the UTF-16 code units as they are, two bytes per char. For example "ab" gives
            // the 4 bytes 61 00 62 00 on a little-endian machine.
            byte[] bytes = new byte[str.Length * sizeof(char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        //------------------------------------------------------------------------------------------------
        //-------------------------------------Callback Function and Subscription Handler-----------------
        //------------------------------------------------------------------------------------------------
        #region

        /// <summary>
        /// delegate class function for statecallback
        /// </summary>
        /// <param name="state"></param>
        /// <param name="error"></param>
        public delegate void StateCallBack(ProvisioningState state, int error);

        /// <summary>
        /// delegate class function for Trustletcallback
        /// </summary>
        /// <param name="trustlet"></param>
        public delegate void TrustletCallBack(byte[] trustlet);

        /// <summary>
        /// this.callback StateCallBack class variable
        /// </summary>
        public StateCallBack callback;
        /// <summary>
        /// this.Tcallback TrustletCallBack type
        /// </summary>
        public TrustletCallBack Tcallback;

        /// <summary>
        /// Broadcasts the provisioning state to client
        /// client will receive a callback
        /// </summary>
        /// <param name="state"></param>
        /// <param name="ret"></param>
        public void BroadcastStateToClient(Int32 state, Int32 ret)
        {
            // Must follow setStateCallBack, because invoking a null delegate throws
            // NullReferenceException.
            callback.Invoke((ProvisioningState)state, ret);
        }

        /// <summary>
        /// Set the StateCallBack value
        /// very specific to callbacks, on client-server
        /// </summary>
        /// <param name="Pcallback">StateCallBack variable</param>
        public void setStateCallBack(StateCallBack Pcallback)
        {
            callback = Pcallback;
        }

        /// <summary>
        /// Broadcasts the trustlet to client
        /// </summary>
        /// <param name="trustlet">Trustlet Binary</param>
        public void BroadcastTrustletToClient(byte[] trustlet)
        {
            Tcallback.Invoke(trustlet);
        }

        /// <summary>
        /// Set the TrustletCallBack value
        /// very specific to callbacks, on client-server
        /// </summary>
        /// <param name="Pcallback">TrustletCallBack variable</param>
        public void setTrustletCallBack(TrustletCallBack Pcallback)
        {
            Tcallback = Pcallback;
        }

        /// <summary>
        /// Handles the calback when an Trustlet is received from the server.
        /// </summary>
        /// <param name="trustlet"></param>
        public void trustletInstallCallback(byte[] trustlet)
        {
            // The state goes out before the bytes, so the client learns of the install before it
            // receives the trustlet.
            BroadcastStateToClient((Int32)ProvisioningState.PROVISIONING_STATE_INSTALL_TRUSTLET,
                                   CommandResult.ROOTPA_OK);
            BroadcastTrustletToClient(trustlet);
        }
        #endregion
    }
}
