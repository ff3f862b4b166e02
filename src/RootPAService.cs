/*
 * Exposes device-provisioning operations to a client over a duplex WCF session and forwards each
 * one to the native wrapper held in CommonPAWrapper_. Most operations run the same sequence: a
 * permission check where one is required, argument validation, acquireLock(false), Threadlocked(),
 * and sometimes registration of the caller's callback channel with baseService_ as delegates. Then
 * come setupProxy() where needed, the wrapper call inside a try that turns any exception into
 * ROOTPA_ERROR_INTERNAL, and a lock release. Query operations release the lock after the wrapper
 * call whatever its result, while install, unregister and provisioning release it only on failure.
 * Native container state codes are translated into client-facing enums by the two map methods
 * before being returned.
 */
using System;
using System.ServiceProcess;
using System.Security.Authentication;
using System.ServiceModel;
using System.Threading;

namespace RootPaApp
{
    /// <summary>
    /// PerSession gives each client session its own instance, and Single concurrency lets that
    /// instance handle one call at a time, so callbackT and callbackP always hold delegates for the
    /// current session's client.
    /// </summary>
    [ServiceBehaviorAttribute(
                              InstanceContextMode = InstanceContextMode.PerSession,
                              ConcurrencyMode = ConcurrencyMode.Single)]
    public class RootPAService : RootPAServiceIfc
    {
        /// <summary>
        /// Wrapper around the native library; its baseService_ member carries the lock, the thread
        /// lock, the callback slots, proxy setup and the SE address used by every operation here.
        /// </summary>
        protected CommonPAWrapper CommonPAWrapper_ = new CommonPAWrapper();

        /// <summary>
        /// Required length of every uuid accepted by uuidOk and of each uuid rebuilt in
        /// getSPContainerStructure; it matches the 16-byte marshalled array in mcUuid_t.
        /// </summary>
        private static readonly int UUID_LENGTH = 16;

        /// <summary>
        /// Memory type value 2; installTrustletOrKey always sends it, and installTrustlet rejects
        /// any memoryType greater than it.
        /// </summary>
        private static readonly int EXTERNAL_MEMORY = 0x02;
        private static readonly int DEFAULT_MEMORY_TYPE = EXTERNAL_MEMORY;
        private static readonly int DEFAULT_NUMBER_OF_INSTANCES = 1;
        private static readonly int DEFAULT_FLAGS = 0;
        /// <summary>
        /// Substituted when the caller passes a null tltPukHash, so tltPukHashLength is then 32.
        /// </summary>
        private static readonly byte[] DEFAULT_PUKHASH = new byte[32];

        /*
          * MobiCore container states
          */
        private const int MC_CONT_STATE_UNREGISTERED = 0x00;
        /// <summary>
        /// These codes, with the unregistered code above, equal the mcContainerState_t values 0 to
        /// 5 and are the inputs of mapSpContainerState and mapTltContainerState.
        /// </summary>
        private const int MC_CONT_STATE_REGISTERED = 0x01;
        private const int MC_CONT_STATE_ACTIVATED = 0x02;
        private const int MC_CONT_STATE_ROOT_LOCKED = 0x03;
        private const int MC_CONT_STATE_SP_LOCKED = 0x04;
        private const int MC_CONT_STATE_ROOT_SP_LOCKED = 0x05;

        /// <summary>
        /// Delegates bound to this session's callback channel; the fields keep the objects handed
        /// to baseService_ referenced by this instance after the operation returns.
        /// </summary>
        public BaseService.TrustletCallBack callbackT;
        public BaseService.StateCallBack callbackP;

        private bool uuidOk(byte[] uuid)
        {
            // Accepts only a non-null array of exactly 16 bytes; a null or 15-byte uuid makes the
            // install methods return ROOTPA_ERROR_ILLEGAL_ARGUMENT before any lock is taken.
            if (uuid == null || uuid.Length != UUID_LENGTH)
            {
                Log.e("DeveloperService.Stub.uuidOk NOK");
                return false;
            }
            Log.d("DeveloperService.Stub.uuidOk OK");
            return true;
        }

        /// <summary>
        /// Installs either a trustlet binary or a key, never both, with the fixed defaults for
        /// memory type, instance count and flags; only DEVELOPER users get past the first check.
        /// </summary>
        public CommandResult installTrustletOrKey(int spid, byte[] uuid, byte[] trustletBinary,
                                                  byte[] key, int minTltVersion, byte[] tltPukHash)
        {
            Log.d(">>DeveloperService.Stub.installTrustletOrKey");
            // Permission is checked before arguments, so a non-developer gets PERMISSION_DENIED
            // even when the arguments are also invalid.
            if (!CommonPAWrapper.CurrentUser.DEVELOPER)
            {
                Log.d("User does not have access rights to installTrustletOrKey");
                return new CommandResult(CommandResult.ROOTPA_ERROR_PERMISSION_DENIED);
            }

            // A null hash is replaced before validation, so tltPukHash.Length below never sees
            // null.
            if (tltPukHash == null)
            {
                tltPukHash = DEFAULT_PUKHASH;
            }

            /*
             * check arguments
             */
            if ((trustletBinary == null && key == null) ||
                (trustletBinary != null && key != null) ||
                spid == 0 || !uuidOk(uuid))
            {
                // Reached when both payloads or neither are given, spid is 0, or uuidOk fails; for
                // example trustletBinary and key both non-null is rejected here without taking the
                // lock.
                return new CommandResult(CommandResult.ROOTPA_ERROR_ILLEGAL_ARGUMENT);
            }

            /*
             * acquire lock
             */
            if (!CommonPAWrapper_.baseService_.acquireLock(false).isOk)
            {
                // could not acquire lock
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            // Second lock step, run only after the shared lock succeeds; the install continues
            // only when both succeed.
            if (!CommonPAWrapper_.baseService_.Threadlocked())
            {
                // could not lock function
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            // Both callbacks target this session's client through the Callback property and are
            // registered before installTrustletC, so baseService_ has them in place when the
            // wrapper runs.
            callbackT = new BaseService.TrustletCallBack(this.Callback.FeedbackTrustlet);

            CommonPAWrapper_.baseService_.setTrustletCallBack(callbackT);

            callbackP = new BaseService.StateCallBack(this.Callback.NotifyProvisioningState);

            CommonPAWrapper_.baseService_.setStateCallBack(callbackP);

            // ret starts as OK and is overwritten by either the wrapper result or the catch block.
            int ret = CommandResult.ROOTPA_OK;
            byte[] data = null;
            TltInstallationRequestDataType dataType;

            try
            {
                // Exactly one payload is non-null at this point, so this branch decides dataType;
                // a key-only call sends the key bytes with REQUEST_DATA_KEY.
                if (trustletBinary != null)
                {
                    data = trustletBinary;
                    dataType = TltInstallationRequestDataType.REQUEST_DATA_TLT;
                }
                else
                {
                    data = key;
                    dataType = TltInstallationRequestDataType.REQUEST_DATA_KEY;
                }
                // Wraps the already validated 16-byte uuid in the struct form the wrapper expects.
                var mcUuid = new mcUuid_t { value = uuid };
                // setupProxy runs inside the try, so an exception from it also becomes
                // ROOTPA_ERROR_INTERNAL.
                CommonPAWrapper_.baseService_.setupProxy();
                // Lengths are taken from the arrays themselves, so dataLength and tltPukHashLength
                // always match dataP and tltPukHashP; with the default hash the length is 32.
                var tltdata = new trustletInstallationData_t
                    {
                        dataP = data,
                        dataLength = (uint)data.Length,
                        dataType = dataType,
                        uuid = mcUuid,
                        minTltVersion = (uint)minTltVersion,
                        tltPukHashP = tltPukHash,
                        tltPukHashLength = (uint)tltPukHash.Length,
                        memoryType = (uint)DEFAULT_MEMORY_TYPE,
                        numberOfInstances = (uint)DEFAULT_NUMBER_OF_INSTANCES,
                        flags = (uint)DEFAULT_FLAGS
                    };
                // The native result is cast to int and becomes the CommandResult code returned to
                // the client.
                ret = (int)CommonPAWrapper_.installTrustletC((uint)spid, tltdata);
            }
            catch (Exception e)
            {
                Log.e("CommonPAWrapper().installTrustletOrKey exception: " + e.ToString());
                ret = CommandResult.ROOTPA_ERROR_INTERNAL;
            }

            var res = new CommandResult(ret);
            // The lock is released only on failure; on success this method returns with the lock
            // still held.
            if (!(res.isOk))
            {
                Log.e("Install Trustlet failed, Release lock: " + res.toString);
                var releaseRes = CommonPAWrapper_.baseService_.releaseLock();
                if (!releaseRes.isOk)
                {
                    // A failed release is only logged; the returned code stays the install result.
                    Log.e("releasing lock failed, res: " + releaseRes.result);
                }
            }

            Log.d("<<DeveloperService.Stub.installTrustletOrKey");
            // A new CommandResult is built from the same code rather than returning res.
            return new CommandResult(ret);
        }

        /// <summary>
        /// Like installTrustletOrKey but for binaries only, with caller-chosen memory type,
        /// instance count and flags; memoryType up to EXTERNAL_MEMORY (2) is accepted, so 3 gives
        /// ILLEGAL_ARGUMENT.
        /// </summary>
        public CommandResult installTrustlet(int spid, byte[] uuid,
                                             byte[] trustletBinary, int minTltVersion, byte[] tltPukHash,
                                             int memoryType, int numberOfInstances, int flags)
        {
            Log.d(">>DeveloperService.Stub.installTrustlet");
            if (!CommonPAWrapper.CurrentUser.DEVELOPER)
            {
                Log.d("User does not have access rights to installTrustlet");
                return new CommandResult(CommandResult.ROOTPA_ERROR_PERMISSION_DENIED);
            }

            if (tltPukHash == null)
            {
                tltPukHash = DEFAULT_PUKHASH;
            }

            /*
             * check arguments
             */
            if (trustletBinary == null || spid == 0 || !uuidOk(uuid) || memoryType > EXTERNAL_MEMORY)
            {
                // Reached on a null binary, spid 0, a uuid failing uuidOk, or memoryType above 2.
                return new CommandResult(CommandResult.ROOTPA_ERROR_ILLEGAL_ARGUMENT);
            }

            /*
             * acquire lock
             */
            if (!CommonPAWrapper_.baseService_.acquireLock(false).isOk)
            {
                // could not acquire lock
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            if (!CommonPAWrapper_.baseService_.Threadlocked())
            {
                // could not lock function
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            // Callbacks are registered in the same order and for the same reason as in
            // installTrustletOrKey.
            callbackT = new BaseService.TrustletCallBack(this.Callback.FeedbackTrustlet);

            CommonPAWrapper_.baseService_.setTrustletCallBack(callbackT);

            callbackP = new BaseService.StateCallBack(this.Callback.NotifyProvisioningState);

            CommonPAWrapper_.baseService_.setStateCallBack(callbackP);

            int ret = CommandResult.ROOTPA_OK;
            try
            {
                var mcUuid = new mcUuid_t { value = uuid };
                CommonPAWrapper_.baseService_.setupProxy();
                // Same request layout as installTrustletOrKey, with dataType fixed to
                // REQUEST_DATA_TLT and the caller's memory type, instance count and flags cast to
                // uint.
                var tltdata = new trustletInstallationData_t
                    {
                        dataP = trustletBinary,
                        dataLength = (uint)trustletBinary.Length,
                        dataType = TltInstallationRequestDataType.REQUEST_DATA_TLT,
                        uuid = mcUuid,
                        minTltVersion = (uint)minTltVersion,
                        tltPukHashP = tltPukHash,
                        tltPukHashLength = (uint)tltPukHash.Length,
                        memoryType = (uint)memoryType,
                        numberOfInstances = (uint)numberOfInstances,
                        flags = (uint)flags
                    };
                ret = (int)CommonPAWrapper_.installTrustletC((uint)spid, tltdata);
            }
            catch (Exception e)
            {
                Log.e("CommonPAWrapper().installTrustlet exception: " + e.ToString());
                ret = CommandResult.ROOTPA_ERROR_INTERNAL;
            }

            var res = new CommandResult(ret);
            // Same rule as installTrustletOrKey: the lock is released only when the result is not
            // OK.
            if (!(res.isOk))
            {
                Log.e("Install Trustlet failed, Release lock: " + res.toString);
                var releaseRes = CommonPAWrapper_.baseService_.releaseLock();
                if (!releaseRes.isOk)
                {
                    Log.e("releasing lock failed, res: " + releaseRes.result);
                }
            }

            Log.d("<<DeveloperService.Stub.installTrustlet");
            return new CommandResult(ret);
        }

        /// <summary>
        /// Only OEM users may call this; it registers just the provisioning-state callback, with no
        /// trustlet feedback, before calling the wrapper.
        /// </summary>
        public CommandResult unregisterRootContainer()
        {
            Log.d(">>RootPAServiceIfc.Stub.unregisterRootContainer");
            if (!CommonPAWrapper.CurrentUser.OEM)
            {
                Log.d("User does not have access rights to unregisterRootContainer");
                return new CommandResult(CommandResult.ROOTPA_ERROR_PERMISSION_DENIED);
            }

            /*
             * acquire lock
             */
            if (!CommonPAWrapper_.baseService_.acquireLock(false).isOk)
            {
                // could not acquire lock
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            if (!CommonPAWrapper_.baseService_.Threadlocked())
            {
                // could not lock function
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            callbackP = new BaseService.StateCallBack(this.Callback.NotifyProvisioningState);

            CommonPAWrapper_.baseService_.setStateCallBack(callbackP);

            int ret = CommandResult.ROOTPA_OK;

            try
            {
                // setupProxy is called before the wrapper, as in the install and provisioning
                // operations.
                CommonPAWrapper_.baseService_.setupProxy();
                ret = (int)CommonPAWrapper_.unregisterRootContainerC();
            }
            catch (Exception e)
            {
                Log.e("CommonPAWrapper().unregisterRootContainer exception: " + e.ToString());
                ret = CommandResult.ROOTPA_ERROR_INTERNAL;
            }

            var res = new CommandResult(ret);
            // The lock stays held on success and is released only when unregisterRootContainerC
            // fails or throws.
            if (!(res.isOk))
            {
                Log.e("unregisterRootContainer failed, Release lock: " + res.toString);
                var releaseRes = CommonPAWrapper_.baseService_.releaseLock();
                if (!releaseRes.isOk)
                {
                    Log.e("releasing lock failed, res: " + releaseRes.result);
                }
            }

            Log.d("<<RootPAServiceIfc.Stub.unregisterRootContainer");
            return new CommandResult(ret);
        }

        /// <summary>
        /// Forwards a batch of CMP commands; unlike the other operations it checks only
        /// Threadlocked and does not call acquireLock(false) or release any lock.
        /// </summary>
        public CommandResult executeCmpCommands(CmpCommand[] commands, out CmpCommand[] responses)
        {
            Log.d(">>RootPAServiceIfc.executeCmpCommands, Number of commands: " + commands.Length);
            uint[] internalError;
            // Sized to commands.Length so the out parameter is assigned even on the early returns;
            // the wrapper's out argument replaces it on the call.
            responses = new CmpCommand[commands.Length];

            // An empty command array is rejected, and responses is then an empty array.
            if (commands.Length == 0 || responses.Length == 0)
            {
                Log.d("RootPAServiceIfc.Stub.executeCmpCommands, illegal argument");
                return new CommandResult(CommandResult.ROOTPA_ERROR_ILLEGAL_ARGUMENT);
            }

            if (!CommonPAWrapper_.baseService_.Threadlocked())
            {
                // could not lock function
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            // forward the call to the wrapped library
            int ret = CommandResult.ROOTPA_OK;

            try
            {
                // The command count is passed explicitly along with the array itself.
                ret = (int)CommonPAWrapper_.executeCmpCommandsC(commands.Length, commands, out responses, out internalError);
                Log.d(">>RootPAServiceIfc.executeCmpCommands: Commands sent : " + new CommandResult(ret).toString);
            }
            catch (Exception e)
            {
                Log.e("CommonPAWrapper().executeCmpCommands exception: " + e.ToString());
                ret = CommandResult.ROOTPA_ERROR_INTERNAL;
            }

            Log.d("<<RootPAServiceIfc.Stub.executeCmpCommands");

            return new CommandResult(ret);
        }

        public CommandResult isRootContainerRegistered(out bool result)
        {
            Log.d(">>RootPAServiceIfc.Stub.isRootContainerRegistered");
            // result defaults to false, so a lock failure reports not registered together with
            // ROOTPA_ERROR_LOCK.
            result = false;
            /*
             * acquire lock
             */
            if (!CommonPAWrapper_.baseService_.acquireLock(false).isOk)
            {
                // could not acquire lock
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            if (!CommonPAWrapper_.baseService_.Threadlocked())
            {
                // could not lock function
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            // forward the call to the wrapped library

            int ret = CommandResult.ROOTPA_OK;
            try
            {
                // result is set by the wrapper; if it throws, result keeps whatever value it had
                // when the exception occurred.
                ret = (int)CommonPAWrapper_.isRootContainerRegisteredC(out result);
            }
            catch (Exception e)
            {
                Log.e("CommonPAWrapper().isRootContainerRegistered exception: " + e.ToString());
                ret = CommandResult.ROOTPA_ERROR_INTERNAL;
            }
            // Released after the wrapper call whether it succeeded, failed or threw; a release
            // failure is only logged and does not change ret.
            var releaseRes = CommonPAWrapper_.baseService_.releaseLock();
            if (!releaseRes.isOk)
            {
                Log.e("releasing lock failed, res: " + releaseRes.result);
            }

            Log.d("<<RootPAServiceIfc.Stub.isRootContainerRegistered");
            return new CommandResult(ret);
        }

        /// <summary>
        /// Same lock and release pattern as isRootContainerRegistered, asking about the container
        /// of the given spid.
        /// </summary>
        public CommandResult isSPContainerRegistered(uint spid, out bool result)
        {
            Log.d(">>RootPAServiceIfc.Stub.isSPContainerRegistered");
            result = false;
            int ret = CommandResult.ROOTPA_OK;
            /*
             * acquire lock
             */
            if (!CommonPAWrapper_.baseService_.acquireLock(false).isOk)
            {
                // could not acquire lock
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            if (!CommonPAWrapper_.baseService_.Threadlocked())
            {
                // could not lock function
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            // forward the call to the wrapped library

            try
            {
                ret = (int)CommonPAWrapper_.isSpContainerRegisteredC(spid, out result);
            }
            catch (Exception e)
            {
                Log.e("CommonPAWrapper().isSpContainerRegistered exception: " + e.ToString());
                ret = CommandResult.ROOTPA_ERROR_INTERNAL;
            }

            var releaseRes = CommonPAWrapper_.baseService_.releaseLock();
            if (!releaseRes.isOk)
            {
                Log.e("releasing lock failed, res: " + releaseRes.result);
            }

            Log.d("<<RootPAServiceIfc.Stub.isSPContainerRegistered ");
            return new CommandResult(ret);
        }

        public CommandResult getVersion(out mcVersionInfo_t version)
        {
            Log.d(">>RootPAServiceIfc.Stub.getVersion");
            // productId is preallocated to 64 chars, its marshalled size, so the caller gets a
            // populated struct even when locking fails; getVersionC's out argument replaces the
            // whole struct.
            version = new mcVersionInfo_t();
            version.productId = new char[64];

            /*
             * acquire lock
             */
            if (!CommonPAWrapper_.baseService_.acquireLock(false).isOk)
            {
                // could not acquire lock
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            if (!CommonPAWrapper_.baseService_.Threadlocked())
            {
                // could not lock function
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            int ret = CommandResult.ROOTPA_OK;
            int status = 0;
            try
            {

                // forward the call to the wrapped library
                ret = (int)CommonPAWrapper_.getVersionC(out status, out version);
            }
            catch (Exception e)
            {
                Log.e("CommonPAWrapper().getVersion exception: " + e.ToString());
                ret = CommandResult.ROOTPA_ERROR_INTERNAL;
            }

            /*
             * release lock
             */
            var releaseRes = CommonPAWrapper_.baseService_.releaseLock();
            if (!releaseRes.isOk)
            {
                Log.e("releasing lock failed, res: " + releaseRes.result);
            }

            Log.d("<<RootPAServiceIfc.Stub.getVersion " + ret);
            return new CommandResult(ret);
        }

        /// <summary>
        /// Builds a 16-byte device id: four bytes from sipId, most significant first, then the 12
        /// bytes of suidData.
        /// </summary>
        public CommandResult getDeviceId(out byte[] suid)
        {
            Log.d(">>RootPAServiceIfc.getDeviceId");
            // Allocated before locking so the out parameter is a 16-byte array on every return
            // path.
            suid = new byte[16];

            /*
             * acquire lock
             */
            if (!CommonPAWrapper_.baseService_.acquireLock(false).isOk)
            {
                // could not acquire lock
                Log.e("Acquire Lock Failed");
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            if (!CommonPAWrapper_.baseService_.Threadlocked())
            {
                // could not lock function
                Log.e("Lock Failed");
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            int ret = CommandResult.ROOTPA_OK;

            try
            {
                mcSuid_t mcSuid;

                // The bytes below are copied whatever code getSuidC returns; the caller must check
                // the result code.
                ret = (int)CommonPAWrapper_.getSuidC(out mcSuid);


                Log.d(">>Device SoC ID: " + mcSuid.sipId);
                // For example sipId 0x0A0B0C0D gives suid[0..3] = 0x0A, 0x0B, 0x0C, 0x0D.
                suid[0] = (byte)(mcSuid.sipId >> 24);
                suid[1] = (byte)(mcSuid.sipId >> 16);
                suid[2] = (byte)(mcSuid.sipId >> 8);
                suid[3] = (byte)(mcSuid.sipId);

                // Indexes 4 to 15 copy data[0] to data[11], the full 12-byte array; an exception
                // from a shorter or missing array is caught and gives ROOTPA_ERROR_INTERNAL.
                for (int i = 4; i <= 15; i++)
                {
                    suid[i] = mcSuid.suidData.data[i - 4];
                }
            }
            catch (Exception e)
            {
                Log.e("CommonPAWrapper().getSuid exception: " + e.ToString());
                ret = CommandResult.ROOTPA_ERROR_INTERNAL;
            }


            /*
             * release lock
             */
            var releaseRes = CommonPAWrapper_.baseService_.releaseLock();
            if (!releaseRes.isOk)
            {
                Log.e("releasing lock failed, res: " + releaseRes.result);
            }

            Log.d("<<RootPAServiceIfc.getDeviceId");
            return new CommandResult(ret);
        }

        /// <summary>
        /// Client-callable lock that passes true, where the internal operation checks pass false.
        /// </summary>
        public CommandResult acquireLock()
        {
            return CommonPAWrapper_.baseService_.acquireLock(true);
        }

        /// <summary>
        /// Lets the client release a lock the install, unregister and provisioning operations keep
        /// held on success.
        /// </summary>
        public CommandResult releaseLock()
        {
            return CommonPAWrapper_.baseService_.releaseLock();
        }

        public RootPAServiceCallbackIfc Callback
        {
            // Resolves the callback channel of the client making the current call; it works only
            // inside a service operation, where OperationContext.Current is set.
            get { return OperationContext.Current.GetCallbackChannel<RootPAServiceCallbackIfc>(); }
        }

        /// <summary>
        /// Starts provisioning for spid with only the state callback registered; like the install
        /// methods, the lock stays held on success and is released on failure.
        /// </summary>
        public CommandResult doProvisioning(uint spid)
        {
            Log.d(">>RootPAServiceIfc.Stub.doProvisioning");
            int ret = CommandResult.ROOTPA_OK;
            /*
             * acquire lock
             */
            if (!CommonPAWrapper_.baseService_.acquireLock(false).isOk)
            {
                // could not acquire lock
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            if (!CommonPAWrapper_.baseService_.Threadlocked())
            {
                // could not lock function
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            callbackP = new BaseService.StateCallBack(this.Callback.NotifyProvisioningState);

            CommonPAWrapper_.baseService_.setStateCallBack(callbackP);

            // forward the call to the wrapped library

            try
            {
                // setupProxy precedes doProvisioningC, and both run inside the try.
                CommonPAWrapper_.baseService_.setupProxy();
                ret = (int)CommonPAWrapper_.doProvisioningC(spid);
            }
            catch (Exception e)
            {
                Log.d("CommonPAWrapper()).doProvisioning failed: " + e.ToString());
                ret = CommandResult.ROOTPA_ERROR_INTERNAL;
            }

            var res = new CommandResult(ret);
            if (!(res.isOk))
            {
                Log.e("Do provisioning failed, Release lock: " + res.toString);
                var releaseRes = CommonPAWrapper_.baseService_.releaseLock();
                if (!releaseRes.isOk)
                {
                    Log.e("releasing lock failed, res: " + releaseRes.result);
                }
            }

            Log.d("<<RootPAServiceIfc.Stub.doProvisioning");
            return new CommandResult(ret);
        }

        /// <summary>
        /// Reads the SP container and its trustlet containers, then rewrites every state from
        /// native codes to enum values. The native data is copied out and cs.tltContainers emptied
        /// while locked, and the list is rebuilt after the lock is released.
        /// </summary>
        public CommandResult getSPContainerStructure(uint spid, out SpContainerStructure cs)
        {
            Log.d(">>RootPAServiceIfc.Stub.getSPContainerStructure");
            cs = new SpContainerStructure();

            /*
             * acquire lock
             */
            if (!CommonPAWrapper_.baseService_.acquireLock(false).isOk)
            {
                // could not acquire lock
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            if (!CommonPAWrapper_.baseService_.Threadlocked())
            {
                // could not lock function
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            int ret = CommandResult.ROOTPA_OK;
            // Hold the SP state and trustlet count, plus up to 16 trustlet states and uuids, the
            // marshalled size of tltContainers.
            int[] numbers = new int[2];
            int[] states = new int[16];
            byte[][] uuids = new byte[16][];
            try
            {

                // forward the call to the wrapped library
                ret = (int)CommonPAWrapper_.getSpContainerStructureC(spid, out cs);
                // numbers keeps the native SP state and count, because cs.state is overwritten
                // with the enum value later.
                numbers = new int[] { cs.state, cs.nbrOfTlts };
                // A count above 16 overruns states or uuids and throws, which the catch turns into
                // ROOTPA_ERROR_INTERNAL.
                for (int i = 0; i < cs.nbrOfTlts; i++)
                {
                    states[i] = cs.tltContainers[i].state;
                    uuids[i] = cs.tltContainers[i].uuid.value;
                }
                // Emptied so addTrustletContainer can rebuild the list from the copied values in
                // native order.
                cs.tltContainers = new TltContainerData[0];
            }

            catch (Exception e)
            {
                Log.e("CommonPAWrapper().getSPContainerStructure exception: " + e.ToString());
                ret = CommandResult.ROOTPA_ERROR_INTERNAL;
            }

            var releaseRes = CommonPAWrapper_.baseService_.releaseLock();
            if (!releaseRes.isOk)
            {
                Log.e("releasing lock failed, res: " + releaseRes.result);
            }

            // convert the container states to the right type

            if (ret == CommandResult.ROOTPA_OK)
            {
                // cs.state becomes the enum's int, not the native code: native 4 maps to
                // SPContainerState.SP_LOCKED, stored as 1.
                SPContainerState spState = this.mapSpContainerState(numbers[0]);
                cs.state = (int)spState;
                if (spState == SPContainerState.UNDEFINED)
                {
                    // An unknown SP state sets an error code, but the trustlet list is still
                    // rebuilt and returned.
                    ret = CommandResult.ROOTPA_ERROR_INTERNAL;
                }

                for (int i = 0; i < numbers[1]; i++)
                {
                    // Each uuid is copied byte by byte into a new 16-byte array, so the returned
                    // structure does not share arrays with the wrapper's result.
                    var newUuid = new mcUuid_t { value = new byte[UUID_LENGTH] };
                    newUuid.value[0] = uuids[i][0];
                    newUuid.value[1] = uuids[i][1];
                    newUuid.value[2] = uuids[i][2];
                    newUuid.value[3] = uuids[i][3];
                    newUuid.value[4] = uuids[i][4];
                    newUuid.value[5] = uuids[i][5];
                    newUuid.value[6] = uuids[i][6];
                    newUuid.value[7] = uuids[i][7];
                    newUuid.value[8] = uuids[i][8];
                    newUuid.value[9] = uuids[i][9];
                    newUuid.value[10] = uuids[i][10];
                    newUuid.value[11] = uuids[i][11];
                    newUuid.value[12] = uuids[i][12];
                    newUuid.value[13] = uuids[i][13];
                    newUuid.value[14] = uuids[i][14];
                    newUuid.value[15] = uuids[i][15];

                    // Native 0 and 3 have no trustlet mapping and give UNDEFINED, which turns ret
                    // into ROOTPA_ERROR_INTERNAL while the entry is still added.
                    TrustletContainerState containerDataState = this.mapTltContainerState(states[i]);
                    if (containerDataState == TrustletContainerState.UNDEFINED)
                    {
                        ret = CommandResult.ROOTPA_ERROR_INTERNAL;
                    }
                    var val = new TltContainerData { state = (int)containerDataState, uuid = newUuid };

                    cs.tltContainers = this.addTrustletContainer(cs.tltContainers, val);
                }
            }
            else
            {
                // A missing container is reported as success with state DOES_NOT_EXIST (int 0);
                // every other error code is returned unchanged.
                if (ret == CommandResult.ROOTPA_ERROR_INTERNAL_NO_CONTAINER)
                {
                    cs.state = (int)SPContainerState.DOES_NOT_EXIST;
                    ret = CommandResult.ROOTPA_OK;
                }
            }

            Log.d("<<RootPAServiceIfc.Stub.getSPContainerStructure");
            return new CommandResult(ret);
        }

        /// <summary>
        /// Returns a new array one element longer holding the old items followed by
        /// NewTltContainer, leaving the input unchanged; a length-2 input gives length 3 with the
        /// new item at index 2.
        /// </summary>
        protected TltContainerData[] addTrustletContainer(TltContainerData[] CurrentTltContainers, TltContainerData NewTltContainer)
        {
            var dataItem = new TltContainerData[CurrentTltContainers.Length + 1];
            for (int i = 0; i < dataItem.Length - 1; i++)
            {
                dataItem[i] = CurrentTltContainers[i];
            }
            dataItem[dataItem.Length - 1] = NewTltContainer;

            return dataItem;
        }

        public CommandResult getSPContainerState(uint spid, out SPContainerState state)
        {
            Log.d(">>RootPAServiceIfc.Stub.getSPContainerState");
            // state stays DOES_NOT_EXIST on a lock failure, an exception or any wrapper error.
            state = SPContainerState.DOES_NOT_EXIST;
            /*
            * acquire lock
            */
            if (!CommonPAWrapper_.baseService_.acquireLock(false).isOk)
            {
                // could not acquire lock
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            if (!CommonPAWrapper_.baseService_.Threadlocked())
            {
                // could not lock function
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            int ret = CommandResult.ROOTPA_OK;

            // forward the call to the wrapped library
            var containerState = mcContainerState_t.MC_CONT_STATE_UNREGISTERED;

            try
            {
                // containerState starts as unregistered, and that value is what gets logged if the
                // wrapper throws.
                ret = (int)CommonPAWrapper_.getSpContainerStateC(spid, out containerState);
            }
            catch (Exception e)
            {
                Log.e("CommonPAWrapper().getSPContainerState exception: " + e.ToString());
                ret = CommandResult.ROOTPA_ERROR_INTERNAL;
            }

            var releaseRes = CommonPAWrapper_.baseService_.releaseLock();
            if (!releaseRes.isOk)
            {
                Log.e("releasing lock failed, res: " + releaseRes.result);
            }

            Log.d("RootPAServiceIfc.Stub.getSPContainerState received " + containerState + " : " + ret);

            // convert the container state to the right type
            if (ret == CommandResult.ROOTPA_OK)
            {
                // For example native MC_CONT_STATE_ACTIVATED (2) becomes
                // SPContainerState.ACTIVATED; an unmapped code sets ROOTPA_ERROR_INTERNAL.
                SPContainerState spState = this.mapSpContainerState((int)containerState);
                state = spState;
                if (spState == SPContainerState.UNDEFINED)
                {
                    ret = CommandResult.ROOTPA_ERROR_INTERNAL;
                }
            }
            else
            {
                // As in getSPContainerStructure, a missing container is turned into success with
                // DOES_NOT_EXIST.
                if (ret == CommandResult.ROOTPA_ERROR_INTERNAL_NO_CONTAINER)
                {
                    state = SPContainerState.DOES_NOT_EXIST;
                    ret = CommandResult.ROOTPA_OK;
                }
            }

            Log.d("<<RootPAServiceIfc.Stub.getSPContainerState");
            return new CommandResult(ret);
        }

        /// <summary>
        /// Only registered (1), activated (2) and SP-locked (4) are valid trustlet states; every
        /// other code, including unregistered (0) and root-locked (3), maps to UNDEFINED.
        /// </summary>
        public TrustletContainerState mapTltContainerState(int containerState)
        {
            TrustletContainerState mappedState = TrustletContainerState.UNDEFINED;

            switch (containerState)
            {
                case MC_CONT_STATE_REGISTERED:
                    {
                        mappedState = TrustletContainerState.REGISTERED;
                        break;
                    }
                case MC_CONT_STATE_ACTIVATED:
                    {
                        mappedState = TrustletContainerState.ACTIVATED;
                        break;
                    }
                case MC_CONT_STATE_SP_LOCKED:
                    {
                        mappedState = TrustletContainerState.SP_LOCKED;
                        break;
                    }
                default:
                    {
                        Log.e("mapTltContainerState returning undefined: " + containerState);
                        mappedState = TrustletContainerState.UNDEFINED;
                        break;
                    }
            }

            return mappedState;
        }

        /// <summary>
        /// Maps each native code 0 to 5 to its SPContainerState, with 0 becoming DOES_NOT_EXIST;
        /// any other code, such as MC_CONT_ATTRIB_SPACER, becomes UNDEFINED.
        /// </summary>
        public SPContainerState mapSpContainerState(int containerState)
        {
            SPContainerState mappedState = SPContainerState.UNDEFINED;

            switch (containerState)
            {
                case MC_CONT_STATE_UNREGISTERED:
                    {
                        mappedState = SPContainerState.DOES_NOT_EXIST;
                        break;
                    }
                case MC_CONT_STATE_REGISTERED:
                    {
                        mappedState = SPContainerState.REGISTERED;
                        break;
                    }
                case MC_CONT_STATE_ACTIVATED:
                    {
                        mappedState = SPContainerState.ACTIVATED;
                        break;
                    }
                case MC_CONT_STATE_ROOT_LOCKED:
                    {
                        mappedState = SPContainerState.ROOT_LOCKED;
                        break;
                    }
                case MC_CONT_STATE_SP_LOCKED:
                    {
                        mappedState = SPContainerState.SP_LOCKED;
                        break;
                    }
                case MC_CONT_STATE_ROOT_SP_LOCKED:
                    {
                        mappedState = SPContainerState.ROOT_SP_LOCKED;
                        break;
                    }
                default:
                    {
                        Log.e("mapSpContainerState returning undefined: " + containerState);
                        mappedState = SPContainerState.UNDEFINED;
                        break;
                    }
            }

            return mappedState;
        }

        /// <summary>
        /// Sets the SE address while holding the lock; the address is logged before any check.
        /// </summary>
        public CommandResult SetSEaddress(string address)
        {
            Log.d("Setting SE address: " + address);

            /*
            * acquire lock
            */
            if (!CommonPAWrapper_.baseService_.acquireLock(false).isOk)
            {
                // could not acquire lock
                Log.e("Acquire Lock Failed");
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }

            if (!CommonPAWrapper_.baseService_.Threadlocked())
            {
                // could not lock function
                Log.e("Lock Failed");
                return new CommandResult(CommandResult.ROOTPA_ERROR_LOCK);
            }
            // The empty check comes after the lock is taken, so this path releases the lock itself
            // before returning ILLEGAL_ARGUMENT.
            if (string.IsNullOrEmpty(address))
            {
                var argReleaseRes = CommonPAWrapper_.baseService_.releaseLock();
                if (!argReleaseRes.isOk)
                {
                    Log.e("releasing lock failed, res: " + argReleaseRes.result);
                }
                return new CommandResult(CommandResult.ROOTPA_ERROR_ILLEGAL_ARGUMENT);
            }

            Log.d("Executing contact to Rootpacommon");
            // forward the call to the wrapped library
            CommonPAWrapper_.baseService_.se_ = address;
            CommonPAWrapper_.setPathsC(".", ".");
            CommonPAWrapper_.setSeAddressC(address);

            Log.d("Contact to Rootpacommon passed");
            /*
            * release lock
            */
            Log.d("Releasing Lock");
            var releaseRes = CommonPAWrapper_.baseService_.releaseLock();
            if (!releaseRes.isOk)
            {
                Log.e("releasing lock failed, res: " + releaseRes.result);
            }

            Log.d("Returning CommandResult");
            return new CommandResult();
        }
    }
}
