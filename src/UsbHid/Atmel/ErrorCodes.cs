/*
 * Declares Windows device-broadcast constants and structures for device change notifications, plus
 * the command, error and reply layouts of the HID exchange. Each DEV_BROADCAST_* struct begins
 * with the same three int fields as DEV_BROADCAST_HDR, so a message can be read as the header
 * first and then as the struct matching its DBT_DEVTYPE. UsbHidCommand and UsbHidError are
 * byte-backed, matching the byte fields of the response header.
 */
using System;
using System.Runtime.InteropServices;

namespace UsbHid.Atmel
{
   
    /// <summary>
    /// Values of the devicetype field of a broadcast header; PORT, VOLUME and DEVICEINTERFACE name
    /// the kinds whose full structs follow.
    /// </summary>
    public enum DBT_DEVTYPE
    {
        OEM = 0,
        DEVNODE = 1,
        VOLUME = 2,
        PORT = 3,
        NET = 4,
        DEVICEINTERFACE = 5
    }

   
    /// <summary>
    /// Event codes of a device change message; the entries are grouped, not sorted, with
    /// NO_DISK_SPACE, LOW_DISK_SPACE and CONFIGMGPRIVATE placed among larger values.
    /// </summary>
    public enum DBT_EVENT
	{
		APPYBEGIN                       = 0x0000,
		APPYEND                         = 0x0001,
		DEVNODES_CHANGED                = 0x0007,
		QUERYCHANGECONFIG               = 0x0017,
		CONFIGCHANGED                   = 0x0018,
		CONFIGCHANGECANCELED            = 0x0019,
		MONITORCHANGE                   = 0x001B,
		SHELLLOGGEDON                   = 0x0020,
		CONFIGMGAPI32                   = 0x0022,
		VXDINITCOMPLETE                 = 0x0023,
		VOLLOCKQUERYLOCK                = 0x8041,
		VOLLOCKLOCKTAKEN                = 0x8042,
		VOLLOCKLOCKFAILED               = 0x8043,
		VOLLOCKQUERYUNLOCK              = 0x8044,
		VOLLOCKLOCKRELEASED             = 0x8045,
		VOLLOCKUNLOCKFAILED             = 0x8046,
        NO_DISK_SPACE                   = 0x47,
        LOW_DISK_SPACE                  = 0x48,
        CONFIGMGPRIVATE                 = 0x7FFF,
		DEVICEARRIVAL                   = 0x8000,
		DEVICEQUERYREMOVE               = 0x8001,
		DEVICEQUERYREMOVEFAILED         = 0x8002,
		DEVICEREMOVEPENDING             = 0x8003,
		DEVICEREMOVECOMPLETE            = 0x8004,
		DEVICETYPESPECIFIC              = 0x8005
	}

    /// <summary>
    /// CharSet.Unicode with ByValTStr makes dbcc_name an inline buffer of 256 UTF-16 characters, so
    /// the marshalled size is fixed whatever the name's length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DEV_BROADCAST_DEVICEINTERFACE
    {
        public int dbcc_size;
        public int dbcc_devicetype;
        public int dbcc_reserved;
        private Guid dbcc_classguid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string dbcc_name;
    }

    public struct DEV_BROADCAST_HANDLE
    {
        public int dbch_size;
        public int dbch_devicetype;
        public int dbch_reserved;
        public IntPtr dbch_handle;
        public IntPtr dbch_hdevnotify;
        public Guid dbch_eventguid;
        public long dbch_nameoffset;
        public byte dbch_data;
        public byte dbch_data1;
    }

    public struct DEV_BROADCAST_HDR
    {
        public int dbch_size;
        public int dbch_devicetype;
        public int dbch_reserved;
    }

    /// <summary>
    /// CharSet.Auto picks the character width of dbcp_name from the platform, so its inline
    /// 128-character buffer marshals as ANSI or Unicode accordingly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct DEV_BROADCAST_PORT
    {
        public uint dbcp_size;
        public uint dbcp_devicetype;
        public uint dbcp_reserved;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string dbcp_name;
    }

    public struct DEV_BROADCAST_VOLUME
    {
        public int dbcv_size;
        public int dbcv_devicetype;
        public int dbcv_reserved;
        public int dbcv_unitmask;
    }

    /// <summary>
    /// The high nibble groups the commands: 0x0_ device, 0x1_ list, 0x2_ parameter, with 0x80 alone
    /// for restart.
    /// </summary>
    public enum UsbHidCommand : byte
    {
        GetDeviceInfo = 0x00,
        GetListInfo = 0x10,
        StoreList = 0x11,
        GetParameterInfo = 0x20,
        ReadParameter = 0x21,
        WriteParameter = 0x22,
        RestartDevice = 0x80
   }

    /// <summary>
    /// Zero means success; any other value names a failure, with 0x80 set apart from the small
    /// codes.
    /// </summary>
    public enum UsbHidError : byte
    {
        HIDGIO_ERROR_NONE           = 0x00,
        HIDGIO_ERROR_COMMAND        = 0x01,
        HIDGIO_ERROR_OFFSET         = 0x02,
        HIDGIO_ERROR_OUT_OF_RANGE   = 0x03,
        HIDGIO_ERROR_UNKNOWN        = 0x80
    }


    //Identify  Response
    public struct HidGio_ResponseHeader
    {
        public byte command;
        public byte offset;
        public byte ack;
    }

    /// <summary>
    /// Marshalling fills only one ushort of names, since SizeConst is 1; any further characters lie
    /// outside the struct's marshalled size.
    /// </summary>
    public struct HidGio_DeviceInfoResponse
    {
        public HidGio_ResponseHeader hdr;
        public byte command;
        public byte offset;
        public byte ack;
        public uint serialNumber;
        public ushort type;
        public ushort organization;
        public ushort hardwareVersion;

        public ushort softwareVersion;
        //Variable size. Varies from just 1 to the max size of the device properties configured in flash
        //genericDeviceName - NULL terminated
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = UnmanagedType.U2)]
        public ushort[] names;
    }
}
