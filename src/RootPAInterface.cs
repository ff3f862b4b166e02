using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Threading;

namespace RootPaApp
{
    /// <summary>
    /// CommonPAWrapper class
    /// This is the class which wraps the functions of the rootpacommon.dll
    /// </summary>
    public class CommonPAWrapper
    {
       
        //------------------------------------------------------------------------------------------------
        //-------------------------------------Local Variables--------------------------------------------
        //------------------------------------------------------------------------------------------------
        private const string DLL_NAME = "rootpacommon.dll"; //External dll to call (RootPaCommon.dll)

        /// <summary>
        /// Replaced on every PROVISIONING_STATE_INSTALL_TRUSTLET callback, so it holds only the
        /// most recent trustlet.
        /// </summary>
        public byte[] Trustlet; //Trustlet variable to store a copy of the latest trustlet install

        //------------------------------------------------------------------------------------------------
        //-------------------------------------Imported Functions-----------------------------------------
        //------------------------------------------------------------------------------------------------
        #region //Functions imported from the rootpacommon.dll
        [DllImport(DLL_NAME, EntryPoint = "executeCmpCommands", CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 executeCmpCommands(Int32 numberOfCommands, CmpMessage[] commands,
                                                          [In, Out] CmpMessage[] responses, uint[] internalError);

        [DllImport(DLL_NAME, EntryPoint = "openSessionToCmtl", CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 openSessionToCmtl();

        [DllImport(DLL_NAME, EntryPoint = "closeSessionToCmtl", CallingConvention = CallingConvention.Cdecl)]
        protected static extern void closeSessionToCmtl();

        [DllImport(DLL_NAME, EntryPoint = "setPaths", CallingConvention = CallingConvention.Cdecl)]
        protected static extern void setPaths(string storageDirP, string certDirP);

        [DllImport(DLL_NAME, EntryPoint = "setSeAddress", CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 setSeAddress(string addrP, UInt32 length);

        [DllImport(DLL_NAME, EntryPoint = "getVersion", CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 getVersion(ref Int32 tag, ref mcVersionInfo_t versionP);

        [DllImport(DLL_NAME, EntryPoint = "getSuid", CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 getSuid(ref mcSuid_t suidP);

        [DllImport(DLL_NAME, EntryPoint = "isRootContainerRegistered", CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 isRootContainerRegistered(ref bool isRegisteredP);

        [DllImport(DLL_NAME, EntryPoint = "isSpContainerRegistered", CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 isSpContainerRegistered(UInt32 spid, ref bool isRegisteredP);

        [DllImport(DLL_NAME, EntryPoint = "getSpContainerState", CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 getSpContainerState(UInt32 spid, ref mcContainerState_t stateP);

        [DllImport(DLL_NAME, EntryPoint = "getSpContainerStructure", CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 getSpContainerStructure(UInt32 spid, ref SpContainerStructure spContainerStructureP);

        [DllImport(DLL_NAME, EntryPoint = "doProvisioning", CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 doProvisioning(UInt32 spid, ProvisioningStateCallBack callbackP,
                                                      getSystemInfoCallback systemInfoCallbackP);

        [DllImport(DLL_NAME, EntryPoint = "installTrustlet", CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 installTrustlet(UInt32 spid, ProvisioningStateCallBack callbackP,
                                                       getSystemInfoCallback systemInfoCallbackP,
                                                       [In] ref trustletInstallationData_t dataP);

        [DllImport(DLL_NAME, EntryPoint = "unregisterRootContainer", CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 unregisterRootContainer(ProvisioningStateCallBack callbackP,
                                                               getSystemInfoCallback systemInfoCallbackP);
        #endregion

        /// <summary>
        /// The CommonPAWrapper() class public contructor
        /// </summary>
        public CommonPAWrapper()
        {
            Log.d("CommonPAWrapper: constructor");
            // CurrentUser is a struct property, so these reads do not throw even when no login has
            // set it yet.
            Log.d(">>USERNAME: " + CurrentUser.Username);
            Log.d(">>OEM privlidges: " + CurrentUser.OEM);
            Log.d(">>DEVELOPER privlidges: " + CurrentUser.DEVELOPER);
            // Lets the lock worker open and close the session through this instance's imported
            // calls.
            baseService_.setKey(CmtlSessionControl);
        }

        /// <summary>
        /// Set the value for the CurrentUser.
        /// I made this variable static to allow code in validators to set the value too.
        /// </summary>
        static public User CurrentUser { get; set; }

        //------------------------------------------------------------------------------------------------
        //------------------------------------------------------------------------------------------------
        //-----------------------------------------Wrapper Functions--------------------------------------
        //------------------------------------------------------------------------------------------------
        //------------------------------------------------------------------------------------------------
        #region //Wrapper Functions for the rootpacommon.dll
        /// <summary>
        /// BaseService object for hanling callbacks and locks. More information in BaseService.cs
        /// </summary>
        public BaseService baseService_ = new BaseService();
               
        /// <summary>
        /// These bool are setup to tell C++ wrapper of various operations.
        /// </summary>
        public static int STATES_DONE_IDX = 0;
        public static int STATES_INSTALL_IDX = 9;
        /// <summary>
        /// states_ has STATES_INSTALL_IDX entries, so valid indices run from 0 to 8.
        /// STATES_DONE_IDX picks states_[0], which waitUntilDone polls.
        /// </summary>
        public static bool[] states_ = new bool[STATES_INSTALL_IDX];

        /// <summary>
        /// Callback to the MCDriverSessionHandle, will open and close the mcDriveHandle in the rootpacommon.dll
        /// </summary>
        /// <param name="open">Open = true, Close = false</param>
        public void CmtlSessionControl(bool open)
        {
            if (true == open)
            {
                this.openSessionToCmtlC();
            }
            else if (false == open)
            {
                this.closeSessionToCmtlC();
            }
        }

        /* Executes the given array of commands over a channel of the SPID that is
        * specified during BThread construction.
        *
        * This function is meant for controlling non-TEE middleware behaviour like
        * provisioning (i.e. subscription). The algorithm in pseudo is:
        *
        * for (i = 0; i < numberOfCommands; ++i)
        * {
        *    execute commands[i]
        *         if command execution was not successful
        *      break;
        *    else
        *      responses[i] = response to commands[i]
        * }
        *
        * If command execution was abandoned, an error is sent to peer and
        * appropriate response status is returned.
        *
        * @param numberOfCommands number of commands to execute
        * @param commands [in] commands in array that are processed in order
        * @param responses [in, out] space for as many responses as commands
        *                  (the length of the array must be identical)
        * @param internalError [out] table containing most recent internal errors
        *                    that has succeeded, optional
        *
        * @return  RootPA result: ROOTPA_OK if everything went well
        *          RootPA error code in case of problems during command handling,
        *          e.g. ROOTPA_ERROR_ILLEGAL_ARGUMENT in case invalid command is given
        */
        public uint executeCmpCommandsC(Int32 numberOfCommands, CmpCommand[] commands,
                                                                out CmpCommand[] responses,
                                                                out uint[] internalError)
        {
            // numberOfCommands must not exceed commands.Length. Every array passed to the native
            // call is sized from commands.Length, while the native side handles numberOfCommands
            // entries.
            int len = commands.Length; // size of the commands
                                       // Set up cmp commands
            CmpMessage[] cmpCommands = new CmpMessage[len];
            CmpMessage[] cmpResponses = new CmpMessage[len];
            internalError = new uint[len];

            for (int i = 0; i < len; ++i)
            {
                //Populate the CMP internal array type
                cmpCommands[i].length  = commands[i].length;
                // Each command is copied into unmanaged memory so the native code gets a fixed
                // pointer. SizeOf(byte) is 1, so a 5-byte command allocates 5 bytes.
                cmpCommands[i].contentP = Marshal.AllocHGlobal(
                                            (((int)cmpCommands[i].length) * Marshal.SizeOf(typeof(byte))));
                for (int j = 0; j < cmpCommands[i].length; j++)
                {
                    Marshal.WriteByte(cmpCommands[i].contentP, j, commands[i].contentP[j]);
                }
                cmpCommands[i].hdr = commands[i].hdr;
                // Response pointers start as zero. An entry the native call leaves unfilled keeps
                // length 0, copies to an empty array, and its FreeHGlobal(IntPtr.Zero) does
                // nothing.
                cmpResponses[i].contentP = System.IntPtr.Zero;
            }

            //Run the dll function
            UInt32 err = executeCmpCommands(numberOfCommands, cmpCommands, cmpResponses, internalError);

            //Populate the responses before returning and unpinning the array
            responses = new CmpCommand[len];
            for (int i = 0; i < len; ++i)
            {
                //Handle resposnes
                responses[i].length = cmpResponses[i].length;
                responses[i].hdr = cmpResponses[i].hdr;
                responses[i].contentP = new byte[cmpResponses[i].length];
                for (int j = 0; j < cmpResponses[i].length; ++j)
                {
                    // Response bytes are copied into managed arrays before the free loop below
                    // releases their unmanaged buffers.
                    responses[i].contentP[j] = Marshal.ReadByte(cmpResponses[i].contentP, j);
                }
            }
            for (int i = 0; i < len; ++i)
            {
                //Clear the memory pointers
                Marshal.FreeHGlobal(cmpCommands[i].contentP);
                // FreeHGlobal requires each response buffer to be LocalAlloc-compatible memory,
                // the same kind AllocHGlobal returns.
                Marshal.FreeHGlobal(cmpResponses[i].contentP);
            }

            //Return the error result
            return err;
        }

        /// <summary>
        /// Sends a trustlet install command to the TEE Id obtain by the system SpId
        /// </summary>
        /// <param name="spid"></param>
        /// <param name="dataP"></param>
        /// <returns></returns>
        public UInt32 installTrustletC(UInt32 spid, trustletInstallationData_t dataP)
        {
            // These delegates are kept alive only for the duration of the native call, so the
            // native code must not call them after it returns. Because stateUpdateCallback is an
            // instance method, its reports reach this instance's baseService_.
            return installTrustlet(spid,
                                    new ProvisioningStateCallBack(stateUpdateCallback),
                                    new getSystemInfoCallback(SystemInfoCallbackFunction),
                                    ref dataP);
        }

        
        /// <summary>
        /// Performs the provisioning operation on the TEE
        /// </summary>
        /// <param name="spid"></param>
        /// <returns></returns>
        public UInt32 doProvisioningC(UInt32 spid)
        {
            return doProvisioning(spid,
                                    new ProvisioningStateCallBack(stateUpdateCallback),
                                    new getSystemInfoCallback(SystemInfoCallbackFunction));
        }

        /// <summary>
        /// Performs an unregister type commmand on the TEE
        /// </summary>
        /// <returns></returns>
        public UInt32 unregisterRootContainerC()
        {
            return unregisterRootContainer(new ProvisioningStateCallBack(stateUpdateCallback),
                                    new getSystemInfoCallback(SystemInfoCallbackFunction));
        }

        /// <summary>
        /// Gets the structure for the container with the selected SPID
        /// </summary>
        /// <returns></returns>
        public UInt32 getSpContainerStructureC(UInt32 spid, out SpContainerStructure spContainerStructureP)
        {
            spContainerStructureP = new SpContainerStructure();

            return getSpContainerStructure(spid, ref spContainerStructureP);
        }

        /// <summary>
        /// Gets the state of the container with the selected SPID
        /// </summary>
        /// <returns></returns>
        public UInt32 getSpContainerStateC(UInt32 spid, out mcContainerState_t stateP)
        {
            // The initial value only satisfies the out rule before passing by ref, and it stays in
            // place if the native call writes nothing. The defaults in the neighbouring wrappers
            // serve the same purpose.
            stateP = mcContainerState_t.MC_CONT_STATE_UNREGISTERED;

            return getSpContainerState(spid, ref stateP);
        }

        /// <summary>
        /// Retreives a bool telling us whether of not a container with the selected spid value is
        /// registered on the TEE
        /// </summary>
        /// <param name="spid"></param>
        /// <param name="isRegisteredP"></param>
        /// <returns></returns>
        public UInt32 isSpContainerRegisteredC(UInt32 spid, out bool isRegisteredP)
        {
            isRegisteredP = new bool();

            return isSpContainerRegistered(spid, ref isRegisteredP);
        }
        /// <summary>
        /// Retreives a bool telling us whether of not the root container is registered
        /// on the TEE
        /// </summary>
        /// <param name="isRegisteredP"></param>
        /// <returns></returns>
        public UInt32 isRootContainerRegisteredC(out bool isRegisteredP)
        {
            isRegisteredP = new bool();

            return isRootContainerRegistered(ref isRegisteredP);
        }

        /// <summary>
        /// Retreives the SUID value from the TEE
        /// </summary>
        /// <param name="suidP"></param>
        /// <returns></returns>
        public UInt32 getSuidC(out mcSuid_t suidP)
        {
            suidP = new mcSuid_t();

            return getSuid(ref suidP);
        }

        /// <summary>
        /// Retreives the versionInfo struct from the TEE
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="versionP"></param>
        /// <returns></returns>
        public UInt32 getVersionC(out Int32 tag, out mcVersionInfo_t versionP)
        {

            versionP = new mcVersionInfo_t();
            tag = 0;

            return getVersion(ref tag, ref versionP);
        }
        #endregion
        //------------------------------------------------------------------------------------------------
        //------------------------------------------------------------------------------------------------
        //--------------------------------------C# Callbacks to Imported Functions------------------------
        //------------------------------------------------------------------------------------------------
        //------------------------------------------------------------------------------------------------
        #region

        /// <summary>
        /// delegate to call to the state update
        /// </summary>
        /// <param name="state"></param>
        /// <param name="err"></param>
        /// <param name="tltInfoP"></param>
        public delegate void ProvisioningStateCallBack(ProvisioningState state, UInt32 err, ref tltInfo_t tltInfoP);
        /// <summary>
        /// delegate to the sysinfoCallback
        /// </summary>
        /// <param name="osSpecific"></param>
        /// <returns></returns>
        public delegate UInt32 getSystemInfoCallback(IntPtr osSpecific);

        /// <summary>
        /// Callback to client provisioning library when changes took place in provisioning state
        /// </summary>
        /// <param name="state">Current state of the provisioning</param>
        /// <param name="error">0 if provisioning result OK or one on non-zero error codes</param>
        /// <param name="tltInfoP">Pointer to trustlet install structure containing trustlet data if state is PROVISIONING_STATE_INSTALL_TRUSTLET</param>
        private void stateUpdateCallback(ProvisioningState state, UInt32 error, ref tltInfo_t tltInfoP)
        {
            Log.d("State Update Callback called");
            // Every state report restarts the lock timeout. The lock therefore survives a long
            // provisioning as long as reports arrive less than LOCK_TIMEOUT_S seconds apart.
            baseService_.UpdateLockCounter();
            Log.d("Checking provisioning state for : " + state);

            //Check to see which state we are transitioning too.
            if (state != ProvisioningState.PROVISIONING_STATE_INSTALL_TRUSTLET)
            {
                //Notify the client through our callback chain
                Log.d("State is not set to install Trustlet");
                Log.d("CommonPAWrapper.provisioningStateCallback, state: " + state + ", ret: " + error);
                baseService_.BroadcastStateToClient((Int32)state, (Int32)error);
            }
            else
            {
                try
                {
                    // The bytes are copied while the callback is still running, before control
                    // returns to the native caller. A trustletSize of 0 yields an empty array that
                    // is still broadcast.
                    Trustlet = new byte[tltInfoP.trustletSize];
                    for (int j = 0; j < tltInfoP.trustletSize; ++j)
                    {
                        Trustlet[j] = Marshal.ReadByte(tltInfoP.trustletP, j);
                    }
                    Log.d(">>CommonPAWrapper.trustletInstallCallback, Trustlet Length: " + Trustlet.Length);
                    baseService_.trustletInstallCallback(Trustlet);
                }
                catch (NullReferenceException)
                {
                    baseService_.BroadcastStateToClient((Int32)ProvisioningState.PROVISIONING_STATE_ERROR,
                                                      CommandResult.ROOTPA_ERROR_INTERNAL);
                }
            }

            //Checks to see if we error/finished/are exiting thus should release our lock
            if (state >= ProvisioningState.PROVISIONING_STATE_ERROR ||
                state == ProvisioningState.PROVISIONING_STATE_INSTALL_TRUSTLET ||
                state == ProvisioningState.PROVISIONING_STATE_THREAD_EXITING)
            {
                // States at or above PROVISIONING_STATE_ERROR, trustlet install and thread exit
                // end the client's hold, and the test relies on the member order of
                // ProvisioningState. releaseLock only signals the worker. If the lock already
                // timed out it returns ROOTPA_ERROR_LOCK, which is logged below.
                CommandResult res = baseService_.releaseLock();
                Log.d("releasing lock from statecallback");
                if (!res.isOk)
                {
                    Log.e("releasing lock failed, res: " + res.result);
                }
            }
        }

        /// <summary>
        /// The imported SystemInfoCallbackFunction
        /// This function matches the function system Call.
        /// We can call into c# to retrieve system information about tablet info.
        /// </summary>
        /// <param name="osSpecific"></param>
        /// <returns></returns>
        public static UInt32 SystemInfoCallbackFunction(IntPtr osSpecific)
        {

            Log.d(">>getSystemInfoCallback");

            //Convert our void* null pointer in to a SystemInfoStructure
            osInfo_t osInfoP = (osInfo_t)Marshal.PtrToStructure(osSpecific, typeof(osInfo_t));

            int ret = CommandResult.ROOTPA_OK;
            // Only the OS version is filled in. The other fields are empty strings, so their loops
            // do not run and their buffers are left as the native side passed them.
            string Buildversion  = Environment.OSVersion.Version.ToString();
            string Brand        = "";
            string Hardware     = "";
            string IMEIEsn      = "";
            string Manufacturer = "";
            string Mno          = "";
            string Model        = "";

            try
            {
                for(int i = 0; i < Buildversion.Length; i++)
                {
                    Marshal.WriteByte(osInfoP.versionP, i, Convert.ToByte(Buildversion.ElementAt(i)));
                }
                for (int i = 0; i < Brand.Length; i++)
                {
                    Marshal.WriteByte(osInfoP.brandP, i, Convert.ToByte(Brand.ElementAt(i)));
                }
                for (int i = 0; i < Hardware.Length; i++)
                {
                    Marshal.WriteByte(osInfoP.hardwareP, i, Convert.ToByte(Hardware.ElementAt(i)));
                }
                for(int i = 0; i < IMEIEsn.Length; i++)
                {
                    Marshal.WriteByte(osInfoP.imeiEsnP, i, Convert.ToByte(IMEIEsn.ElementAt(i)));
                }
                for(int i = 0; i < Manufacturer.Length; i++)
                {
                    Marshal.WriteByte(osInfoP.manufacturerP, i, Convert.ToByte(Manufacturer.ElementAt(i)));
                }
                for(int i = 0; i < Mno.Length; i++)
                {
                    Marshal.WriteByte(osInfoP.mnoP, i, Convert.ToByte(Mno.ElementAt(i)));
                }
                for (int i = 0; i < Model.Length; i++)
                {
                    Marshal.WriteByte(osInfoP.modelP, i, Convert.ToByte(Model.ElementAt(i)));
                }            
            }
            catch(NullReferenceException)
            {
                return (UInt32)CommandResult.ROOTPA_ERROR_INTERNAL;
            }

            return (UInt32)ret;        
        }

        #endregion
        //------------------------------------------------------------------------------------------------
        //------------------------------------------------------------------------------------------------
        //----------------------Public Interface for functions exposed over Service-----------------------
        //------------------------------------------------------------------------------------------------
        //------------------------------------------------------------------------------------------------
        #region

        /// <summary>
        /// Waits until the "Done" call is sent through the callback.
        /// </summary>
        /// <param name="waitTimeSeconds">value to wait for between checking if we are done</param>
        /// <returns>if we succeeded or not</returns>
        private bool waitUntilDone(int waitTimeSeconds)
        {
            // Thread.Sleep takes milliseconds, so waitTimeSeconds = 2 polls every 2 ms. A value of
            // 0 checks the flag once and returns, and any other value waits with no upper limit
            // until states_[STATES_DONE_IDX] is true.
            while (!states_[STATES_DONE_IDX])
            {
                if (0 == waitTimeSeconds)
                {
                    break;
                }
                Thread.Sleep(waitTimeSeconds);
            }
            return states_[STATES_DONE_IDX];
        }

        /// <summary>
        /// Sends a command requesting an alternative SE to the rootpacommon library
        /// </summary>
        /// <param name="address">Must be in the format of: https://SE_IP:PORT/</param>
        /// <returns></returns>
        public UInt32 setSeAddressC(string address)
        {
            // The length is the count of chars and does not include the terminating zero the
            // marshaler adds, so a 20-char address passes 20. A null address throws before the
            // native call.
            return setSeAddress(address, (UInt32)address.Length);
        }

        /// <summary>
        /// Sends a command requesting to change the paths for the storage and certification directories
        /// on the windows system
        /// </summary>
        /// <param name="storageDirP"></param>
        /// <param name="certDirP"></param>
        public void setPathsC(string storageDirP, string certDirP)
        {
            setPaths(storageDirP, certDirP);
        }

        /// <summary>
        /// Sends a command requesting to open the MCDriverSessionHandle
        /// </summary>
        /// <returns></returns>
        public UInt32 openSessionToCmtlC()
        {
            return openSessionToCmtl();
        }

        /// <summary>
        /// Sends a command reqeusting to close the MCDriverSessionHandle
        /// </summary>
        public void closeSessionToCmtlC()
        {
            closeSessionToCmtl();
        }
        #endregion
    }

    /// <summary>
    /// These codes are returned to the native library from SystemInfoCallbackFunction and passed on
    /// from its state reports, so existing numbers must not change.
    /// </summary>
    [DataContract]
    /// <summary>
    /// CommandResult class
    /// This is the command result used by the ROOTPA to handle communications back to the client.
    /// </summary>
    public class CommandResult
    {
        public static readonly int ROOTPA_OK                                   = (0);
        public static readonly int ROOTPA_COMMAND_NOT_SUPPORTED                = (1);
        public static readonly int ROOTPA_ERROR_LOCK                           = (2);
        public static readonly int ROOTPA_ERROR_COMMAND_EXECUTION              = (3);
        public static readonly int ROOTPA_ERROR_REGISTRY                       = (4);
        public static readonly int ROOTPA_ERROR_MOBICORE_CONNECTION            = (5);
        public static readonly int ROOTPA_ERROR_OUT_OF_MEMORY                  = (6);
        public static readonly int ROOTPA_ERROR_INTERNAL                       = (7);
        public static readonly int ROOTPA_ERROR_ILLEGAL_ARGUMENT               = (8);
        /// <summary>
        /// Listed out of order, and 48 lies outside the 0 to 14 run the other codes fill.
        /// </summary>
        public static readonly int ROOTPA_ERROR_INTERNAL_NO_CONTAINER          = (48);
        public static readonly int ROOTPA_ERROR_NETWORK                        = (9);
        public static readonly int ROOTPA_ERROR_XML                            = (10);
        public static readonly int ROOTPA_ERROR_REGISTRY_OBJECT_NOT_AVAILABLE  = (11);
        public static readonly int ROOTPA_ERROR_SE_CMP_VERSION                 = (12);
        public static readonly int ROOTPA_ERROR_SE_PRECONDITION_NOT_MET        = (13);
        public static readonly int ROOTPA_ERROR_PERMISSION_DENIED              = (14);

        /// <summary>
        /// Our result stored internally
        /// </summary>
        private int result_;

        /// <summary>
        /// CommandResult() class constructor with the result as input
        /// </summary>
        /// <param name="result">command result</param>
        public CommandResult(int result)
        {
            result_ = result;
        }

        /// <summary>
        /// CommandResult() class constructor setting new class as OK
        /// </summary>
        public CommandResult()
        {
            result_ = ROOTPA_OK;
        }


        /// <summary>
        /// result_ exposed to the client by DataMemberAttribute.
        /// </summary>
        [DataMemberAttribute]
        public int result
        {
            get
            {
                return result_;
            }
            set
            {
                result_ = value;
            }
        }

        /// <summary>
        /// returns whether or not we OK
        /// </summary>
        /// <returns>bool(true/false)</returns>
        [DataMemberAttribute]
        public bool isOk
        {
            get
            {
                // Only 0 counts as OK. Every other code, named or not, is a failure.
                return 0 == result_;
            }
            // The data contract serializer needs a setter to round-trip the member. A value sent
            // back is discarded, and isOk is always derived from result_.
            set { }
        }

        /// <summary>
        /// this function should not be named toString(), it is reserved and should
        /// be used for something else. (by system, not by compiler)
        /// </summary>
        [DataMemberAttribute]
        public string toString
        {
            get
            {
                // A code with no name below comes out as the bare number: 7 gives "7:
                // ROOTPA_ERROR_INTERNAL", while 15 gives "15".
                string s = result_.ToString();
                if (ROOTPA_OK == result_)
                    s += ": ROOTPA_OK";
                else if (ROOTPA_COMMAND_NOT_SUPPORTED == result_)
                    s += ": ROOTPA_COMMAND_NOT_SUPPORTED";
                else if (ROOTPA_ERROR_INTERNAL == result_)
                    s += ": ROOTPA_ERROR_INTERNAL";
                else if (ROOTPA_ERROR_LOCK == result_)
                    s += ": ROOTPA_ERROR_LOCK";
                else if (ROOTPA_ERROR_ILLEGAL_ARGUMENT == result_)
                    s += ": ROOTPA_ERROR_ILLEGAL_ARGUMENT";
                else if (ROOTPA_ERROR_INTERNAL_NO_CONTAINER == result_)
                    s += ": ROOTPA_ERROR_INTERNAL_NO_CONTAINER";
                else if (ROOTPA_ERROR_COMMAND_EXECUTION == result_)
                    s += ": ROOTPA_ERROR_COMMAND_EXECUTION";
                else if (ROOTPA_ERROR_REGISTRY == result_)
                    s += ": ROOTPA_ERROR_REGISTRY";
                else if (ROOTPA_ERROR_MOBICORE_CONNECTION == result_)
                    s += ": ROOTPA_ERROR_MOBICORE_CONNECTION";
                else if (ROOTPA_ERROR_OUT_OF_MEMORY == result_)
                    s += ": ROOTPA_ERROR_OUT_OF_MEMORY";
                else if (ROOTPA_ERROR_NETWORK == result_)
                    s += ": ROOTPA_ERROR_NETWORK";
                else if (ROOTPA_ERROR_XML == result_)
                    s += ": ROOTPA_ERROR_XML";
                else if (ROOTPA_ERROR_REGISTRY_OBJECT_NOT_AVAILABLE == result_)
                    s += ": ROOTPA_ERROR_REGISTRY_OBJECT_NOT_AVAILABLE";
                else if (ROOTPA_ERROR_SE_CMP_VERSION == result_)
                    s += ": ROOTPA_ERROR_SE_CMP_VERSION";
                else if (ROOTPA_ERROR_SE_PRECONDITION_NOT_MET == result_)
                    s += ": ROOTPA_ERROR_SE_PRECONDITION_NOT_MET";
                else if (ROOTPA_ERROR_PERMISSION_DENIED == result_)
                    s += ": ROOTPA_ERROR_PERMISSION_DENIED";

                return s;
            }
            set{ }
        }
    }

    /// <summary>
    /// User structure
    /// </summary>
    public struct User
    {
        /// <summary>
        /// User is a struct, so CurrentUser hands out copies, and changing a field on a copy leaves
        /// the stored value unchanged.
        /// </summary>
        public string Username;
        public string Password;
        public bool OEM;
        public bool DEVELOPER;

        public User(string Username, string Password, bool OEM, bool DEVELOPER)
        {
            this.Username = Username;
            this.Password = Password;
            this.OEM = OEM;
            this.DEVELOPER = DEVELOPER;
        }
    }
}
