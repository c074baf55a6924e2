using System;

namespace UsbHid
{
	/// <summary>
	/// Implements the HID device
	/// </summary>
	public class HidDevice : IEquatable<HidDevice>
	{

		/// <summary>
		/// Devices with any other vendor ID are ignored by HidDeviceList.
		/// </summary>
		public const uint TALDAVEXVendorId = 0x20c7;
		string name = "";
		uint pid;
		uint vid;

		public HidDevice()
		{
		}

		public HidDevice(string name, uint vid, uint pid)
		{
			this.name = name;
			this.pid = pid;
			this.vid = vid;
		}
		/// <summary>
		/// The symbolic name of the device, empty if unknown
		/// </summary>
		public string Name
		{
			get { return name; }
		}
		/// <summary>
		/// Product ID as set in the device
		/// </summary>
		public uint Pid
		{
			get { return pid; }
		}
		/// <summary>
		/// Vendor ID as set in the device
		/// </summary>
		public uint Vid
		{
			get { return vid; }
		}

		/// <summary>
		/// Identity is the vendor and product ID pair only; the name is ignored.
		/// </summary>
		public bool Equals(HidDevice other)
		{
			return this.pid == other.pid && this.vid == other.vid;
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return base.Equals(obj);
			}
			else if (!(obj is HidDevice))
			{
				return false;
			}
			else
			{
				return Equals(obj as HidDevice);
			}
		}

		public override int GetHashCode()
		{
			return (int)(vid << 16 ^ pid);
		}
	}
}
