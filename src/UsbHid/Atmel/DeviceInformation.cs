/*
 * Decodes device reply messages and gathers the attached devices that have the known vendor id.
 * Response holds a copy of the message: byte 0 is the command, byte 1 the offset, byte 2 the
 * length or an error flag, and the payload follows. The subclasses share the base arrays of a
 * given Response and read their fields at fixed payload positions. HidDeviceList queries WMI for
 * HID interfaces, takes vendor and product ids from each device id and keeps only the matching
 * vendor.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace UsbHid.Atmel
{
	public class Response
	{
		protected byte[] msg;
		protected byte[] data;

		public Response()
		{
		}

		/// <summary>
		/// The payload starts after the three header bytes, so a 10-byte message gives 7 bytes of
		/// data; a message shorter than 3 bytes leaves data null.
		/// </summary>
		public Response(byte[] msg)
		{
			if (msg != null)
			{
				this.msg = (byte[])msg.Clone();
				if (msg.Length >= 3)
				{
					data = new byte[msg.Length - 3];
					Array.Copy(msg, 3, data, 0, data.Length);
				}
			}
		}

		/// <summary>
		/// The high bit of byte 2 flags an error and the low seven bits give its code, so 0x85
		/// reads as code 5; the setter always sets the flag.
		/// </summary>
		public UsbHidError Error
		{
			get
			{
				if ((msg[2] & 0x80) == 0)
					return UsbHidError.HIDGIO_ERROR_NONE;
				else
					return (UsbHidError)(msg[2] & 0x7f);
			}
			set
			{
				msg[2] = (byte)((((byte)value) & 0x7f) | 0x80);
			}
		}

		public UsbHidCommand Command
		{
			get { return (UsbHidCommand)msg[0]; }
			set { msg[0] = (byte)value; }
		}

		/// <summary>
		/// Byte 2 is the payload length only while the error bit is clear; an error reply reports
		/// 0.
		/// </summary>
		public int Length
		{
			get
			{
				if ((msg[2] & 0x80) == 0)
					return msg[2];
				else
					return 0;
			}
		}

		public uint Offset
		{
			get { return msg[1]; }
		}

		public byte[] Data
		{
			get { return data; }
		}

		public byte[] Message
		{
			get { return msg; }
		}
	}

	public class ListInfoResponse : Response
	{
        /// <summary>
        /// Takes over the same message and payload arrays, so nothing is copied.
        /// </summary>
        public ListInfoResponse(Response response)
		{
			this.msg = response.Message;
			this.data = response.Data;
		}
        public MCUListType Type
		{
            get { return (MCUListType)Data[0]; }
		}

		public uint ParameterCount
		{
			get { return Data[1]; }
		}
		public uint FirstParameterIndex
		{
			get { return Data[2]; }
		}

		public uint LastParameterIndex
		{
			get { return Data[3]; }
		}

		/// <summary>
		/// Each byte from payload position 4 becomes one character, stopping at the first control
		/// character such as a zero byte.
		/// </summary>
		public string Name
		{
			get
			{
				string ret = string.Empty;

				for (int i = 4; i < this.Data.Length; ++i)
				{
					char c = (char)Data[i];
					if (Char.IsControl(c) == true)
						break;
					ret += c;
				}
				return ret;
			}
		}
	}

	public class ParameterInfoResponse : Response
	{
		public ParameterInfoResponse(Response response)
		{
			this.msg = response.Message;
			this.data = response.Data;
		}

		/// <summary>
		/// 16-bit fields are read with BitConverter in host byte order: Value at 0, DefaultValue 2,
		/// MinValue 4, MaxValue 6, Type 8, name from 10.
		/// </summary>
		public uint DefaultValue
		{
			get { return BitConverter.ToUInt16(this.Data, 2); }
		}

		public uint Value
		{
			get { return BitConverter.ToUInt16(this.Data, 0); }
		}

		public uint MinValue
		{
			get { return BitConverter.ToUInt16(this.Data, 4); }
		}

		public uint MaxValue
		{
			get { return BitConverter.ToUInt16(this.Data, 6); }
		}

		public uint Type
		{
			get { return BitConverter.ToUInt16(this.Data, 8); }
		}

		public string Name
		{
			get
			{
				string ret = string.Empty;
				for (int i = 10; i < this.Data.Length; ++i)
				{
					char c = (char)Data[i];
					// A tab pads to the next multiple of eight, so "abc" grows to 8 characters and
					// "abcdefgh" to 16; trailing spaces are trimmed at the end.
					if (c == '\t')
						ret = ret.PadRight((ret.Length / 8 + 1) * 8);
					else if (Char.IsControl(c) == true)
						break;
					else
						ret += c;
				}
				return ret.TrimEnd();
			}
		}
	}

	public class DeviceResponse : Response
	{
		private uint serialNumber;
		private UInt16 organization;
		private UInt16 type;
        private string softwareVersion;
		private string hardwareVersion;
		private UInt16 listCount;
		private UInt16 parameterCount;
		private string applicationName = "";
		private string platformName = "";

		/// <summary>
		/// Payload layout: serial number in bytes 0 to 3, type 4 and 5, organization 6 and 7,
		/// hardware version 8 and 9, software version 10 and 11, list count 12, parameter count 13,
		/// then ASCII text "platform;application".
		/// </summary>
		public DeviceResponse(Response response)
		{
			this.msg = response.Message;
			this.data = response.Data;

			serialNumber = BitConverter.ToUInt32(this.data, 0);
			type = BitConverter.ToUInt16(this.data, 4);
			organization = BitConverter.ToUInt16(this.data, 6);

			uint softwareVersionI = BitConverter.ToUInt16(this.data, 10);
			uint hardwareVersionI = BitConverter.ToUInt16(this.data, 8);
            // High byte and low byte become two digits each, so 0x0102 gives "0102".
            softwareVersion = string.Format("{0}{1}", (softwareVersionI / 256).ToString("D2"), (softwareVersionI % 256).ToString("D2"));
			hardwareVersion = string.Format("{0}{1}", (hardwareVersionI / 256).ToString("D2"), (hardwareVersionI % 256).ToString("D2"));

			listCount = this.data[12];
			parameterCount = this.data[13];

			// Text with fewer than two parts throws before either name is set, leaving both empty.
			try
			{
				System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
				string tmp = enc.GetString(this.data, 14, this.data.Length-14);
				string[] desc = tmp.Split(new char[] {';'});
				applicationName = desc[1];
				platformName = desc[0];
			}
			catch{}
		}

		public string Organization
		{
			get { return organization.ToString("X4"); }
		}

		public string Type
		{
			get { return type.ToString("X4"); }
		}

		/// <summary>
		/// Organization and type as four hex digits each, so 0x1234 and 0x0005 give "1234-0005".
		/// </summary>
		public string Device
		{
			get { return string.Format("{0}-{1}", organization.ToString("X4"), type.ToString("X4")); }
		}

        public string SoftwareVersion
		{
            get { return softwareVersion; }
		}

		public string HardwareVersion
		{
			get { return hardwareVersion; }
		}

		public uint SerialNumber
		{
			get { return serialNumber; }
		}

		public int ListCount
		{
			get { return listCount; }
		}

		public int ParameterCount
		{
			get { return parameterCount; }
		}

		public string PlatformName
		{
			get { return platformName; }
		}

		public string ApplicationName
		{
			get { return applicationName; }
		}
	}

	public class HidDeviceList : List<HidDevice>
	{
		/// <summary>
		/// Maps an id token in the form built by Add to a display name.
		/// </summary>
		public static Dictionary<string, string> TaldavexDevices = new Dictionary<string, string>
			{
				{"VID_20C7&PID_0001", "TALDAVEX Compact Joystick"},
				{"VID_20C7&PID_0007", "TALDAVEX Mini Joystick"}
			};

		public HidDeviceList()
		{
			Load();
		}

		/// <summary>
		/// The WQL LIKE pattern, with backslashes escaped for both C# and WQL, matches HID ids of
		/// interface MI_01; the regular expression then pulls out the hex vendor and product ids.
		/// </summary>
		public void Load()
		{
			Clear();

			System.Management.ManagementObjectSearcher moSearcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity where PNPDeviceId Like " +
																											" 'HID\\\\VID_%&PID_%&MI_01\\\\%'");
			if (moSearcher != null)
			{
				foreach (System.Management.ManagementObject device in moSearcher.Get())
				{
					System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(@"HID\\VID_(?<vid>[0-9a-fA-F]+)&PID_(?<pid>[0-9a-fA-F]+)&",
								System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					System.Text.RegularExpressions.Match m = rx.Match(device["DeviceID"].ToString());
					if (m.Success == true)
					{
						UInt32 vid = UInt32.Parse(m.Groups["vid"].Value, System.Globalization.NumberStyles.HexNumber);
						UInt32 pid = UInt32.Parse(m.Groups["pid"].Value, System.Globalization.NumberStyles.HexNumber);
						Add(vid, pid);
					}
				}
			}
		}

		/// <summary>
		/// Devices with any other vendor id are skipped; an id missing from the table uses the
		/// token itself, such as "VID_xxxx&amp;PID_0099", as its name.
		/// </summary>
		public void Add(UInt32 vid, UInt32 pid)
		{
			if (vid == HidDevice.TALDAVEXVendorId)
			{
				string token = string.Format(@"VID_{0}&PID_{1}", vid.ToString("X4"), pid.ToString("X4"));
				string name;

				if (TaldavexDevices.TryGetValue(token, out name) == false)
					name = token;
				HidDevice hid = new HidDevice(name, vid, pid);
				Add(hid);
			}
		}

		/// <summary>
		/// List removal matches by vendor and product id only, so the name found here does not
		/// affect which entry goes.
		/// </summary>
		public void Remove(UInt32 vid, UInt32 pid)
		{
			if (vid == HidDevice.TALDAVEXVendorId)
			{
				string token = string.Format(@"VID_{0}&PID_{1}", vid.ToString("X4"), pid.ToString("X4"));
				string name;
				TaldavexDevices.TryGetValue(token, out name);
				HidDevice hid = new HidDevice(name, vid, pid);
				Remove(hid);
			}
		}
	}
}
