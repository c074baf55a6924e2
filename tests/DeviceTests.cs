/*
 * Checks the HID device list against this machine's PnP entries. Also runs a full request and
 * reply exchange with the 20C7/0007 device through its transmit thread, ending with that thread
 * stopping on close.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UsbHid;
using UsbHid.Atmel;
using Xunit;

public class DeviceTests
{
	[Fact]
	public void DeviceListHoldsTheVendorsDevicesOnly()
	{
		HidDeviceList list = new HidDeviceList();
		// Two interfaces of the same device give one entry, and the other vendor's device gives
		// none.
		Assert.Equal(new[] { "TALDAVEX Mini Joystick" }, list.ConvertAll(d => d.Name));
		Assert.Equal(0x0007u, list[0].Pid);

		// A new device of the vendor is named after its ids; the other vendor's ids are not added.
		list.Add(0x20C7, 0x0042);
		list.Add(0x046D, 0xC52B);
		Assert.Equal(2, list.Count);
		Assert.Equal("VID_20C7&PID_0042", list[1].Name);
		// Equality ignores the name.
		Assert.Contains(new HidDevice("", 0x20C7, 0x0042), new HashSet<HidDevice>(list));

		list.Remove(0x20C7, 0x0007);
		Assert.Equal(new[] { "VID_20C7&PID_0042" }, list.ConvertAll(d => d.Name));
	}

	[Fact]
	public void AtmelUsbHidExchangesPacketsWithTheDevice()
	{
		AtmelUsbHid hid = new AtmelUsbHid();
		List<DataPacket> sent = new List<DataPacket>(), received = new List<DataPacket>();
		hid.OnDataSend += delegate(object sender, DataPacket msg) { lock (sent) sent.Add(msg); };
		hid.OnDataReceived += delegate(object sender, DataPacket msg) { lock (received) received.Add(msg); };

		// An unknown product is not found, and no request goes out before a device is open.
		Assert.False(hid.FindHidDevice(0x20C7, 0x0001));
		Assert.False(hid.GetDeviceInfo());
		Assert.True(hid.FindHidDevice(0x20C7, 0x0007));
		Assert.True(hid.GetDeviceInfo());
		Assert.True(hid.ReadParameter(4));
		Assert.True(hid.WriteParameter(4, 1000));
		// Waits up to 300 × 20 ms, that is 6 s, for the three replies.
		for (int i = 0; i < 300 && received.Count < 3; ++i)
			Thread.Sleep(20);

		// Each sent packet starts with its command byte, in call order.
		Assert.Equal(new byte[] { 0x00, 0x21, 0x22 }, sent.ConvertAll(p => p.dataOut[0]));
		Assert.Equal(3, received.Count);
		Assert.Equal(CommunicationError.NoError, received[0].CheckReply());
		DeviceResponse device = new DeviceResponse(new Response(received[0].dataIn));
		Assert.Equal("USB Device Mini Joystick Mouse", MCUConfig.LongName(device.Device));
		Assert.Equal(12, device.ParameterCount);

		Assert.Equal(CommunicationError.NoError, received[1].CheckReply());
		Assert.Equal(new byte[] { 50, 0 }, new Response(received[1].dataIn).Data);

		// The device rejects the write of 1000 as out of range.
		Assert.Equal(CommunicationError.ReplyWithErrorSet, received[2].CheckReply());
		Assert.Equal(UsbHidError.HIDGIO_ERROR_OUT_OF_RANGE, new Response(received[2].dataIn).Error);

		// The private transmit thread must end once the device closes; after that, requests fail.
		Thread transmit = (Thread)typeof(AtmelUsbHid).GetField("sendThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hid);
		hid.CloseDevice();
		Assert.True(transmit.Join(5000));
		Assert.False(hid.ReadParameter(4));
	}
}
