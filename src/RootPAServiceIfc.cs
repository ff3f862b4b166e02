/*
 * Declares the duplex WCF contract the service implements, the one-way callback contract it calls
 * back on, and the structs and enums passed between service, client and native wrapper. Several
 * structs carry MarshalAs fixed sizes that set the array lengths the service code relies on.
 */
using System;
using System.ServiceModel;
using System.Runtime.InteropServices;

namespace RootPaApp
{
    /// <summary>
    /// SessionMode.Required pairs with the service's per-session instances, and CallbackContract
    /// gives each session a channel back to its own client.
    /// </summary>
    [ServiceContract(Namespace = "RootPA.RootPAServiceIfc", SessionMode = SessionMode.Required, CallbackContract = typeof (RootPAServiceCallbackIfc), Name = "Service")]
    public interface RootPAServiceIfc
    {
        [OperationContract]
        CommandResult isRootContainerRegistered(out bool result);
        [OperationContract]
        CommandResult isSPContainerRegistered(uint spid, out bool result);
        [OperationContract]
        CommandResult getVersion(out mcVersionInfo_t version);
        [OperationContract]
        CommandResult getDeviceId(out byte[] suid);
        [OperationContract]
        CommandResult acquireLock();
        [OperationContract]
        CommandResult releaseLock();
        [OperationContract]
        CommandResult executeCmpCommands(CmpCommand[] commands, out CmpCommand[] responses);
        [OperationContract]
        CommandResult doProvisioning(uint spid);
        [OperationContract]
        CommandResult getSPContainerStructure(uint spid, out SpContainerStructure cs);
        [OperationContract]
        CommandResult getSPContainerState(uint spid, out SPContainerState state);
        [OperationContract]
        CommandResult unregisterRootContainer();
        [OperationContract]
        CommandResult installTrustletOrKey(int spid, byte[] uuid, byte[] trustletBinary, byte[] key, int minTltVersion, byte[] tltPukHash);
        [OperationContract]
        CommandResult installTrustlet(int spid, byte[] uuid, byte[] trustletBinary, int minTltVersion, byte[] tltPukHash, int memoryType, int numberOfInstances, int flags);
        [OperationContract]
        CommandResult SetSEaddress(string address);
    }

    public interface RootPAServiceCallbackIfc
    {
        /// <summary>
        /// One-way, so the service does not wait for the client to handle the notification.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void NotifyProvisioningState(ProvisioningState state, int error);
        [OperationContract(IsOneWay = true)]
        void FeedbackTrustlet(byte[] trustlet);
    }

    public struct mcUuid_t
    {
        /// <summary>
        /// Marshalled as 16 bytes, matching the service's UUID_LENGTH check.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] value;
    }

    /// <summary>
    /// A 4-byte sipId plus 12 data bytes; getDeviceId packs these into its 16-byte id.
    /// </summary>
    public struct mcSuid_t
    {
        public uint sipId;
        public suidData_t suidData;
    }

    public struct suidData_t
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] data;
    }

    public struct mcVersionInfo_t
    {
        /// <summary>
        /// 64 characters, the size getVersion preallocates.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public char[] productId;
        public uint versionMci;
        public uint versionSo;
        public uint versionMclf;
        public uint versionContainer;
        public uint versionMcConfig;
        public uint versionTlApi;
        public uint versionDrApi;
        public uint versionCmp;
    }

    public struct osInfo_t
    {
        public IntPtr imeiEsnP;
        public IntPtr mnoP;
        public IntPtr brandP;
        public IntPtr manufacturerP;
        public IntPtr hardwareP;
        public IntPtr modelP;
        public IntPtr versionP;
    }

    public struct tltInfo_t
    {
        public IntPtr trustletP;
        public UInt32 trustletSize;
    }

    /// <summary>
    /// Request handed to installTrustletC; each length field is set from its matching array.
    /// </summary>
    public struct trustletInstallationData_t
    {
        public byte[] dataP;
        public UInt32 dataLength;
        public TltInstallationRequestDataType dataType;
        public mcUuid_t uuid;
        public UInt32 minTltVersion;
        public byte[] tltPukHashP;
        public UInt32 tltPukHashLength;
        public UInt32 memoryType;
        public UInt32 numberOfInstances;
        public UInt32 flags;
    }

    public struct CmpCommand
    {
        public uint length;
        public byte[] contentP;
        public CommonMessage hdr;
    }

    public struct CommonMessage
    {
        public bool ignoreError;
        public uint ret;
        public uint intRet;
        public uint id;
    }

    /// <summary>
    /// Same fields as CmpCommand, but the command content is an unmanaged pointer rather than a
    /// managed array.
    /// </summary>
    public struct CmpMessage
    {
        public uint length;     // CMP command length
        public IntPtr contentP;  // CMP command
        public CommonMessage hdr;
    }

    public struct TltContainerData
    {
        public mcUuid_t uuid;
        public int state;
    }

    public enum TltInstallationRequestDataType
    {
        REQUEST_DATA_NO_DATA = 0x00,
        REQUEST_DATA_TLT = 0x01,
        REQUEST_DATA_KEY = 0x02
    }

    /// <summary>
    /// Values 0 to 5 equal the service's MC_CONT_STATE constants; the spacer value has no mapping
    /// and yields UNDEFINED.
    /// </summary>
    public enum mcContainerState_t
    {
        MC_CONT_STATE_UNREGISTERED = 0x00,
        MC_CONT_STATE_REGISTERED = 0x01,
        MC_CONT_STATE_ACTIVATED = 0x02,
        MC_CONT_STATE_ROOT_LOCKED = 0x03,
        MC_CONT_STATE_SP_LOCKED = 0x04,
        MC_CONT_STATE_ROOT_SP_LOCKED = 0x05,
        MC_CONT_ATTRIB_SPACER = 0x1F,
    }

    public enum ProvisioningState
    {
        CONNECTING_SERVICE_ENABLER = 1,
        AUTHENTICATING_SOC,
        CREATING_ROOT_CONTAINER,
        AUTHENTICATING_ROOT,
        CREATING_SP_CONTAINER,
        FINISHED_PROVISIONING,
        PROVISIONING_STATE_ERROR,
        UNREGISTERING_ROOT_CONTAINER,
        PROVISIONING_STATE_INSTALL_TRUSTLET = 0xFEED,
        PROVISIONING_STATE_THREAD_EXITING = 0xDEAD
    }

    /// <summary>
    /// Int values differ from the native codes: native 4 (SP-locked) becomes SP_LOCKED, whose value
    /// is 3.
    /// </summary>
    public enum TrustletContainerState
    {
        UNDEFINED,
        REGISTERED,
        ACTIVATED,
        SP_LOCKED
    }

    /// <summary>
    /// Ordinals do not follow the native codes: DOES_NOT_EXIST is 0, and native 5 becomes
    /// ROOT_SP_LOCKED with value 6.
    /// </summary>
    public enum SPContainerState
    {
        DOES_NOT_EXIST,
        SP_LOCKED,
        ROOT_LOCKED,
        UNDEFINED,
        REGISTERED,
        ACTIVATED,
        ROOT_SP_LOCKED
    }

    public struct SpContainerStructure
    {
        public int state;
        public int nbrOfTlts;
        /// <summary>
        /// At most 16 trustlet containers are marshalled, matching the 16-slot arrays in
        /// getSPContainerStructure.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public TltContainerData[] tltContainers;
    }
}
